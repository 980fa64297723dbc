// Stand-in for UnityEngine.Material and Shader of the Unity engine: a material is a shader with
// its inputs (here the main texture); shaders are engine assets looked up by name, one object per
// name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Material : Object
    {
        public Material (Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; set; }

        public Texture mainTexture { get; set; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader> ();

        Shader (string name)
        {
            this.name = name;
        }

        public static Shader Find (string name)
        {
            Shader shader;
            if (!shaders.TryGetValue (name, out shader)) {
                shader = new Shader (name);
                shaders [name] = shader;
            }
            return shader;
        }
    }
}
