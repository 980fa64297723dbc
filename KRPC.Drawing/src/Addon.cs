using System.Collections.Generic;
using UnityEngine;

namespace KRPC.Drawing
{
    /// <summary>
    /// The script that the engine calls each frame: it keeps the drawables and images that clients
    /// have added, and updates every drawable, first Update and then LateUpdate.
    /// </summary>
    public sealed class Addon : MonoBehaviour
    {
        static readonly List<IDrawable> objects = new List<IDrawable> ();

        static readonly List<Image> images = new List<Image> ();

        /// <summary>
        /// Keeps the drawable for the per-frame calls.
        /// </summary>
        public static void AddObject (IDrawable drawable)
        {
            objects.Add (drawable);
        }

        /// <summary>
        /// Drops the drawable and destroys it.
        /// </summary>
        public static void RemoveObject (IDrawable drawable)
        {
            objects.Remove (drawable);
            drawable.Destroy ();
        }

        /// <summary>
        /// Keeps the image until it is removed.
        /// </summary>
        public static void AddImage (Image image)
        {
            images.Add (image);
        }

        /// <summary>
        /// Drops the image and destroys its texture and sprite.
        /// </summary>
        public static void RemoveImage (Image image)
        {
            images.Remove (image);
            image.Destroy ();
        }

        /// <summary>
        /// Called by the engine once per frame.
        /// </summary>
        public void Update ()
        {
            foreach (var drawable in objects)
                drawable.Update ();
        }

        /// <summary>
        /// Called by the engine once per frame, after every Update.
        /// </summary>
        public void LateUpdate ()
        {
            foreach (var drawable in objects)
                drawable.LateUpdate ();
        }
    }
}
