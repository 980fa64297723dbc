using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KSA;

namespace KRPC.KSA.Services;

/// <summary>
/// A visible object that draws a polyline (i.e. a series of lines between vertices).
/// </summary>
[KRPCClass(Service = "KSA")]
public class Polyline : Drawable
{
    /// <summary>
    /// Create a visible polyline object with the given vertices.
    /// </summary>
    /// <param name="vertices">Positions of each vertex in world ECL coordinates, in meters.</param>
    /// <param name="closed">If <c>true</c>, a line is drawn between the last and first vertices, closing the shape.</param>
    internal Polyline(IList<Tuple<double, double, double>> vertices, bool closed, ReferenceFrame referenceFrame, bool visible)
        : base(referenceFrame, visible)
    {
        Vertices = vertices;
        Closed = closed;
    }

    /// <summary>
    /// Positions of each vertex in world ECL coordinates, in meters.
    /// </summary>
    [KRPCProperty]
    public IList<Tuple<double, double, double>> Vertices
    {
        // Builds a new list on each read, so editing the returned list does not change what is
        // drawn. Assign the property instead.
        get => vertices.Select(Vectors.ToTuple).ToList();
        // Null is rejected. The converted vertices are stored as a separate list, so later edits
        // to the caller's list have no effect.
        set => vertices = value?.Select(Vectors.ToVector).ToList()
                          ?? throw new ArgumentNullException(nameof(value));
    }
    /// <summary>
    /// The constructor always sets Vertices, so this is non-null after construction.
    /// </summary>
    IList<double3> vertices = null!;

    /// <summary>
    /// If <c>true</c>, a line is drawn between the last and first vertices, closing the shape.
    /// </summary>
    [KRPCProperty]
    public bool Closed { get; set; }

    /// <summary>Draws the polyline using the KSA Gizmos API.</summary>
    internal override void DrawGizmos(GizmosRenderer gizmos, global::KSA.Camera camera)
    {
        float4 clr = GizmoColor;
        // An open line has Count - 1 segments. Closing adds the wrap-around segment only with
        // three or more vertices, since with two it would redraw the same line. Four vertices give
        // 3 segments open and 4 closed. With 0 or 1 vertex the count is at most 0 and nothing is
        // drawn.
        int count = Closed && vertices.Count > 2 ? vertices.Count : vertices.Count - 1;
        // The modulo sends the end of the last segment back to vertex 0, and only on the closing
        // segment.
        for (int i = 0; i < count; i++)
            gizmos.DrawLine(
                ToEgo(camera, vertices[i]),
                ToEgo(camera, vertices[(i + 1) % vertices.Count]),
                clr);
    }
}
