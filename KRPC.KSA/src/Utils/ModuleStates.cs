using System;
using KSA;

namespace KRPC.KSA.Utils
{
    static class ModuleStates
    {
        /// <summary>
        /// Reads a module's state from its vehicle's per-module state table. A vehicle with no
        /// table for that kind of module throws.
        /// </summary>
        public static TState Of<TModule, TState> (Vehicle vehicle, TModule module)
        {
            if (!ModuleStateful<TModule, TState, EmptyStruct, EmptyStruct>.TryGetFrom (vehicle.Parts.States, out var states))
                throw new InvalidOperationException ("The vehicle has no " + typeof (TModule).Name + " modules");
            return states.GetState (module);
        }
    }
}
