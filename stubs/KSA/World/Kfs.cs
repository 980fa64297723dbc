// Stands in for the game's flag of its flight-software prototype (KSA.Kfs.KfsPrototype).
namespace KSA.Kfs
{
    public static class KfsPrototype
    {
        /// <summary>
        /// Whether the flight-software prototype is switched on (off by default).
        /// </summary>
        public static bool Enabled { get; set; }
    }
}
