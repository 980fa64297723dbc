// Stand-in for UnityEngine.Texture, Texture2D, ImageConversion and Sprite of the Unity engine: a
// texture holds its pixels (bottom row first, as in the engine); LoadImage replaces them with a
// decoded PNG or JPEG, which the StbImageSharp package decodes; a sprite shows a rectangle of a
// texture.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D (int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize (width, height, new Color [width * height]);
        }

        internal void Resize (int newWidth, int newHeight, Color[] newPixels)
        {
            width = newWidth;
            height = newHeight;
            pixels = newPixels;
        }

        public void SetPixels (Color[] colors)
        {
            if (colors.Length != pixels.Length)
                throw new ArgumentException ("SetPixels needs one colour per pixel");
            colors.CopyTo (pixels, 0);
        }

        /// <summary>
        /// The engine uploads the pixels to the graphics card here; the stand-in has no card.
        /// </summary>
        public void Apply ()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes the image into the texture, which takes the image's size. False, with the
        /// texture unchanged, when the data cannot be decoded.
        /// </summary>
        public static bool LoadImage (this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try {
                image = ImageResult.FromMemory (data, ColorComponents.RedGreenBlueAlpha);
            } catch (Exception) {
                return false;
            }
            var pixels = new Color [image.Width * image.Height];
            for (var y = 0; y < image.Height; y++) {
                for (var x = 0; x < image.Width; x++) {
                    // The decoder gives the top row first; the engine keeps the bottom row first.
                    var i = 4 * ((image.Height - 1 - y) * image.Width + x);
                    pixels [y * image.Width + x] = new Color (image.Data [i] / 255f, image.Data [i + 1] / 255f, image.Data [i + 2] / 255f, image.Data [i + 3] / 255f);
                }
            }
            tex.Resize (image.Width, image.Height, pixels);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create (Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }
    }
}
