using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using KRPC.Service;

namespace KRPC.Utils
{
    /// <summary>
    /// A run-time binding from the kRPC service code to one type of a mod's API, with
    /// the names of the mod's types and members as they are in a particular version.
    /// </summary>
    /// <remarks>
    /// Members that the installed version lacks are bound to stubs that throw a
    /// <see cref="ModMemberMissingException"/> when called, unless the binder is
    /// required, in which case binding them throws.
    /// </remarks>
    public sealed class MemberBinder
    {
        /// <summary>
        /// Name of the mod, reported for missing members.
        /// </summary>
        readonly string mod;

        /// <summary>
        /// The type as installed, or null when the version in use doesn't have it.
        /// </summary>
        readonly Type type;

        /// <summary>
        /// The name of the type, kept for when the type is missing.
        /// </summary>
        readonly string typeName;

        /// <summary>
        /// The members that are missing, as <c>Type.Member</c> names. Shared with the
        /// binders created by <see cref="For"/> and <see cref="Require"/>. Null when
        /// missing members aren't collected.
        /// </summary>
        readonly ICollection<string> missing;

        /// <summary>
        /// Whether members the installed version lacks are errors rather than missing
        /// optional functionality.
        /// </summary>
        readonly bool required;

        /// <param name="mod">Name of the mod, reported for missing members.</param>
        /// <param name="type">The type as it is installed.</param>
        public MemberBinder (string mod, Type type)
        {
            this.mod = mod;
            this.type = type;
            // With no type, Member reports the bare member name.
            typeName = type == null ? null : type.Name;
        }

        /// <param name="mod">Name of the mod, reported for missing members.</param>
        /// <param name="typeName">The name of the type, used when the installed version doesn't have it.</param>
        public MemberBinder (string mod, string typeName)
        {
            this.mod = mod;
            // With no type and no missing list, every member binds to a stub without anything
            // being logged or recorded.
            this.typeName = typeName;
        }

        /// <param name="required">Whether members the installed version lacks are errors rather than missing optional functionality.</param>
        internal MemberBinder (string mod, Type type, string typeName, ICollection<string> missing, bool required)
        {
            this.mod = mod;
            this.type = type;
            this.typeName = typeName;
            this.missing = missing;
            this.required = required;
        }

        /// <summary>
        /// The type as installed, or null when the version in use doesn't have it.
        /// </summary>
        public Type Type {
            get { return type; }
        }

        /// <summary>
        /// A binder for another type of the same mod, sharing this binder's missing
        /// members list and whether missing members are errors.
        /// </summary>
        /// <param name="other">The type as it is installed.</param>
        public MemberBinder For (Type other)
        {
            // Passing on missing and required puts the members of every type of the mod into one
            // list.
            return new MemberBinder (mod, other, other == null ? null : other.Name, missing, required);
        }

        /// <summary>
        /// The same binder, with missing members being errors rather than
        /// missing optional functionality: binding them throws a
        /// <see cref="ModMemberMissingException"/>.
        /// </summary>
        public MemberBinder Require {
            get { return new MemberBinder (mod, type, typeName, missing, true); }
        }

        /// <summary>
        /// A delegate reading an instance member, taking the instance first.
        /// </summary>
        public Func<TInstance, TValue> Getter<TInstance, TValue> (string name)
        {
            return Bind (Accessor.Getter<TInstance, TValue> (type, name), name);
        }

        /// <summary>
        /// A delegate reading a static member.
        /// </summary>
        public Func<TValue> StaticGetter<TValue> (string name)
        {
            return Bind (Accessor.StaticGetter<TValue> (type, name), name);
        }

        /// <summary>
        /// A delegate writing an instance member, taking the instance first.
        /// </summary>
        public Action<TInstance, TValue> Setter<TInstance, TValue> (string name)
        {
            return Bind (Accessor.Setter<TInstance, TValue> (type, name), name);
        }

        /// <summary>
        /// A delegate writing a static member.
        /// </summary>
        public Action<TValue> StaticSetter<TValue> (string name)
        {
            return Bind (Accessor.StaticSetter<TValue> (type, name), name);
        }

