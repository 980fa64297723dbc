using System;
using KRPC.Service.Attributes;

namespace KRPC.Service.StdLib
{
    /// <summary>
    /// Structure representing a direction and an angle of rotation around the given direction.
    /// </summary>
    [KRPCStruct (Service = "StdLib")]
    public struct AxisAngle
    {
        /// <summary>
        /// Chaining to this() assigns every backing field first, as struct rules require before the
        /// property setters run. Axis is stored as given, not normalised.
        /// </summary>
        internal AxisAngle (Tuple<double,double,double> axis, double angle) : this ()
        {
            Axis = axis;
            Angle = angle;
        }

        /// <summary>
        /// Direction of the axis.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Axis { get; set; }

        /// <summary>
        /// Angle of rotation.
        /// </summary>
        [KRPCProperty]
        public double Angle { get; set; }
    }
}
