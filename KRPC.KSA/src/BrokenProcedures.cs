using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using KRPC.Service.Attributes;

namespace KRPC.KSA
{
    /// <summary>
    /// Finds the RPCs of the mod's services whose code uses members that the running game lacks.
    /// </summary>
    static class BrokenProcedures
    {
        /// <summary>
        /// Every IL opcode, by its value.
        /// </summary>
        static readonly Dictionary<short, OpCode> opCodes = typeof (OpCodes)
            .GetFields (BindingFlags.Public | BindingFlags.Static)
            .Select (x => (OpCode)x.GetValue (null))
            .ToDictionary (x => x.Value);

        /// <summary>
        /// The types of the assembly that load; a type of a game member that is gone does not.
        /// </summary>
        static IEnumerable<Type> Types (Assembly assembly)
        {
            try {
                return assembly.GetTypes ();
            } catch (ReflectionTypeLoadException e) {
                return e.Types.Where (x => x != null);
            }
        }

        /// <summary>
        /// Whether the assembly is one of the mod's: KRPC.KSA or KRPC.KSA.*.
        /// </summary>
        static bool Mod (Assembly assembly)
        {
            var name = assembly.GetName ().Name;
            return name == "KRPC.KSA" || name.StartsWith ("KRPC.KSA.", StringComparison.Ordinal);
        }

        /// <summary>
        /// The broken RPCs, named Service.Class.Member or Service.Member after their C# members,
        /// each with the reason: the first member its code uses that cannot be resolved.
        /// </summary>
        public static IList<KeyValuePair<string, string>> Find ()
        {
            var broken = new SortedDictionary<string, string> (StringComparer.Ordinal);
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies ().Where (Mod).SelectMany (Types)) {
                var service = type.GetCustomAttribute<KRPCServiceAttribute> ();
                var cls = type.GetCustomAttribute<KRPCClassAttribute> ();
                string prefix;
                if (service != null)
                    prefix = service.Name ?? type.Name;
                else if (cls != null)
                    prefix = cls.Service + "." + type.Name;
                else
                    continue;
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                var members = type.GetMethods (flags)
                    .Where (x => x.IsDefined (typeof (KRPCProcedureAttribute)) || x.IsDefined (typeof (KRPCMethodAttribute)))
                    .Select (x => Tuple.Create (x.Name, new MethodBase[] { x }))
                    .Concat (type.GetProperties (flags)
                        .Where (x => x.IsDefined (typeof (KRPCPropertyAttribute)))
                        .Select (x => Tuple.Create (x.Name, new MethodBase[] { x.GetMethod, x.SetMethod })));
                foreach (var member in members) {
                    var visited = new HashSet<MethodBase> ();
                    var reason = member.Item2.Where (x => x != null).Select (x => MissingMember (x, visited)).FirstOrDefault (x => x != null);
                    if (reason != null)
                        broken [prefix + "." + member.Item1] = reason;
                }
            }
            return broken.ToList ();
        }

        /// <summary>
        /// The message of the first member or type used in the method's body, or in the bodies of
        /// the mod's methods that it calls, that cannot be resolved, or null if all resolve. Each
        /// method in visited is scanned once.
        /// </summary>
        static string MissingMember (MethodBase method, HashSet<MethodBase> visited)
        {
            var il = visited.Add (method) ? method.GetMethodBody ()?.GetILAsByteArray () : null;
            if (il == null)
                return null;
            var typeArguments = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments () : null;
            var methodArguments = method.IsGenericMethod ? method.GetGenericArguments () : null;
            for (var i = 0; i < il.Length;) {
                short value = il [i++];
                if (value == 0xFE)
                    value = (short)(0xFE00 | il [i++]);
                var op = opCodes [value];
                switch (op.OperandType) {
                case OperandType.InlineMethod:
                case OperandType.InlineField:
                case OperandType.InlineType:
                case OperandType.InlineTok:
                    MemberInfo used;
                    try {
                        used = method.Module.ResolveMember (BitConverter.ToInt32 (il, i), typeArguments, methodArguments);
                    } catch (Exception e) when (e is MissingMemberException || e is TypeLoadException || e is System.IO.FileNotFoundException) {
                        return e.Message;
                    }
                    var reason = used is MethodBase callee && Mod (callee.Module.Assembly) ? MissingMember (callee, visited) : null;
                    if (reason != null)
                        return reason;
                    i += 4;
                    break;
                case OperandType.InlineNone:
                    break;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    i += 1;
                    break;
                case OperandType.InlineVar:
                    i += 2;
                    break;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    i += 8;
                    break;
                case OperandType.InlineSwitch:
                    i += 4 + 4 * BitConverter.ToInt32 (il, i);
                    break;
                default:
                    i += 4;
                    break;
                }
            }
            return null;
        }
    }
}
