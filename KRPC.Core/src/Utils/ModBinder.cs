using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace KRPC.Utils
{
    /// <summary>
    /// A run-time binding from kRPC to a single installed mod, with the names of the
    /// mod's types and members as they are in a particular version.
    /// </summary>
    /// <remarks>
    /// Types and members that the installed version lacks are recorded as missing and
    /// bound to stubs. <see cref="Require"/> makes them errors instead, for the
    /// members without which the API is unusable.
    /// </remarks>
    public sealed class ModBinder
    {
        /// <param name="name">Name of the mod, reported for missing types and members.</param>
        /// <param name="assembly">The assembly with the names to bind as they are installed.</param>
        /// <param name="others">Other loaded mod assemblies to look up types in.</param>
        /// <param name="missing">Where the members the installed version lacks are contributed to.</param>
        /// <param name="required">
        /// Whether a type the assemblies lack is an error rather than
        /// optional functionality (see <see cref="Require"/>).
        /// </param>
        internal ModBinder (string name, Assembly assembly, Assembly[] others, ICollection<string> missing, bool required = false)
        {
            Name = name;
            Assembly = assembly;
            this.others = others;
            this.missing = missing;
            this.required = required;
        }

        /// <summary>
        /// Name of the mod, reported for missing types and members.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The assembly with the names to bind as they are installed.
        /// </summary>
        public Assembly Assembly { get; private set; }

        /// <summary>
        /// Other loaded mod assemblies to look up types in.
        /// </summary>
        readonly Assembly[] others;

        /// <summary>
        /// Types and members that the installed version lacks, which the
        /// <see cref="ModAPI"/> collects.
        /// </summary>
        readonly ICollection<string> missing;

        /// <summary>
        /// Whether a type the assemblies lack is an error: a
        /// <see cref="ModTypeMissingException"/> is then thrown.
        /// </summary>
        readonly bool required;

        /// <summary>
        /// The same binder, with missing types being errors rather than missing
        /// optional functionality.
        /// </summary>
        public ModBinder Require {
            // The new binder shares the missing list with this one.
            get { return new ModBinder (Name, Assembly, others, missing, true); }
        }

        /// <summary>
        /// A binder for a type of the mod, looked up by its full name in the mod's
        /// assembly and then in the other assemblies.
        /// </summary>
        public MemberBinder Type (string fullName)
        {
            // The main assembly is searched first, then the others in order, and the first that
            // has the type wins.
            Type type = Assembly.GetType (fullName) ?? others.Select (a => a.GetType (fullName)).FirstOrDefault (t => t != null);
            // The short name follows the last '.' or '+', so "A.B+C" gives "C". With neither,
            // LastIndexOfAny returns -1 and the whole name is kept.
            var typeName = fullName.Substring (fullName.LastIndexOfAny (new[] { '.', '+' }) + 1);
            if (type != null)
                return new MemberBinder (Name, type, type.Name, missing, false);
            if (required)
                throw new ModTypeMissingException (Name, typeName);
            // The missing type is recorded once here. The stub binder returned below doesn't
            // record its members again.
            missing.Add (typeName);
            Logger.WriteLine (Name + ": type " + typeName + " is not available in the installed version",
                              Logger.Severity.Warning);
            // A binder without a type, whose members are all stubs.
            return new MemberBinder (Name, null, typeName, missing, false);
        }

        /// <summary>
        /// Binds all static properties typed with delegates in an API class to the
        /// methods of the type in the mod with the same names.
        /// </summary>
        public void Statics (Type api, string typeName)
        {
            if (api == null)
                throw new ArgumentNullException ("api");
            MemberBinder type = Type (typeName);
            const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            foreach (var property in api.GetProperties (FLAGS)) {
                // Only delegate-typed properties are set, and the others are left as they are.
                // Missing methods become stubs; a missing type throws only when this binder is
                // required.
                if (typeof (Delegate).IsAssignableFrom (property.PropertyType))
                    property.SetValue (null, type.Method (property.PropertyType, property.Name), null);
            }
        }
    }
}
