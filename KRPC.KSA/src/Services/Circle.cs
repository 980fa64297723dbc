using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using System;

namespace KRPC.KSA.Services
{
	/// <summary>
	/// A drawn circle or ring.
	/// </summary>
	[KRPCClass(Service = "KSA")]
	public class Circle : Drawable
	{
		double3 center;
		double3 normal;
		float radius;

		internal Circle(System.Tuple<double, double, double> center, System.Tuple<double, double, double> normal, float radius, ReferenceFrame referenceFrame, bool visible) : base(referenceFrame, visible)
		{
			// Assigning through the setters applies the same checks to the constructor arguments.
			Center = center;
			Normal = normal;
			Radius = radius;
		} // end

		/// <summary>
		/// The center of the circle.
		/// </summary>
		[KRPCProperty]
		public System.Tuple<double, double, double> Center { get => center.ToTuple(); set => center = value.ToVector(); }

		/// <summary>
		/// The unit normal (the axis) of the circle.
		/// </summary>
		[KRPCProperty]
		public System.Tuple<double, double, double> Normal { get => normal.ToTuple(); set => normal = value.ToUnitVector(nameof(Normal)); }

		/// <summary>
		/// The radius of the circle, in meters.
		/// </summary>
		[KRPCProperty]
		public float Radius { get => radius; set {
			// The negated test rejects zero, negatives and NaN.
			if (!(value > 0f))
				throw new ArgumentOutOfRangeException(nameof(Radius));

			radius = value;
		} } // end

		internal override void DrawGizmos(global::KSA.GizmosRenderer gizmos, global::KSA.Camera camera)
		{
			// The Normal setter keeps normal a unit vector. side is perpendicular to it, and third
			// to both, so together they span the circle's plane.
			var side = normal.Perpendicular();
			var third = double3.Cross(normal, side);

			// A sweep of 2π closes the arc into a full ring.
			DrawArc(gizmos, camera, center, side * radius, third * radius, 2d * Math.PI);
		} // end
	} // end class
} // end namespace
