/*
 * Places a custom marker on the game's map view by creating a MapNode and answering its callbacks
 * for position, visibility, caption and icon type. The constructor stores the settings, creates
 * the node, subscribes four handlers and registers the marker with Addon. From then on, the node
 * reads the marker's fields and properties whenever it updates. LateUpdate asks the node to update
 * only while the marker exists and the scaled view is active, and Update switches the node between
 * a live Image sprite and the built-in icon. Destroy sets the removed flag and terminates the
 * node, after which CanBeDrawn and CheckExists treat the marker as destroyed.
 */
using System;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.SpaceCenter.Services;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.Service.StdLib;
using UnityEngine;

namespace KRPC.Drawing
{
    /// <summary>
    /// A marker displayed on the map.
    /// Obtained by calling <see cref="DrawingService.AddMapMarker"/>.
    /// </summary>
    [KRPCClass (Service = "Drawing", GameScene = GameScene.Map)]
    public class MapMarker : IDrawable, Utils.IGameObjectState
    {
        const int pixelSize = 24;
        readonly KSP.UI.Screens.Mapview.MapNode node;
        /// <summary>
        /// Set only by Destroy; it makes GameObjectState report Destroyed even while GameObject is
        /// still non-null.
        /// </summary>
        bool removed;
        Vector3d position;
        MapMarkerIcon icon;
        /// <summary>
        /// The Image whose sprite was last given to the node, or null when the built-in icon is in
        /// use; Update compares against it by reference so the icon is set only when the choice
        /// changes.
        /// </summary>
        Image shownImage;

        /// <summary>
        /// Create a map marker.
        /// </summary>
        internal MapMarker (
            Vector3d markerPosition, ReferenceFrame referenceFrame,
            MapMarkerIcon markerIcon, string caption, bool visible)
        {
            position = markerPosition;
            ReferenceFrame = referenceFrame;
            icon = markerIcon;
            Caption = caption;
            Visible = visible;
            // Markers start white unless the Color property is set later.
            Color = new ColorRGB (1f, 1f, 1f);
            node = KSP.UI.Screens.Mapview.MapNode.Create (
                "KRPC.Drawing.MapMarker", UnityEngine.Color.white,
                pixelSize, true, true, false);
            // The node pulls its data through these handlers, so they read the current field and
            // property values each time it calls them.
            node.OnUpdatePosition += OnUpdatePosition;
            node.OnUpdateVisible += OnUpdateVisible;
            node.OnUpdateCaption += OnUpdateCaption;
            node.OnUpdateType += OnUpdateType;
            GameObject = node.gameObject;
            // Paired with Addon.RemoveObject in Remove.
            Addon.AddObject (this);
        }

        Vector3d OnUpdatePosition (KSP.UI.Screens.Mapview.MapNode mapNode)
        {
            // Returns the zero vector once the marker or its reference frame is destroyed, so the
            // frame is never asked to convert a position; OnUpdateVisible hides the node in the
            // same case.
            if (!CanBeDrawn)
                return Vector3d.zero;
            // Converts the stored position from the marker's reference frame to world space, then
            // to the scaled-space coordinates the map view draws in.
            return ScaledSpace.LocalToScaledSpace (
                ReferenceFrame.PositionToWorldSpace (position));
        }

        void OnUpdateVisible (KSP.UI.Screens.Mapview.MapNode mapNode,
                              KSP.UI.Screens.Mapview.MapNode.IconData iconData)
        {
            // The node is shown only if the user wants it visible and both the marker and its
            // reference frame still exist.
            iconData.visible = Visible && CanBeDrawn;
            iconData.iconEnabled = true;
            iconData.color = Color.ToColor ();
        }

        void OnUpdateCaption (KSP.UI.Screens.Mapview.MapNode mapNode,
                              KSP.UI.Screens.Mapview.MapNode.CaptionData captionData)
        {
            captionData.Header = Caption;
        }

        void OnUpdateType (KSP.UI.Screens.Mapview.MapNode mapNode,
                           KSP.UI.Screens.Mapview.MapNode.TypeData typeData)
        {
            SetType (typeData, icon);
        }

