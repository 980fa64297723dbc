// Stand-in for UnityEngine.Color, Gradient, GradientColorKey and GradientAlphaKey of the Unity
// engine: RGBA colours from 0 to 1, and a gradient that blends colour keys and alpha keys
// linearly by time from 0 to 1.
using System;
using System.Linq;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color (float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color (float r, float g, float b) : this (r, g, b, 1f)
        {
        }

        public static Color white {
            get { return new Color (1f, 1f, 1f, 1f); }
        }

        public static Color clear {
            get { return new Color (0f, 0f, 0f, 0f); }
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey (Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey (float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public sealed class Gradient
    {
        /// <summary>
        /// Opaque white from start to end, as the engine's new gradient.
        /// </summary>
        public Gradient ()
        {
            SetKeys (new [] { new GradientColorKey (Color.white, 0f), new GradientColorKey (Color.white, 1f) },
                     new [] { new GradientAlphaKey (1f, 0f), new GradientAlphaKey (1f, 1f) });
        }

        public GradientColorKey[] colorKeys { get; private set; }

        public GradientAlphaKey[] alphaKeys { get; private set; }

        public void SetKeys (GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy (key => key.time).ToArray ();
            this.alphaKeys = alphaKeys.OrderBy (key => key.time).ToArray ();
        }

        internal static Gradient Between (Color start, Color end)
        {
            var gradient = new Gradient ();
            gradient.SetKeys (new [] { new GradientColorKey (start, 0f), new GradientColorKey (end, 1f) },
                              new [] { new GradientAlphaKey (start.a, 0f), new GradientAlphaKey (end.a, 1f) });
            return gradient;
        }

        public Color Evaluate (float time)
        {
            var r = Blend (colorKeys.Select (key => Tuple.Create (key.time, key.color.r)).ToArray (), time);
            var g = Blend (colorKeys.Select (key => Tuple.Create (key.time, key.color.g)).ToArray (), time);
            var b = Blend (colorKeys.Select (key => Tuple.Create (key.time, key.color.b)).ToArray (), time);
            var a = Blend (alphaKeys.Select (key => Tuple.Create (key.time, key.alpha)).ToArray (), time);
            return new Color (r, g, b, a);
        }

        /// <summary>
        /// The value at time, blended linearly between the keys around it and held beyond the
        /// first and last key.
        /// </summary>
        internal static float Blend (Tuple<float, float>[] keys, float time)
        {
            if (keys.Length == 0)
                return 0f;
            if (time <= keys [0].Item1)
                return keys [0].Item2;
            for (var i = 1; i < keys.Length; i++) {
                if (time <= keys [i].Item1) {
                    var span = keys [i].Item1 - keys [i - 1].Item1;
                    var fraction = span > 0f ? (time - keys [i - 1].Item1) / span : 1f;
                    return keys [i - 1].Item2 + (keys [i].Item2 - keys [i - 1].Item2) * fraction;
                }
            }
            return keys [keys.Length - 1].Item2;
        }
    }
}
