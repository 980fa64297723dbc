// Stand-in for UnityEngine.TextMesh, Font and Resources of the Unity engine: text drawn in the
// scene by the MeshRenderer that comes with it, in the font it is given (none at first), and the
// engine's built-in font, found by its file name.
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

    public static class Resources
    {
        public static T GetBuiltinResource<T> (string path) where T : Object
            => path == Font.BuiltIn.name + ".ttf" ? Font.BuiltIn as T : null;
    }
}
