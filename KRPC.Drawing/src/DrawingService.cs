using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.Service.Attributes;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.SpaceCenter.Services;

namespace KRPC.Drawing
{
    /// <summary>
    /// Draws shapes, orbit paths, map markers and images for clients. Each procedure returns the
    /// new object, which the client changes through its properties and removes with its Remove
    /// method. Positions and directions are given in a reference frame.
    /// </summary>
    [KRPCService (Name = "Drawing")]
    public static class DrawingService
    {
        /// <summary>
        /// Draw a point, of constant size on screen.
        /// </summary>
        /// <param name="position">Position of the point.</param>
        /// <param name="referenceFrame">Reference frame that the position is in.</param>
        /// <param name="visible">Whether the point is visible.</param>
        [KRPCProcedure]
        public static Point AddPoint (Tuple<double, double, double> position, ReferenceFrame referenceFrame, bool visible = true)
        {
            return new Point (position.ToVector (), referenceFrame, visible);
        }

        /// <summary>
        /// Draw a sphere.
        /// </summary>
        /// <param name="center">Position of the center.</param>
        /// <param name="radius">Radius of the sphere, in meters.</param>
        /// <param name="referenceFrame">Reference frame that the center is in.</param>
        /// <param name="visible">Whether the sphere is visible.</param>
        [KRPCProcedure]
        public static Sphere AddSphere (Tuple<double, double, double> center, double radius, ReferenceFrame referenceFrame, bool visible = true)
        {
            return new Sphere (center.ToVector (), radius, referenceFrame, visible);
        }

        /// <summary>
        /// Draw an open line through the vertices.
        /// </summary>
        /// <param name="vertices">The vertices.</param>
        /// <param name="referenceFrame">Reference frame that the vertices are in.</param>
        /// <param name="visible">Whether the line is visible.</param>
        [KRPCProcedure]
        public static Polyline AddPolyline (IList<Tuple<double, double, double>> vertices, ReferenceFrame referenceFrame, bool visible = true)
        {
            return new Polyline (vertices.Select (x => x.ToVector ()).ToList (), referenceFrame, visible);
        }

        /// <summary>
        /// Draw a circle.
        /// </summary>
        /// <param name="center">Position of the center.</param>
        /// <param name="normal">The normal to the plane that the circle lies in.</param>
        /// <param name="radius">Radius of the circle, in meters.</param>
        /// <param name="referenceFrame">Reference frame that the center and normal are in.</param>
        /// <param name="visible">Whether the circle is visible.</param>
        [KRPCProcedure]
        public static Circle AddCircle (Tuple<double, double, double> center, Tuple<double, double, double> normal, double radius, ReferenceFrame referenceFrame, bool visible = true)
        {
            return new Circle (center.ToVector (), normal.ToVector (), radius, referenceFrame, visible);
        }

        /// <summary>
        /// Draw a circular arc.
        /// </summary>
        /// <param name="center">Position of the center.</param>
        /// <param name="normal">The normal to the plane that the arc lies in.</param>
        /// <param name="startDirection">The direction of the start of the arc from the center.</param>
        /// <param name="angle">The angle that the arc spans, in radians.</param>
        /// <param name="radius">Radius of the arc, in meters.</param>
        /// <param name="referenceFrame">Reference frame that the vectors are in.</param>
        /// <param name="visible">Whether the arc is visible.</param>
        [KRPCProcedure]
        public static Arc AddArc (Tuple<double, double, double> center, Tuple<double, double, double> normal, Tuple<double, double, double> startDirection, double angle, double radius, ReferenceFrame referenceFrame, bool visible = true)
        {
            return new Arc (center.ToVector (), normal.ToVector (), startDirection.ToVector (), angle, radius, referenceFrame, visible);
        }

        /// <summary>
        /// Draw the path of an orbit, the whole orbit until other anomalies are set.
        /// </summary>
        /// <param name="orbit">The orbit.</param>
        /// <param name="visible">Whether the path is visible.</param>
        [KRPCProcedure]
        public static OrbitPath AddOrbitPath (KRPC.SpaceCenter.Services.Orbit orbit, bool visible = true)
        {
            return new OrbitPath (orbit, visible);
        }

        /// <summary>
        /// Draw the edges of a cuboid.
        /// </summary>
        /// <param name="center">Position of the center.</param>
        /// <param name="size">The size on each axis.</param>
        /// <param name="rotation">The rotation, as a quaternion.</param>
        /// <param name="referenceFrame">Reference frame that the box is in.</param>
        /// <param name="visible">Whether the box is visible.</param>
        [KRPCProcedure]
        public static Box AddBox (Tuple<double, double, double> center, Tuple<double, double, double> size, Tuple<double, double, double, double> rotation, ReferenceFrame referenceFrame, bool visible = true)
        {
            return new Box (center.ToVector (), size.ToVector (), rotation.ToQuaternion (), referenceFrame, visible);
        }

        /// <summary>
        /// Place a marker on the map.
        /// </summary>
        /// <param name="position">Position of the marker.</param>
        /// <param name="referenceFrame">Reference frame that the position is in.</param>
        /// <param name="icon">Icon of the marker.</param>
        /// <param name="caption">Caption of the marker.</param>
        /// <param name="visible">Whether the marker is visible.</param>
        [KRPCProcedure]
        public static MapMarker AddMapMarker (Tuple<double, double, double> position, ReferenceFrame referenceFrame, MapMarkerIcon icon, string caption, bool visible = true)
        {
            // Checked before the marker is made, as an unknown icon would fail each of its updates.
            if (!Enum.IsDefined (typeof(MapMarkerIcon), icon))
                throw new ArgumentOutOfRangeException ("icon");
            return new MapMarker (position.ToVector (), referenceFrame, icon, caption, visible);
        }

        /// <summary>
        /// Load an image, for map markers.
        /// </summary>
        /// <param name="data">The image, as the bytes of a PNG or JPEG file.</param>
        [KRPCProcedure]
        public static Image AddImage (byte[] data)
        {
            return new Image (data);
        }
    }
}
