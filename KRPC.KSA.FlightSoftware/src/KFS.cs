using System;
using KRPC.KSA.Services;
using KRPC.Service;
using KRPC.Service.Attributes;

namespace KRPC.KSA.FlightSoftware;

[KRPCService(GameScene = GameScene.Flight)]
public static class KFS
{
    /// <summary>
    /// Whether kFS is on. Switching it off hands the computers' control back to
    /// the pilot.
    /// </summary>
    [KRPCProperty]
    public static bool Available
    {
        get => global::KSA.Kfs.KfsPrototype.Enabled;
        set
        {
            // The old value is read first so the hand-back runs only on a change from on to off,
            // not when off is set again.
            var wasEnabled = global::KSA.Kfs.KfsPrototype.Enabled;
            global::KSA.Kfs.KfsPrototype.Enabled = value;
            if (wasEnabled && !value)
                global::KSA.Kfs.KfsVehicleHost.HandBackAtFlagOff();
        }
    }

    internal static void CheckAvailable() {
        if (!global::KSA.Kfs.KfsPrototype.Enabled)
            throw new InvalidOperationException("kFS is off");
    }

    /// <summary>
    /// The flight software of a vehicle.
    /// </summary>
    [KRPCProcedure]
    public static Computer Computer(Vehicle vehicle)
    {
        if (vehicle is null)
            throw new ArgumentNullException(nameof(vehicle));
		// The null check comes first, so a null vehicle reports ArgumentNullException even while
		// kFS is off. Each call returns a new handle.
		CheckAvailable();
		return new (vehicle);
    }
}
