// Stand-in for UnityEngine.TextMesh and Font of the Unity engine: text drawn in the scene by the
// MeshRenderer that comes with it, in the engine's built-in font unless another is given.
namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; }

        public int fontSize { get; set; }

        public TextAnchor anchor { get; set; }

        public Font font { get; set; }

        public Color color { get; set; } = Color.white;

        internal override void Added ()
        {
            if (gameObject.GetComponent<MeshRenderer> () == null)
                gameObject.AddComponent<MeshRenderer> ();
            font = Font.BuiltIn;
        }
    }

    public sealed class Font : Object
    {
        static Font builtIn;

        public Material material { get; set; }

        internal static Font BuiltIn {
            get {
                if (builtIn == null)
                    builtIn = new Font { name = "Arial", material = new Material (Shader.Find ("GUI/Text Shader")) };
                return builtIn;
            }
        }
    }
}
