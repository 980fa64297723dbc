using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using Brutal.Numerics;
using System;
using System.Collections.Generic;

namespace KRPC.KSA.Services
{
  /// <summary>
  /// Methods for drawing lines, shapes and text in the game.
  /// </summary>
  [KRPCClass (Service = "KSA")]
  public sealed class Drawing
  {
    /// <summary>
    /// Only the static methods are used, so no instance is created.
    /// </summary>
    private Drawing ()
    {
    }

    /// <summary>
    /// Draws a line between two points, given relative to the reference frame.
    /// </summary>
    [KRPCMethod]
    public static Line AddLine (Tuple<double, double, double> start, Tuple<double, double, double> end,
      ReferenceFrame referenceFrame, bool visible = true)
    {
      // Each shape is registered with Drawables, and the same object is returned to the client so
      // it can be changed or removed later.
      return Drawables.Add (new Line (start, end, referenceFrame, visible));
    }

    /// <summary>
    /// Draws a line of the given length from the origin of the reference frame along a direction,
    /// given relative to the reference frame.
    /// </summary>
    [KRPCMethod]
    public static Line AddDirection (Tuple<double, double, double> direction,
      ReferenceFrame referenceFrame, float length = 10, bool visible = true)
    {
      // The direction is made unit length and then scaled. For example, (0, 3, 4) with length 10
      // gives an end point of (0, 6, 8), starting at the frame's origin.
      double3 toEnd = Vectors.ToUnitVector (direction, "direction") * (double) length;
      return Drawables.Add (new Line (Tuple.Create (0d, 0d, 0d), Vectors.ToTuple (toEnd),
        referenceFrame, visible));
    }

    /// <summary>
    /// Draws a sequence of connected line segments, given relative to the reference frame. When
    /// closed is true, the last point is also connected to the first.
    /// </summary>
    [KRPCMethod]
    public static Polyline AddPolyline (IList<Tuple<double, double, double>> vertices,
      ReferenceFrame referenceFrame, bool closed = false, bool visible = true)
    {
      return Drawables.Add (new Polyline (vertices, closed, referenceFrame, visible));
    }

    /// <summary>
    /// Draws a circle, given relative to the reference frame. The normal is the axis of the circle.
    /// The radius is given in meters.
    /// </summary>
    [KRPCMethod]
    public static Circle AddCircle (Tuple<double, double, double> center,
      Tuple<double, double, double> normal, float radius, ReferenceFrame referenceFrame, bool visible = true)
    {
      return Drawables.Add (new Circle (center, normal, radius, referenceFrame, visible));
    }

    /// <summary>
    /// Draws an arc of a circle, given relative to the reference frame. The normal is the axis of
    /// the circle, and the start direction its direction of zero angle, both in the plane of the
    /// circle. The angle of the arc is given in radians, and the radius in meters.
    /// </summary>
    [KRPCMethod]
    public static Arc AddArc (Tuple<double, double, double> center,
      Tuple<double, double, double> normal, Tuple<double, double, double> startDirection,
      float angle, float radius, ReferenceFrame referenceFrame, bool visible = true)
    {
      return Drawables.Add (new Arc (center, normal, startDirection, angle, radius, referenceFrame,
        visible));
    }

    /// <summary>
    /// Draws a box, given relative to the reference frame. The size gives the length of the three
    /// axes of the box, and the rotation is its orientation in the reference frame.
    /// </summary>
    [KRPCMethod]
    public static Box AddBox (Tuple<double, double, double> center, Tuple<double, double, double> size,
      Tuple<double, double, double, double> rotation, ReferenceFrame referenceFrame, bool visible = true)
    {
      return Drawables.Add (new Box (center, size, rotation, referenceFrame, visible));
    }

    /// <summary>
    /// Draws a sphere of the given radius in meters, given relative to the reference frame.
    /// </summary>
    [KRPCMethod]
    public static Sphere AddSphere (Tuple<double, double, double> center, float radius,
      ReferenceFrame referenceFrame, bool visible = true)
    {
      return Drawables.Add (new Sphere (center, radius, referenceFrame, visible));
    }

    /// <summary>
    /// Draws text at the given position. The position is given relative to the reference frame, and
    /// the size of the text in pixels.
    /// </summary>
    [KRPCMethod]
    public static Text AddText (string text, Tuple<double, double, double> position,
      ReferenceFrame referenceFrame, float size = 16, bool visible = true)
    {
      // The size is given in pixels, not meters, unlike the radii of the other shapes.
      return Drawables.Add (new Text (text, position, size, referenceFrame, visible));
    }

    /// <summary>
    /// Removes the drawables, or when clientOnly is true only those that the calling client added.
    /// </summary>
    [KRPCMethod]
    public static void Clear (bool clientOnly = false)
    {
      // With clientOnly false, every drawable is removed, including those added by other clients.
      Drawables.Clear (clientOnly);
    }
  }
}