        /// <summary>
        /// Fills in the node's type fields for an icon and throws ArgumentOutOfRangeException for
        /// any value not listed. The Icon setter relies on this to reject bad values before storing
        /// them.
        /// </summary>
        static void SetType (KSP.UI.Screens.Mapview.MapNode.TypeData typeData, MapMarkerIcon icon)
        {
            switch (icon) {
            case MapMarkerIcon.Generic:
                typeData.oType = MapObject.ObjectType.Generic;
                break;
            // Simple icons set only oType; the groups below also set a sub-type field through the
            // helper methods.
            case MapMarkerIcon.CelestialBody:
                typeData.oType = MapObject.ObjectType.CelestialBody;
                break;
            case MapMarkerIcon.Apoapsis:
                typeData.oType = MapObject.ObjectType.Apoapsis;
                break;
            case MapMarkerIcon.Periapsis:
                typeData.oType = MapObject.ObjectType.Periapsis;
                break;
            case MapMarkerIcon.AscendingNode:
                typeData.oType = MapObject.ObjectType.AscendingNode;
                break;
            case MapMarkerIcon.DescendingNode:
                typeData.oType = MapObject.ObjectType.DescendingNode;
                break;
            case MapMarkerIcon.ManeuverNode:
                typeData.oType = MapObject.ObjectType.ManeuverNode;
                break;
            case MapMarkerIcon.Encounter:
                SetPatchTransition (typeData, KSP.UI.Screens.Mapview.MapNode.PatchTransitionNodeType.Encounter);
                break;
            case MapMarkerIcon.Escape:
                SetPatchTransition (typeData, KSP.UI.Screens.Mapview.MapNode.PatchTransitionNodeType.Escape);
                break;
            case MapMarkerIcon.Impact:
                SetPatchTransition (typeData, KSP.UI.Screens.Mapview.MapNode.PatchTransitionNodeType.Impact);
                break;
            case MapMarkerIcon.CloseApproach:
                // CloseApproach maps to the CloseApproachOurs approach type and Intersect to
                // DNOurs.
                SetApproach (typeData, KSP.UI.Screens.Mapview.MapNode.ApproachNodeType.CloseApproachOurs);
                break;
            case MapMarkerIcon.Intersect:
                SetApproach (typeData, KSP.UI.Screens.Mapview.MapNode.ApproachNodeType.DNOurs);
                break;
            case MapMarkerIcon.Ship:
                SetVessel (typeData, VesselType.Ship);
                break;
            case MapMarkerIcon.Probe:
                SetVessel (typeData, VesselType.Probe);
                break;
            case MapMarkerIcon.Relay:
                SetVessel (typeData, VesselType.Relay);
                break;
            case MapMarkerIcon.Station:
                SetVessel (typeData, VesselType.Station);
                break;
            case MapMarkerIcon.Base:
                SetVessel (typeData, VesselType.Base);
                break;
            case MapMarkerIcon.Lander:
                SetVessel (typeData, VesselType.Lander);
                break;
            case MapMarkerIcon.Rover:
                SetVessel (typeData, VesselType.Rover);
                break;
            case MapMarkerIcon.Plane:
                SetVessel (typeData, VesselType.Plane);
                break;
            case MapMarkerIcon.EVA:
                SetVessel (typeData, VesselType.EVA);
                break;
            case MapMarkerIcon.Flag:
                SetVessel (typeData, VesselType.Flag);
                break;
            case MapMarkerIcon.Debris:
                SetVessel (typeData, VesselType.Debris);
                break;
            case MapMarkerIcon.SpaceObject:
                SetVessel (typeData, VesselType.SpaceObject);
                break;
            case MapMarkerIcon.DeployedScience:
                // DeployedScience maps to the DeployedScienceController vessel type.
                SetVessel (typeData, VesselType.DeployedScienceController);
                break;
            case MapMarkerIcon.LaunchSite:
                SetSite (typeData, KSP.UI.Screens.Mapview.MapNode.SiteType.LaunchSite);
                break;
            case MapMarkerIcon.Runway:
                SetSite (typeData, KSP.UI.Screens.Mapview.MapNode.SiteType.Runway);
                break;
            case MapMarkerIcon.KSC:
                SetSite (typeData, KSP.UI.Screens.Mapview.MapNode.SiteType.KSC);
                break;
            default:
                throw new ArgumentOutOfRangeException ("icon");
            }
        }

        /// <summary>
        /// Each of these helpers sets the object type together with its matching sub-type field
        /// (pType, aType, vType or sType), so both always agree.
        /// </summary>
        static void SetPatchTransition (KSP.UI.Screens.Mapview.MapNode.TypeData typeData,
                                        KSP.UI.Screens.Mapview.MapNode.PatchTransitionNodeType type)
        {
            typeData.oType = MapObject.ObjectType.PatchTransition;
            typeData.pType = type;
        }

        static void SetApproach (KSP.UI.Screens.Mapview.MapNode.TypeData typeData,
                                 KSP.UI.Screens.Mapview.MapNode.ApproachNodeType type)
        {
            typeData.oType = MapObject.ObjectType.ApproachIntersect;
            typeData.aType = type;
        }

        static void SetVessel (KSP.UI.Screens.Mapview.MapNode.TypeData typeData, VesselType type)
        {
            typeData.oType = MapObject.ObjectType.Vessel;
            typeData.vType = type;
        }

