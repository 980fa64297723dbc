// Stand-in for UnityEngine.Renderer, LineRenderer and MeshRenderer of the Unity engine: the
// components that draw. A LineRenderer holds the points of a line with its width (a curve over the
// line's length times a multiplier) and colours (a gradient over its length); a MeshRenderer draws
// the mesh of the MeshFilter beside it.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        /// <summary>
        /// The engine gives each renderer its own copy on first read; the stand-in's callers only
        /// assign it, so it is the shared material.
        /// </summary>
        public Material material {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = { new Vector3 (0f, 0f, 0f), new Vector3 (0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;

        /// <summary>
        /// Whether the last point is joined back to the first.
        /// </summary>
        public bool loop { get; set; }

        public LineTextureMode textureMode { get; set; }

        public int positionCount {
            get { return positions.Length; }
            set { Array.Resize (ref positions, value); }
        }

        public void SetPosition (int index, Vector3 position)
        {
            positions [index] = position;
        }

        /// <summary>
        /// Sets the first positionCount points; the count itself is not changed.
        /// </summary>
        public void SetPositions (Vector3[] newPositions)
        {
            Array.Copy (newPositions, positions, Math.Min (newPositions.Length, positions.Length));
        }

        public Vector3 GetPosition (int index)
        {
            return positions [index];
        }

        /// <summary>
        /// The width along the line, from 0 at its start to 1 at its end, before widthMultiplier.
        /// </summary>
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve (new Keyframe (0f, 1f));

        public float widthMultiplier { get; set; } = 1f;

        /// <summary>
        /// The width at the start of the line: setting it makes the width run straight from it to
        /// the width at the end.
        /// </summary>
        public float startWidth {
            get { return widthCurve.Evaluate (0f); }
            set { widthCurve = new AnimationCurve (new Keyframe (0f, value), new Keyframe (1f, endWidth)); }
        }

        public float endWidth {
            get { return widthCurve.Evaluate (1f); }
            set { widthCurve = new AnimationCurve (new Keyframe (0f, startWidth), new Keyframe (1f, value)); }
        }

        public Gradient colorGradient { get; set; } = new Gradient ();

        /// <summary>
        /// The colour at the start of the line: setting it makes the colour run straight from it to
        /// the colour at the end.
        /// </summary>
        public Color startColor {
            get { return colorGradient.Evaluate (0f); }
            set { colorGradient = Gradient.Between (value, endColor); }
        }

        public Color endColor {
            get { return colorGradient.Evaluate (1f); }
            set { colorGradient = Gradient.Between (startColor, value); }
        }
    }
}