        /// <summary>
        /// A getter and setter for an instance member. When the member can't be
        /// read, both are stubs.
        /// </summary>
        public Field<TInstance, TValue> Field<TInstance, TValue> (string name)
        {
            Func<TInstance, TValue> getter = Accessor.Getter<TInstance, TValue> (type, name);
            if (getter == null) {
                // The getter goes through Bind, which records the member or throws, once. The
                // setter is a bare stub, so the same member is not recorded twice.
                Func<TInstance, TValue> getterStub = Bind<Func<TInstance, TValue>> (null, name);
                Action<TInstance, TValue> setterStub = Stub<Action<TInstance, TValue>> (name);
                return new Field<TInstance, TValue> (getterStub, setterStub);
            }
            // A member that can be read but not written is recorded under the same Type.Member
            // name, or throws when required.
            Action<TInstance, TValue> setter = Bind (Accessor.Setter<TInstance, TValue> (type, name), name);
            return new Field<TInstance, TValue> (getter, setter);
        }

        /// <summary>
        /// A getter and setter for an instance member, with the setter bound through
        /// <see cref="Accessor.ReadOnlySetter{TInstance,TValue}"/>. When the member
        /// can't be read, both are stubs.
        /// </summary>
        public Field<TInstance, TValue> ReadOnlyField<TInstance, TValue> (string name)
        {
            Func<TInstance, TValue> getter = Accessor.Getter<TInstance, TValue> (type, name);
            if (getter == null) {
                Func<TInstance, TValue> getterStub = Bind<Func<TInstance, TValue>> (null, name);
                Action<TInstance, TValue> setterStub = Stub<Action<TInstance, TValue>> (name);
                return new Field<TInstance, TValue> (getterStub, setterStub);
            }
            Action<TInstance, TValue> setter = Bind (Accessor.ReadOnlySetter<TInstance, TValue> (type, name), name);
            return new Field<TInstance, TValue> (getter, setter);
        }

        /// <summary>
        /// A delegate for a method of the type.
        /// </summary>
        public TDelegate Method<TDelegate> (string name) where TDelegate : class
        {
            return Bind (Accessor.Method<TDelegate> (type, name), name);
        }

