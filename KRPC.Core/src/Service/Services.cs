using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using KRPC.Service.Messages;
using KRPC.Service.Scanner;

namespace KRPC.Service
{
    /// <summary>
    /// The services found in the loaded assemblies, and the running of their procedures.
    /// </summary>
    public sealed class Services
    {
        static Services instance;

        /// <summary>
        /// The services, scanned on first use if <see cref="Init"/> has not run.
        /// </summary>
        public static Services Instance {
            get {
                if (instance == null)
                    Init ();
                return instance;
            }
        }

        /// <summary>
        /// Scan the loaded assemblies that use the services' attributes for services.
        /// </summary>
        public static void Init ()
        {
            var core = typeof (Services).Assembly;
            var name = core.GetName ().Name;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies ().Where (
                x => x == core || (!x.IsDynamic && x.GetReferencedAssemblies ().Any (y => y.Name == name)));
            instance = new Services (assemblies);
        }

        readonly Dictionary<Type, StructSignature> structs;

        Services (IEnumerable<Assembly> assemblies)
        {
            var errors = new List<string> ();
            var warnings = new List<string> ();
            Signatures = Scanner.Scanner.Scan (assemblies, errors, warnings);
            Errors = new ReadOnlyCollection<string> (errors);
            Warnings = new ReadOnlyCollection<string> (warnings);
            structs = Signatures.Values.SelectMany (x => x.Structs.Values).ToDictionary (x => x.UnderlyingType);
        }

        /// <summary>
        /// The problems that left members out, as "In service S, P: message". Read-only.
        /// </summary>
        public IList<string> Errors { get; private set; }

        /// <summary>
        /// Problems that left nothing out. Read-only.
        /// </summary>
        public IList<string> Warnings { get; private set; }

        /// <summary>
        /// The services by name.
        /// </summary>
        public IDictionary<string, ServiceSignature> Signatures { get; private set; }

        internal StructSignature GetStruct (Type type)
        {
            return structs [type];
        }

        /// <summary>
        /// The signature of the procedure a call names, which the call keeps.
        /// </summary>
        public ProcedureSignature GetProcedureSignature (ProcedureCall call)
        {
            if (call.CachedSignature != null)
                return call.CachedSignature;
            ServiceSignature service;
            if (!Signatures.TryGetValue (call.Service, out service))
                throw new RPCException ("Service " + call.Service + " not found");
            ProcedureSignature procedure;
            if (!service.Procedures.TryGetValue (call.Procedure, out procedure))
                throw new RPCException ("Procedure " + call.Procedure + " not found, in Service " + call.Service);
            call.CachedSignature = procedure;
            return procedure;
        }

        /// <summary>
        /// The arguments of a call, one per parameter: those given by position, and the default
        /// values of the others. Throws <see cref="ArgumentException"/> for an argument that is
        /// missing, out of place or cannot be decoded, and <see cref="ArgumentNullException"/> for
        /// null given to a parameter that is not nullable.
        /// </summary>
        public object[] GetArguments (ProcedureSignature procedure, IList<Argument> arguments)
        {
            var parameters = procedure.Parameters;
            var values = new object[parameters.Count];
            var given = new bool[parameters.Count];
            foreach (var argument in arguments) {
                if (argument.Position >= parameters.Count)
                    throw new ArgumentException ("Procedure " + procedure.FullyQualifiedName + " takes " + parameters.Count + " arguments, but an argument was given at position " + argument.Position);
                var parameter = parameters [(int)argument.Position];
                try {
                    argument.Decode (procedure);
                } catch (Exception e) when (!(e is ArgumentException) && !(e is global::KRPC.Service.KRPC.ObjectDestroyedException)) {
                    throw new ArgumentException ("Failed to decode the argument " + parameter.Name + " of " + procedure.FullyQualifiedName + ": " + e.Message, e);
                }
                if (argument.Value == null && !parameter.Spec.Nullable)
                    throw new ArgumentNullException (parameter.Name, "The argument " + parameter.Name + " of " + procedure.FullyQualifiedName + " cannot be null");
                values [argument.Position] = argument.Value;
                given [argument.Position] = true;
            }
            for (int i = 0; i < parameters.Count; i++) {
                if (given [i])
                    continue;
                var parameter = parameters [i];
                if (!parameter.HasDefaultValue)
                    throw new ArgumentException ("The argument " + parameter.Name + " of " + procedure.FullyQualifiedName + " is not given");
                var value = parameter.DefaultValue;
                if (value != null && parameter.Spec.Type.IsEnum && !parameter.Spec.Type.IsInstanceOfType (value))
                    value = Enum.ToObject (parameter.Spec.Type, value);
                values [i] = value;
            }
            return values;
        }

        /// <summary>
        /// Run a procedure with its arguments, if it is available in the current game scene.
        /// </summary>
        internal static object Invoke (ProcedureSignature procedure, object[] arguments)
        {
            var scene = procedure.GameScene;
            if (scene != 0 && (CallContext.GameScene & scene) == 0)
                throw new GameSceneException ("Procedure " + procedure.FullyQualifiedName + " is not available in game scene " + CallContext.GameScene);
            return procedure.Handler (arguments);
        }

        /// <summary>
        /// The error a call to a procedure of the given service raised. An exception of the
        /// system or of the server is the KRPC service's. The stack trace is sent only with
        /// <see cref="Configuration.VerboseErrors"/>.
        /// </summary>
        internal static Error MakeError (string service, Exception exception)
        {
            var type = exception.GetType ();
            var standard = type.Assembly == typeof (Services).Assembly || (type.Namespace != null && (type.Namespace == "System" || type.Namespace.StartsWith ("System.", StringComparison.Ordinal)));
            return new Error (exception.Message, Configuration.Instance.VerboseErrors ? exception.StackTrace ?? string.Empty : string.Empty) {
                Service = standard || service == null ? "KRPC" : service,
                Exception = type.Name,
                Held = IsHeld (exception)
            };
        }

        /// <summary>
        /// Whether an exception only holds a result back, so that a stream keeps its previous
        /// value: the procedure is not available in the current game scene.
        /// </summary>
        public static bool IsHeld (Exception exception)
        {
            return exception is GameSceneException;
        }

        /// <summary>
        /// Whether an error only holds a result back, see <see cref="IsHeld(Exception)"/>.
        /// </summary>
        public static bool IsHeld (Error error)
        {
            return error.Held;
        }
    }
}
