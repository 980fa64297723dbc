using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;
using System;

namespace KRPC.KSA.Services
{
	/// <summary>
	/// The main viewport camera.
	/// </summary>
	[KRPCClass(Service = "KSA")]
	public class Camera : Equatable<Camera>, IGameObjectState
	{
		const double DegreesPerRadian = 180d / Math.PI;
		const double RadiansPerDegree = Math.PI / 180d;

		/// <inheritdoc/>
		public override bool Equals(Camera other)
			=> other != null;

		/// <inheritdoc/>
		public GameObjectState GameObjectState
			=> GameObjectState.Singleton;

		/// <inheritdoc/>
		public override int GetHashCode()
			=> 0;

		/// <summary>
		/// Every member reads the viewport through here. With no main viewport, any call raises
		/// InvalidOperationException instead of a null reference.
		/// </summary>
		static global::KSA.IGameViewport Viewport
			=> global::KSA.Program.MainViewport ?? throw new InvalidOperationException("The game has no camera");

		/// <summary>
		/// The camera mode.
		/// </summary>
		[KRPCProperty]
		public CameraMode Mode
		{
			get => Viewport.Mode.Map<CameraMode>();
			set => Viewport.SetCameraMode(value.Map<global::KSA.CameraMode>());
		} // end

		// The orbit view of the current mode. Other modes throw.
		static global::KSA.OrbitView View => Viewport.Mode switch
		{
			global::KSA.CameraMode.ORBIT => Viewport.OrbitController.View ?? throw new InvalidOperationException("The camera has no focus"),
			global::KSA.CameraMode.MAP => Viewport.MapController.OrbitView,
			_ => throw new InvalidOperationException("The camera is not in orbit or map mode")
		}; // end

		/// <summary>
		/// The camera azimuth, in degrees. Only available in orbit or map mode.
		/// </summary>
		[KRPCProperty]
		public float Azimuth
		{
			// The game keeps angles in radians and the API uses degrees. Azimuth is not
			// range-checked.
			get => (float)(View.Azimuth * DegreesPerRadian);
			set => View.Azimuth = value * RadiansPerDegree;
		} // end

		/// <summary>
		/// The camera elevation, in degrees, between -90 and 90. Only available in orbit or map mode.
		/// </summary>
		[KRPCProperty]
		public float Elevation
		{
			get => (float)(View.Elevation * DegreesPerRadian);
			set
			{
				// The test is written negated so that NaN fails it and is rejected too.
				if (!(value >= -90f && value <= 90f))
					throw new ArgumentOutOfRangeException(nameof(Elevation));

				View.Elevation = value * RadiansPerDegree;
			} // end set
		} // end

		/// <summary>
		/// The distance from the camera focus to the camera, in meters (or the map scope in map mode). Only available in orbit or map mode.
		/// </summary>
		[KRPCProperty]
		public float Distance
		{
			get
			{
				var view = View;
				var viewport = Viewport;

				// In map mode the distance is the map scope. Otherwise DistancePower counts mean
				// radii of the focused object: a power of 2 around a 600,000 m body reads
				// 1,200,000 m.
				return viewport.Mode == global::KSA.CameraMode.MAP
					? (float)viewport.MapController.Scope
					: (float)(view.DistancePower * Following.MeanRadius);
			} // end get

			set
			{
				// The view is read before the value is checked, so a camera in the wrong mode
				// raises InvalidOperationException even for a bad value.
				var view = View;

				if (!(value > 0f))
					throw new ArgumentOutOfRangeException(nameof(Distance));

				var viewport = Viewport;

				if (viewport.Mode == global::KSA.CameraMode.MAP)
					viewport.MapController.Scope = value;
				else
					view.DistancePower = Math.Max(value / Following.MeanRadius, 0.5);
			} // end set
		} // end

		/// <summary>
		/// The camera field of view, in degrees.
		/// </summary>
		[KRPCProperty]
		public float FieldOfView
		{
			get => (float)(Viewport.GetCamera().GetFieldOfView() * DegreesPerRadian);

			set {
				// The negated range test also rejects NaN.
				if (!(value >= 15f && value <= 120f))
					throw new ArgumentOutOfRangeException(nameof(FieldOfView));

				Viewport.GetCamera().SetFieldOfView((float)(value * RadiansPerDegree));
			} // end set
		} // end

		static global::KSA.IFollowable Following
			=> Viewport.GetCamera().Following ?? throw new InvalidOperationException("The camera has no focus");

		// Switch the camera to follow an object.
		static void Follow(global::KSA.IFollowable target)
			=> Viewport.GetCamera().SetFollow(target, false, false, false);

		/// <summary>
		/// The vehicle the camera is focused on. Null if the camera is focused on something else.
		/// </summary>
		[KRPCProperty(Nullable = true)]
		public Vehicle FocusedVehicle
		{
			get
			{
				var following = Viewport.GetCamera().Following;

				// A kitten on EVA is also a Vehicle. It is left out here and reported by
				// FocusedKitten instead.
				return following is global::KSA.Vehicle vehicle and not global::KSA.KittenEva
					? new Vehicle(vehicle)
					: null;
			} // end get

			set {
				if (value == null)
					throw new ArgumentNullException(nameof(FocusedVehicle));

				Follow(value.InternalVehicle);
			} // end set
		} // end

		/// <summary>
		/// The body the camera is focused on. Null if the camera is focused on something else.
		/// </summary>
		[KRPCProperty(Nullable = true)]
		public Body FocusedBody
		{
			get => Viewport.GetCamera().Following is global::KSA.IParentBody body
				? new Body(body)
				: null; // end

			set {
				if (value == null)
					throw new ArgumentNullException(nameof(FocusedBody));

				// A body with no InternalBody cannot be followed, so this raises rather than
				// following null.
				Follow(value.InternalBody ?? throw new InvalidOperationException("The camera cannot focus on the body"));
			} // end set
		} // end

		/// <summary>
		/// The kitten the camera is focused on. Null if the camera is focused on something else.
		/// </summary>
		[KRPCProperty(Nullable = true)]
		public Kitten FocusedKitten
		{
			get => Viewport.GetCamera().Following is global::KSA.KittenEva eva
				? new Kitten(eva.Id)
				: null; // end

			set {
				if (value == null)
					throw new ArgumentNullException(nameof(FocusedKitten));

				Follow(value.Eva ?? throw new InvalidOperationException("The kitten is not on EVA"));
			} // end set
		} // end
	} // end class
} // end namespace