        /// <summary>
        /// A delegate of the given type, bound like <see cref="Method{TDelegate}"/>.
        /// </summary>
        internal Delegate Method (Type delegateType, string name)
        {
            // IsGenericMethodDefinition leaves out this non-generic overload. Single throws if
            // another generic overload named Method is added.
            MethodInfo method = typeof (MemberBinder).GetMethods ().Single (m =>
                m.Name == "Method" && m.IsGenericMethodDefinition);
            try {
                return (Delegate)method.MakeGenericMethod (delegateType).Invoke (this, new object[] { name });
            } catch (TargetInvocationException e) {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// A delegate for a constructor. On a missing type, or when none is found,
        /// the delegate throws the missing member error.
        /// </summary>
        public TDelegate Constructor<TDelegate> () where TDelegate : class
        {
            TDelegate value = type == null ? null : Accessor.Constructor<TDelegate> (type);
            return Bind (value, "constructor");
        }

        T Bind<T> (T value, string name) where T : class
        {
            if (value != null)
                return value;
            // This is checked before the type, so a required binder throws even when the whole
            // type is missing.
            if (required)
                throw new ModMemberMissingException (mod, Member (name), Message (name));
            // Only members of a type that exists are recorded and logged. A missing type was
            // already recorded once by ModBinder.Type, so the stubs for its members add nothing
            // more to the list.
            if (type != null) {
                if (missing != null)
                    missing.Add (Member (name));
                Logger.WriteLine (Message (name), Logger.Severity.Warning);
            }
            return Stub<T> (name);
        }

        /// <remarks>
        /// The stub throws the missing member error from generated code.
        /// </remarks>
        T Stub<T> (string name) where T : class
        {
            // This needs the (mod, member, message) constructor of ModMemberMissingException.
            // Changing that signature leaves error null.
            ConstructorInfo error = typeof (ModMemberMissingException)
                .GetConstructor (new [] { typeof (string), typeof (string), typeof (string) });
            // The member and message are computed now and embedded as constants, so the stub
            // throws the same text every time it is called.
            var exception = System.Linq.Expressions.Expression.New (error,
                System.Linq.Expressions.Expression.Constant (mod),
                System.Linq.Expressions.Expression.Constant (Member (name)),
                System.Linq.Expressions.Expression.Constant (Message (name)));
            return (T)(object)Accessor.Missing (typeof (T), Message (name), exception);
        }

        string Member (string name)
        {
            // For example, "Alarm" and "Remove" give "Alarm.Remove", the constructor gives "Alarm
            // constructor", and with no type name only "Remove" is left.
            return typeName == null ?
                name :
                typeName + (name == "constructor" ? " " : ".") + name;
        }

        string Message (string name)
        {
            // For example, "Mod: Alarm.Remove is not available in the installed version".
            return mod + ": " + Member (name) + " is not available in the installed version";
        }
    }

    /// <summary>
    /// A run-time binding from kRPC to the public API of a mod, with the names of the
    /// mod's types and members as they are in a particular version.
    /// </summary>
    /// <remarks>
    /// Since the mod assembly of an installed version can differ from the one
    /// compiled against, members it no longer has throw a
    /// <see cref="ModMemberMissingException"/> when the API is called, so
    /// everything else still works.
    /// </remarks>
    public abstract class ModAPI
    {
        /// <summary>
        /// Binds the integration to the mod's installed assembly.
        /// </summary>
        protected abstract void Bind (ModBinder mod);

        /// <summary>
        /// The names of the mod's declarations that are missing from the assembly
        /// loaded, as <c>Type.Member</c> names, or just <c>Type</c> for missing types.
        /// Cleared each time the mod's assembly is loaded.
        /// </summary>
        readonly List<string> missingMembers = new List<string> ();

        /// <param name="name">Human readable name of the mod.</param>
        /// <param name="assemblyName">Name of the mod's assembly, without file name extension.</param>
        protected ModAPI (string name, string assemblyName)
        {
            Name = name;
            AssemblyName = assemblyName;
            // This reason stays until Load runs.
            Reason = "not loaded";
        }

        /// <summary>
        /// Human readable name of the mod, for log and error messages.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Name of the mod's assembly to bind to, without file name extension.
        /// </summary>
        public string AssemblyName { get; private set; }

        /// <summary>
        /// Whether the mod's assembly is loaded.
        /// </summary>
        public bool IsInstalled { get; private set; }

        /// <summary>
        /// Whether the integration was bound to the mod's assembly. False when the
        /// mod is not installed, or when its API doesn't match the integration.
        /// </summary>
        public bool IsAvailable { get; private set; }

        /// <summary>
        /// Why <see cref="IsAvailable"/> is false.
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// The members of the mod that are missing in the assembly loaded.
        /// </summary>
        public IList<string> MissingMembers {
            // This is a read-only view of the live list, so it reflects later loads.
            get { return missingMembers.AsReadOnly (); }
        }

        /// <summary>
        /// Throws an <see cref="InvalidOperationException"/> unless the mod is
        /// available and ready.
        /// </summary>
        public void CheckAvailable ()
        {
            // Readiness is only asked of an available mod.
            if (!IsAvailable)
                throw new InvalidOperationException (Name + " is not available: " + Reason);
            var notReady = NotReady ();
            if (notReady != null)
                throw new InvalidOperationException (Name + " is not ready: " + notReady);
        }

        /// <summary>
        /// Why the mod is not ready, or null when it is ready or not available,
        /// for <see cref="ModRequirement"/>.
        /// </summary>
        internal string NotReadyReason ()
        {
            // NotReady is only called on a bound integration.
            return IsAvailable ? NotReady () : null;
        }

        /// <summary>
        /// Why the available mod is not ready, or null when it is.
        /// </summary>
        protected virtual string NotReady ()
        {
            return null;
        }

        /// <summary>
        /// Tells whether the mod is installed, and throws when it is installed but
        /// not available or not ready.
        /// </summary>
        public bool CheckInstalled ()
        {
            // A mod that isn't installed returns false without throwing.
            if (IsInstalled)
                CheckAvailable ();
            return IsInstalled;
        }

        /// <summary>
        /// The singleton instance of an integration type, used like
        /// <c>ModAPI.Get&lt;KerbalAlarmClockAPI&gt;().IsInstalled</c>.
        /// </summary>
        public static T Get<T> () where T : ModAPI
        {
            T value = Instance<T>.Value;
            // Value stays null for good when the first creation failed. Get is retried here, so it
            // throws the creation error instead of returning null.
            if (value == null) {
                value = (T)Get (typeof (T));
            }
            return value;
        }

        internal static ModAPI Get (Type type)
        {
            // The lock keeps one instance per type across threads, and Get<T> and LoadAll share
            // it.
            lock (instances) {
                ModAPI value;
                if (!instances.TryGetValue (type, out value)) {
                    try {
                        // True allows non-public constructors.
                        value = (ModAPI)Activator.CreateInstance (type, true);
                    } catch (Exception e) {
                        // This reports the constructor's own exception rather than the reflection
                        // wrapper.
                        Exception original = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                        throw new InvalidOperationException ("The mod integration " + type + " cannot be created: " + original.Message, original);
                    }
                    // Failed creations are not cached, so they are retried on each call.
                    instances[type] = value;
                }
                return value;
            }
        }

        static readonly Dictionary<Type, ModAPI> instances = new Dictionary<Type, ModAPI> ();

        static class Instance<T> where T : ModAPI
        {
            /// <summary>
            /// This runs once per T, when Value is first read.
            /// </summary>
            static T Create ()
            {
                try {
                    return (T)Get (typeof (T));
                } catch (InvalidOperationException) {
                    return null;
                }
            }

            /// <summary>
            /// Singleton instance of the integration, or null when it can't be created.
            /// </summary>
            public static readonly T Value = Create ();
        }

        /// <summary>
        /// Creates all mod integrations and binds them to the loaded assemblies.
        /// </summary>
        public static void LoadAll (IModAssemblies assemblies)
        {
            LoadAll (assemblies, Reflection.GetSubclasses<ModAPI> ());
        }

        /// <summary>
        /// Creates the given mod integrations and binds them to the loaded assemblies.
        /// </summary>
        internal static IList<ModAPI> LoadAll (IModAssemblies assemblies, IEnumerable<Type> types)
        {
            // One snapshot is taken, so all integrations bind against the same list.
            var loaded = assemblies.Loaded.ToList ();
            var integrations = new List<ModAPI> ();
            foreach (var type in types) {
                ModAPI integration;
                try {
                    integration = Get (type);
                } catch (InvalidOperationException e) {
                    // InnerException is the exception thrown while creating the integration.
                    Logger.WriteLine ("Failed to create the mod integration " + type + ": " + e.InnerException, Logger.Severity.Error);
                    continue;
                }
                // Get returns the same instance on later calls, which is why Load resets its state
                // before binding again.
                integration.Load (loaded);
                integrations.Add (integration);
            }
            // This lists installed mods that failed to bind or have missing members. Mods that are
            // not installed are left out.
            ServiceProblems.Mods = new ReadOnlyCollection<ModAPI> (
                integrations.Where (x => x.IsInstalled && (!x.IsAvailable || x.missingMembers.Count > 0)).ToList ());
            return integrations;
        }

        void Load (IList<LoadedAssembly> loaded)
        {
            // Resetting first makes a reload start clean, and an early return leaves the mod
            // marked unavailable.
            IsInstalled = false;
            IsAvailable = false;
            missingMembers.Clear ();
            // Assemblies are matched on their simple name, not their file name, and the first
            // match wins.
            var main = loaded.FirstOrDefault (a => a.Assembly.GetName ().Name == AssemblyName);
            if (main == null) {
                Reason = "not installed";
                Logger.WriteLine (Name + " is not installed", Logger.Severity.Info);
                return;
            }
            IsInstalled = true;
            var directory = Path.GetDirectoryName (main.Path);
            // Assemblies loaded from the same directory as the main one are also searched for
            // types.
            var others = loaded.Where (a => a != main && Path.GetDirectoryName (a.Path) == directory).Select (a => a.Assembly).ToArray ();
            var version = main.Assembly.GetName ().Version;
            try {
                // The binders append missing types and members to missingMembers while binding.
                Bind (new ModBinder (Name, main.Assembly, others, missingMembers));
            } catch (ModTypeMissingException e) {
                Fail ("type " + e.Type + " is not available in the installed version");
                return;
            } catch (ModMemberMissingException e) {
                Fail (e.Member + " is not available in the installed version");
                return;
            } catch (Exception e) {
                Fail (e.GetType ().Name + ": " + e.Message, e.ToString ());
                return;
            }
            // This is reached only when Bind didn't throw. Missing optional members still leave
            // the mod available.
            IsAvailable = true;
            Reason = null;
            Logger.WriteLine (Name + " version " + version + " is installed", Logger.Severity.Info);
        }

        void Fail (string reason, string detail = null)
        {
            Reason = reason;
            Logger.WriteLine (Name + " failed to load: " + (detail ?? reason), Logger.Severity.Error);
        }
    }
}
