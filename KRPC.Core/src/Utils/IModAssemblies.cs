using System.Collections.Generic;

namespace KRPC.Utils
{
    /// <summary>
    /// The assemblies the game has loaded, that mod integrations are bound to.
    /// </summary>
    public interface IModAssemblies
    {
        IEnumerable<LoadedAssembly> Loaded { get; }
    }
}
