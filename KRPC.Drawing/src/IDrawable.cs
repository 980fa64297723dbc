using UnityEngine;

namespace KRPC.Drawing
{
    /// <summary>
    /// Something drawn for a client, which <see cref="Addon"/> updates each frame until it is
    /// removed.
    /// </summary>
    public interface IDrawable
    {
        /// <summary>
        /// Redraws it for the current frame.
        /// </summary>
        void Update ();

        /// <summary>
        /// Work that must follow every Update of the frame.
        /// </summary>
        void LateUpdate ();

        /// <summary>
        /// Removes it from the scene.
        /// </summary>
        void Destroy ();

        /// <summary>
        /// The game object that draws it.
        /// </summary>
        GameObject GameObject { get; }
    }
}
