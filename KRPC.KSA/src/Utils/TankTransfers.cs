/*
 * Remembers the transfer mode requested for each tank in a weakly keyed table. A part's window is
 * reported open while any tank in its subtree is still in the mode held for it. Setting None drops
 * the tank's entry.
 */
using System.Runtime.CompilerServices;
using KSA;

namespace KRPC.KSA.Utils
{
    /// <summary>
    /// Transfers requested for a tank by the kRPC API, keyed weakly by the tank
    /// </summary>
    public static class TankTransfers
    {
        static readonly ConditionalWeakTable<Tank, object> held = new ConditionalWeakTable<Tank, object> ();

        public static bool Patched { get; set; }

        public static void Hold (Tank tank, TankTransferMode mode)
        {
            if (mode == TankTransferMode.None)
                held.Remove (tank);
            else
                held.AddOrUpdate (tank, mode);
        }

        public static bool IsPartWindowOpen (Part part)
        {
            if (part.IsPartWindowOpen)
                return true;
            foreach (var tank in part.SubtreeModules.Get<Tank> ()) {
                // A held mode only counts while it matches the tank's current mode, so once the
                // mode changes that tank no longer keeps the window reported open.
                if (held.TryGetValue (tank, out var mode) && (TankTransferMode)mode == tank.TransferMode)
                    return true;
            }
            return false;
        }
    }
}
