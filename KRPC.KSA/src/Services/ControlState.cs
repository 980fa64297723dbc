using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The reason for a vehicle's inability to be controlled.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum ControlState
    {
        /// <summary>
        /// Controllable.
        /// </summary>
        Controllable,

        /// <summary>
        /// No control module.
        /// </summary>
        NoControlModule,

        /// <summary>
        /// No crew aboard.
        /// </summary>
        NoCrew,

        /// <summary>
        /// No active crew member aboard.
        /// </summary>
        CrewIncapacitated,

        /// <summary>
        /// The probe core is unpowered.
        /// </summary>
        ProbeCoreUnpowered,

        /// <summary>
        /// The probe core is off.
        /// </summary>
        ProbeCoreOff,

        /// <summary>
        /// The probe core has failed.
        /// </summary>
        ProbeCoreFailed,

        /// <summary>
        /// The probe core is in storm standby.
        /// </summary>
        ProbeCoreStormStandby,

        /// <summary>
        /// The probe core is rebooting.
        /// </summary>
        ProbeCoreRebooting
    }
}
