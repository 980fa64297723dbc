/*
 * Holds a PNG or JPEG image as a Unity texture plus a sprite covering its full area, and registers
 * itself with the addon when built. The constructor rejects data whose leading bytes match neither
 * signature, or that Unity fails to decode. Remove goes through the addon. Destroy marks the image
 * removed and frees the sprite and texture, after which GameObjectState reports Destroyed and the
 * public members throw.
 */
using System;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KRPC.Drawing
{
    /// <summary>
    /// An image drawn in the top left corner of the screen.
    /// </summary>
    [KRPCClass (Service = "Drawing")]
    public class Image : IGameObjectState
    {
        static readonly byte[] pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly byte[] jpegSignature = { 255, 216, 255 };
        readonly Texture2D texture;
        readonly Sprite sprite;
        bool removed;

        internal Image (byte[] data)
        {
            if (!StartsWith (data, pngSignature) && !StartsWith (data, jpegSignature))
                throw new ArgumentException ("The data is not a PNG or JPEG image");
            // The 2x2 size is a placeholder; LoadImage replaces the texture's size and contents
            // with the decoded image.
            texture = new Texture2D (2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage (data)) {
                // The texture is freed before throwing, so a failed decode leaves no texture
                // behind.
                Object.Destroy (texture);
                throw new ArgumentException ("The data is not a PNG or JPEG image");
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            // Keeps Unity from unloading the texture, and below the sprite, as unused assets while
            // the image exists.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The sprite spans the whole texture with its pivot at the center.
            sprite = Sprite.Create (texture, new Rect (0, 0, texture.width, texture.height), new Vector2 (0.5f, 0.5f));
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Addon.AddImage (this);
        }

        static bool StartsWith (byte[] data, byte[] signature)
        {
            // Data shorter than the signature cannot match; this check also keeps the loop below
            // in bounds.
            if (data.Length < signature.Length)
                return false;
            for (var i = 0; i < signature.Length; i++) {
                if (data[i] != signature[i])
                    return false;
            }
            return true;
        }

        internal Texture2D Texture {
            get { return texture; }
        }

        internal Sprite Sprite {
            get { return sprite; }
        }
        
        internal void Destroy ()
        {
            // Setting removed makes GameObjectState report Destroyed at once, whatever the
            // texture's null comparison gives.
            removed = true;
            Object.Destroy (sprite);
            Object.Destroy (texture);
        }
        
        public GameObjectState GameObjectState {
            // Destroyed Unity objects compare equal to null, so a texture destroyed by other means
            // also counts as destroyed.
            get { return !removed && texture != null ? GameObjectState.Active : GameObjectState.Destroyed; }
        }
        
        internal static bool IsLive (Image image)
        {
            // A null reference is never live; otherwise the image is live only while its state is
            // Active.
            return !ReferenceEquals (image, null) && image.GameObjectState == GameObjectState.Active;
        }

        void CheckExists ()
        {
            if (GameObjectState == GameObjectState.Destroyed)
                throw new KRPC.Service.KRPC.ObjectDestroyedException ("The image no longer exists, as it has been removed.");
        }

        /// <summary>
        /// Remove the image.
        /// </summary>
        [KRPCMethod]
        public void Remove ()
        {
            CheckExists ();
            // CheckExists makes a second Remove throw instead of reaching the addon again.
            Addon.RemoveImage (this);
        }
        
        [KRPCProperty]
        public int Width {
            get {
                // Width and Height read the decoded texture size, and throw once the image has
                // been removed.
                CheckExists ();
                return texture.width;
            }
        }

        [KRPCProperty]
        public int Height {
            get {
                CheckExists ();
                return texture.height;
            }
        }
    }
}
