/*
 * Pairs an Assembly with a path string; both are set once in the constructor and cannot be changed
 * afterwards.
 */
using System.Reflection;

namespace KRPC.Utils {
    public sealed class LoadedAssembly {
        public LoadedAssembly (Assembly assembly, string path) {
            Assembly = assembly;
            Path = path;
        }

        public Assembly Assembly { get; private set; }

        public string Path { get; private set; }
    }
}