        static void SetSite (KSP.UI.Screens.Mapview.MapNode.TypeData typeData,
                             KSP.UI.Screens.Mapview.MapNode.SiteType type)
        {
            typeData.oType = MapObject.ObjectType.Site;
            typeData.sType = type;
        }

        /// <summary>
        /// Both the marker and its reference frame must exist; a destroyed frame makes the marker
        /// undrawable even while the marker itself still exists.
        /// </summary>
        bool CanBeDrawn {
            get { return GameObjectState == Utils.GameObjectState.Exists && ReferenceFrame.GameObjectState == Utils.GameObjectState.Exists; }
        }

        /// <summary />
        public void LateUpdate ()
        {
            // Node updates run only in the scaled (map) view and stop once the marker is
            // destroyed.
            if (GameObjectState == Utils.GameObjectState.Exists && View.Scaled)
                node.NodeUpdate ();
        }

        /// <summary />
        public void Update ()
        {
            // An Image that is set but no longer live is treated like no Image, so the marker
            // falls back to its icon.
            var show = Image.IsLive (Image) ? Image : null;
            // Same object as last time, including both null, means the icon is already correct.
            if (ReferenceEquals (show, shownImage))
                return;
            if (show != null) {
                node.SetIcon (show.Sprite, null);
            } else {
                // The Generic argument is only a starting value; SetType overwrites the type
                // fields before GetIconIndex looks up the matching icon.
                var typeData = new KSP.UI.Screens.Mapview.MapNode.TypeData (MapObject.ObjectType.Generic);
                SetType (typeData, icon);
                node.SetIcon (node.GetIconIndex (typeData));
            }
            shownImage = show;
        }

        /// <summary />
        public void Destroy ()
        {
            // The flag is set before the node check, so the marker reports Destroyed even if the
            // node was never created.
            removed  = true;
            if (node != null)
                node.Terminate ();
        }

        /// <summary />
        public GameObject GameObject { get; private set; }

        /// <summary />
        public Utils.GameObjectState GameObjectState {
            get {
                // Exists only when Destroy has not run and GameObject is non-null; with Unity's
                // equality, a destroyed GameObject also compares equal to null here.
                return (!removed && GameObject != null) ? Utils.GameObjectState.Exists : Utils.GameObjectState.Destroyed;
            }
        }

        void CheckExists ()
        {
            // Guards public operations so they fail with ObjectDestroyedException rather than
            // acting on a removed marker.
            if (GameObjectState == Utils.GameObjectState.Destroyed)
                throw new ObjectDestroyedException ("The map marker no longer exists, as it has been removed.");
        }

        /// <summary>
        /// Remove the map marker.
        /// </summary>
        [KRPCMethod]
        public void Remove ()
        {
            // A second call to Remove throws, because the marker is already destroyed.
            CheckExists ();
            Addon.RemoveObject (this);
        }

        /// <summary>
        /// The reference frame that the position of the marker is in.
        /// </summary>
        [KRPCProperty]
        public ReferenceFrame ReferenceFrame { get; set; }

        /// <summary>
        /// Whether the marker is visible
        /// </summary>
        [KRPCProperty]
        public bool Visible { get; set; }

        /// <summary>
        /// The position of the marker in the reference frame <see cref="ReferenceFrame"/>.
        /// </summary>
        [KRPCProperty]
        public Tuple<double,double,double> Position {
            // Converts between the tuple exposed to clients and the Vector3d that OnUpdatePosition
            // reads; the setter does not check whether the marker still exists.
            get { return position.ToTuple (); }
            set { position = value.ToVector (); }
        }

        /// <summary>
        /// Icon of the marker.
        /// </summary>
        [KRPCProperty]
        public MapMarkerIcon Icon {
            get { return icon; }
            set {
                CheckExists ();
                // Run on a throwaway TypeData only to validate the value, so an unknown icon
                // throws before icon changes.
                SetType (new KSP.UI.Screens.Mapview.MapNode.TypeData (MapObject.ObjectType.Generic), value);
                icon = value;
                // Clears the record of what the node shows, so Update treats the displayed icon as
                // not yet chosen.
                shownImage = null;
            }
        }

        /// <summary>
        /// Image of the marker. Overrides <see cref="Icon"/>. Set to null to revert back to the icon.
        /// </summary>
        [KRPCProperty (Nullable = true)]
        public Image Image { get; set; }

        /// <summary>
        /// Caption of the marker.
        /// </summary>
        [KRPCProperty]
        public string Caption { get; set; }

        /// <summary>
        /// Color of the marker, as an RGB triple.
        /// </summary>
        [KRPCProperty]
        public ColorRGB Color { get; set; }
    }
}
