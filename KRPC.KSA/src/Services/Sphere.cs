/*
 * Sphere gizmo given by a center and a radius in a reference frame. Each gizmo pass maps the
 * center through ToEgo with the camera and draws it in GizmoColor.
 */
using System;
using Brutal.Numerics;
using KRPC.Service.Attributes;
using KRPC.KSA.Utils;

namespace KRPC.KSA.Services;

[KRPCClass(Service = "KSA")]
public class Sphere : Drawable
{
    private double3 center;

    private float radius;

    internal Sphere(Tuple<double, double, double> center, float radius, ReferenceFrame referenceFrame, bool visible) : base(referenceFrame, visible)
    {
        // Goes through the property setters, so the radius check applies at construction too.
        Center = center;
        Radius = radius;
    }

    /// <summary>
    /// The center.
    /// </summary>
    [KRPCProperty]
    public Tuple<double, double, double> Center
    {
        get => center.ToTuple();
        set => center = value.ToVector();
    }
    
    /// <summary>
    /// The radius, in meters.
    /// </summary>
    [KRPCProperty]
    public float Radius
    {
        get => radius;
        set
        {
            // The negated comparison also rejects NaN, along with zero and negative radii.
            if (!(value > 0))
                throw new ArgumentOutOfRangeException(nameof(Radius));
            radius = value;
        }
    }

    internal override void DrawGizmos(global::KSA.GizmosRenderer gizmos, global::KSA.Camera camera) => gizmos.DrawSphere(ToEgo(camera, center), radius, GizmoColor);
}
