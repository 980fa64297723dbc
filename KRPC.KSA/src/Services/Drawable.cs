using Brutal.ImGuiApi;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.Messages;
using KRPC.Utils;
using KSA;
using Brutal.Numerics;
using System;
using KRPC.Service.StdLib;
using System.Collections.Generic;

namespace KRPC.KSA.Services
{
  /// <summary>
  /// A drawable shape, a marker or text, drawn in the game at a given position and orientation.
  /// </summary>
  public abstract class Drawable: IGameObjectState
  {
    private ReferenceFrame referenceFrame;
    private bool removed;

    protected Drawable (ReferenceFrame referenceFrame, bool visible)
    {
      ReferenceFrame = referenceFrame;
      Visible = visible;
      // New drawables start out white.
      Color = new ColorRGB (1, 1, 1);
    }

    public GameObjectState GameObjectState {
      // Once removed, the drawable reports Dead.
      get { return removed ? GameObjectState.Dead : GameObjectState.Alive; }
    }

    /// <summary>
    /// Called when the drawable is removed from the game.
    /// </summary>
    internal void Removed ()
    {
      removed = true;
    }

    /// <summary>
    /// The reference frame that the position and direction of the drawable are given in.
    /// </summary>
    [KRPCProperty]
    public ReferenceFrame ReferenceFrame {
      get { return referenceFrame; }
      set {
        if (value == null)
          throw new ArgumentNullException ("value");
        referenceFrame = value;
      }
    }

    /// <summary>
    /// Whether the drawable is shown.
    /// </summary>
    [KRPCProperty]
    public bool Visible { get; set; }

    /// <summary>
    /// The color of the drawable.
    /// </summary>
    [KRPCProperty]
    public ColorRGB Color { get; set; }

    /// <summary>
    /// Removes the drawable from the game.
    /// </summary>
    [KRPCMethod]
    public void Remove ()
    {
      Drawables.Remove (this);
    }

    internal virtual void DrawGizmos (GizmosRenderer gizmos, global::KSA.Camera camera)
    {
    }

    internal virtual void DrawOverlay (ImDrawListPtr drawList, global::KSA.Camera camera, float2 origin)
    {
    }

    protected float4 GizmoColor {
      // Alpha is always fully opaque.
      get { return new float4 (Color.R, Color.G, Color.B, 1); }
    }

    protected double3 ToEgo (global::KSA.Camera camera, double3 position)
    {
      // Positions are converted to ecliptic and then made relative to the camera.
      return camera.EclToEgo (ReferenceFrame.PositionToEcl (position));
    }

    protected double3 DirectionToEgo (double3 direction)
    {
      // Only the orientation of the reference frame applies to directions.
      return ReferenceFrame.DirectionToEcl (direction);
    }

    /// <summary>
    /// Draws an arc, starting at axisA and turning towards axisB, in the plane that they span, by
    /// the given angle in radians. The axes do not need to be a unit length.
    /// </summary>
    protected void DrawArc (GizmosRenderer gizmos, global::KSA.Camera camera, double3 center,
      double3 axisA, double3 axisB, double angle)
    {
      // One segment per 1/64 of a full turn, with at least 2. For example, 2π gives 64, π/2 gives
      // 16, and a tiny angle gives 2. A negative angle turns from axisA away from axisB.
      int segments = Math.Max (2, (int) Math.Ceiling (64 * Math.Abs (angle) / (2 * Math.PI)));
      double3 centerEgo = ToEgo (camera, center);
      double3 axisAEgo = DirectionToEgo (axisA);
      double3 axisBEgo = DirectionToEgo (axisB);
      float4 color = GizmoColor;
      double3 previous = centerEgo + axisAEgo;
      for (int i = 1; i <= segments; i++)
      {
        double t = angle * i / segments;
        var point = centerEgo + axisAEgo * Math.Cos (t) + axisBEgo * Math.Sin (t);
        gizmos.DrawLine (previous, point, color);
        previous = point;
      }
    }
  }
}
