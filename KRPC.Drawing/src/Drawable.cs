using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.SpaceCenter.Services;
using KRPC.Utils;
using UnityEngine;

namespace KRPC.Drawing
{
    /// <summary>
    /// Base for the shapes: a game object with one renderer, registered with <see cref="Addon"/>
    /// so that it is redrawn each frame until it is removed.
    /// </summary>
    /// <typeparam name="T">The type of the shape.</typeparam>
    public abstract class Drawable<T> : IDrawable, IGameObjectState
    {
        bool removed;

        /// <summary>
        /// Creates the game object with a renderer of the given type, whose material shows the
        /// vertex and line colors.
        /// </summary>
        protected Drawable (System.Type componentType)
        {
            GameObject = new GameObject ("KRPC.Drawing." + typeof(T).Name);
            var renderer = (Renderer)GameObject.AddComponent (componentType);
            renderer.material = new Material (Shader.Find ("Sprites/Default"));
            Addon.AddObject (this);
        }

        /// <summary>
        /// The game object that draws the shape.
        /// </summary>
        public GameObject GameObject { get; private set; }

        /// <summary>
        /// Whether the object is visible.
        /// </summary>
        [KRPCProperty]
        public bool Visible { get; set; }

        /// <summary>
        /// Whether the shape can be drawn this frame.
        /// </summary>
        protected abstract bool CanBeDrawn { get; }

        /// <summary>
        /// The shape exists and so does the frame it is described in.
        /// </summary>
        protected bool CanBeDrawnIn (ReferenceFrame frame)
        {
            return GameObjectState == GameObjectState.Exists && frame.GameObjectState == GameObjectState.Exists;
        }

        /// <summary>
        /// Removal through Destroy, or a GameObject that Unity has destroyed, both make the shape
        /// count as gone.
        /// </summary>
        public GameObjectState GameObjectState {
            get { return (!removed && GameObject != null) ? GameObjectState.Exists : GameObjectState.Destroyed; }
        }

        /// <summary>
        /// Throws once the shape is gone.
        /// </summary>
        protected void CheckExists ()
        {
            if (GameObjectState == GameObjectState.Destroyed)
                throw new ObjectDestroyedException ("The drawing no longer exists, as it has been removed.");
        }

        /// <summary>
        /// Redraws the shape for the current frame.
        /// </summary>
        public abstract void Update ();

        /// <summary>
        /// Shapes have no work after Update.
        /// </summary>
        public void LateUpdate ()
        {
        }

        /// <summary>
        /// Marks the shape removed first, as Unity's destroy is deferred, then destroys the game
        /// object with its children.
        /// </summary>
        public virtual void Destroy ()
        {
            removed = true;
            UnityEngine.Object.Destroy (GameObject);
        }

        /// <summary>
        /// Remove the object.
        /// </summary>
        [KRPCMethod]
        public void Remove ()
        {
            CheckExists ();
            Addon.RemoveObject (this);
        }
    }
}
