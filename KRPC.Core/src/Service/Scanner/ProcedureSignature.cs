using System;
using System.Collections.Generic;

namespace KRPC.Service.Scanner
{
    /// <summary>
    /// A procedure of a service, and how to run it.
    /// </summary>
    public sealed class ProcedureSignature
    {
        internal ProcedureSignature (string service, string name, IList<ParameterSignature> parameters, TypeSpec returnSpec, bool isInternal, GameScene gameScene, Func<object[], object> handler)
        {
            Service = service;
            Name = name;
            Parameters = parameters;
            ReturnSpec = returnSpec;
            Internal = isInternal;
            GameScene = gameScene;
            Handler = handler;
        }

        internal string Service { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The name with its service: "Service.Name".
        /// </summary>
        public string FullyQualifiedName {
            get { return Service + "." + Name; }
        }

        /// <summary>
        /// Whether the procedure is for the client libraries only.
        /// </summary>
        public bool Internal { get; private set; }

        public bool HasReturnType {
            get { return ReturnSpec != null; }
        }

        /// <summary>
        /// The type of the return value; null for a procedure that returns nothing.
        /// </summary>
        public TypeSpec ReturnSpec { get; private set; }

        public IList<ParameterSignature> Parameters { get; private set; }

        /// <summary>
        /// The game scenes in which the procedure is available; none for all of them.
        /// </summary>
        internal GameScene GameScene { get; private set; }

        /// <summary>
        /// Runs the procedure with its arguments, one per parameter, giving the return value.
        /// </summary>
        internal Func<object[], object> Handler { get; private set; }
    }
}
