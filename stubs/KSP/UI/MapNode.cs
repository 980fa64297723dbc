// Stand-in for the game's KSP.UI.Screens.Mapview.MapNode: a marker in the map view, on a game
// object of its own. Its owner supplies the position, visibility, caption and type through the
// callbacks, which NodeUpdate calls; its icon is a sprite, or one of the game's icons chosen by
// index.
using UnityEngine;

namespace KSP.UI.Screens.Mapview
{
    public class MapNode : MonoBehaviour
    {
        public delegate Vector3d PositionCallback (MapNode node);

        public delegate void VisibleCallback (MapNode node, IconData iconData);

        public delegate void CaptionCallback (MapNode node, CaptionData captionData);

        public delegate void TypeCallback (MapNode node, TypeData typeData);

        public event PositionCallback OnUpdatePosition;

        public event VisibleCallback OnUpdateVisible;

        public event CaptionCallback OnUpdateCaption;

        public event TypeCallback OnUpdateType;

        public IconData Icon { get; private set; }

        public CaptionData Caption { get; private set; }

        public TypeData Type { get; private set; }

        /// <summary>
        /// Position in scaled space.
        /// </summary>
        public Vector3d ScaledPosition { get; private set; }

        /// <summary>
        /// The sprite shown as the icon, or null when the icon is the game's own.
        /// </summary>
        public Sprite IconSprite { get; private set; }

        /// <summary>
        /// The index of the game's icon that is shown, when IconSprite is null.
        /// </summary>
        public int IconIndex { get; private set; }

        /// <summary>
        /// A node on a new game object of the given name, visible, in the given colour.
        /// </summary>
        public static MapNode Create (string nodeName, Color nodeColor, int pixelSize, bool hoverable, bool pinnable, bool blocksInput)
        {
            var node = new GameObject (nodeName).AddComponent<MapNode> ();
            node.Icon = new IconData { visible = true, iconEnabled = true, color = nodeColor };
            node.Caption = new CaptionData { Header = string.Empty };
            node.Type = new TypeData (MapObject.ObjectType.Generic);
            return node;
        }

        /// <summary>
        /// Asks the owner for the node's type, caption, visibility and position. Unless a sprite
        /// was given, the icon is the game's icon for the type.
        /// </summary>
        public void NodeUpdate ()
        {
            OnUpdateType?.Invoke (this, Type);
            if (IconSprite == null)
                IconIndex = GetIconIndex (Type);
            OnUpdateCaption?.Invoke (this, Caption);
            OnUpdateVisible?.Invoke (this, Icon);
            if (OnUpdatePosition != null) {
                ScaledPosition = OnUpdatePosition (this);
                transform.position = new Vector3 ((float)ScaledPosition.x, (float)ScaledPosition.y, (float)ScaledPosition.z);
            }
        }

        public void SetIcon (Sprite sprite, Material material)
        {
            IconSprite = sprite;
        }

        public void SetIcon (int index)
        {
            IconSprite = null;
            IconIndex = index;
        }

        /// <summary>
        /// The game's icon for the type: one per object type, and one per sub-type of patch
        /// transitions, approaches, vessels and sites.
        /// </summary>
        public int GetIconIndex (TypeData typeData)
        {
            switch (typeData.oType) {
            case MapObject.ObjectType.PatchTransition:
                return 100 + (int)typeData.pType;
            case MapObject.ObjectType.ApproachIntersect:
                return 200 + (int)typeData.aType;
            case MapObject.ObjectType.Vessel:
                return 300 + (int)typeData.vType;
            case MapObject.ObjectType.Site:
                return 400 + (int)typeData.sType;
            default:
                return (int)typeData.oType;
            }
        }

        /// <summary>
        /// Removes the node with its game object.
        /// </summary>
        public void Terminate ()
        {
            Destroy (gameObject);
        }

        public class IconData
        {
            public bool visible;
            public bool iconEnabled;
            public Color color;
        }

        public class CaptionData
        {
            public string Header;
        }

        public class TypeData
        {
            public MapObject.ObjectType oType;
            public VesselType vType;
            public PatchTransitionNodeType pType;
            public ApproachNodeType aType;
            public SiteType sType;

            public TypeData (MapObject.ObjectType type)
            {
                oType = type;
            }
        }

        public enum PatchTransitionNodeType
        {
            Encounter,
            Escape,
            Impact
        }

        public enum ApproachNodeType
        {
            CloseApproachOurs,
            DNOurs
        }

        public enum SiteType
        {
            LaunchSite,
            Runway,
            KSC
        }
    }
}
