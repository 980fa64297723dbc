using System;
using System.Collections.Generic;
using System.Linq;

namespace KRPC.Utils
{
    /// <summary>
    /// Reflection over the loaded assemblies.
    /// </summary>
    public static class Reflection
    {
        /// <summary>
        /// The classes, in every loaded assembly, that derive from T and can be instantiated.
        /// </summary>
        public static IEnumerable<Type> GetSubclasses<T> ()
        {
            var parent = typeof (T);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies ()) {
                Type[] types;
                try {
                    types = assembly.GetTypes ();
                } catch (System.Reflection.ReflectionTypeLoadException e) {
                    // The types that did load are still searched.
                    types = e.Types.Where (x => x != null).ToArray ();
                }
                foreach (var type in types)
                    if (type.IsClass && !type.IsAbstract && type.IsSubclassOf (parent))
                        yield return type;
            }
        }
    }
}
