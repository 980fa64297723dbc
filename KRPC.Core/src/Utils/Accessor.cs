/*
 * Builds compiled delegates at runtime that read or write fields and properties (instance or
 * static, public or non-public), call methods and construct objects by name, and makes placeholder
 * delegates that throw when a member is absent. The public factories find members through
 * FindMember and FindMethod, which search the type and then its base types. Convert then wraps
 * parameters and results so that types that differ but can be converted still compile. A member
 * that is not found or cannot be converted gives null rather than an exception. ReadOnlySetter
 * instead emits IL directly, and Missing delegates are recorded in a weak table that IsMissing
 * checks.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

//Helper class that holds methods to easily reflect stuff.
namespace KRPC.Utils {
    public static class Accessor {

        /// <summary>
        /// Every lookup adds Instance or Static to these flags, because reflection matches nothing
        /// unless one of those bits is set.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public;

        //Creates delegates that get or set the value of public or private fields or properties of a class instance

        //Creates a getter delegate that when called with an instance of the class returns the value of the
        //fields or properties of type TValue with the given name
        public static Func<TInstance,TValue> Getter<TInstance,TValue>(string name) {
          return Getter<TInstance,TValue>(typeof(TInstance),name);
        }

        /// <summary>
        /// The type searched can differ from TInstance, since Member casts the parameter to it; for
        /// example Getter&lt;object,int&gt;(typeof(Foo), "x") compiles to instance =&gt;
        /// (int)((Foo)instance).x. The result is null if no field or property is found or its type
        /// cannot be converted to TValue.
        /// </summary>
        public static Func<TInstance, TValue> Getter<TInstance, TValue> (Type type, string name) {
            var instance = Expression.Parameter (typeof (TInstance), "instance");
            // Convert passes null through, so a missing member still reaches the null check below.
            var member = Convert (Member (instance, type, name), typeof(TValue));
            return member == null ? null : Expression.Lambda<Func<TInstance,TValue>> (member, instance).Compile();
        }

        public static Func<TValue> StaticGetter<TValue> (Type type, string name){
            // A null instance makes Member search static members and build a static member access.
            var member = Convert(Member(null, type, name), typeof(TValue));
            return member == null ? null : Expression.Lambda<Func<TValue>>(member).Compile();
        }

        public static Action<TValue> StaticSetter<TValue> (Type type, string name){
            var value = Expression.Parameter(typeof(TValue), "value");
            var member = Member(null, type, name);
            // CanWrite rejects readonly and const fields and properties without a setter, so those
            // give null instead of a delegate that would fail.
            if (member == null || !CanWrite(member.Member))
                return null;
            // Returns null when the incoming TValue cannot be converted to the member's own type.
            var memberValue = Convert(value, member.Type);
            if (memberValue == null)
                return null;
            var assign = Expression.Assign (member, memberValue);
            return Expression.Lambda<Action<TValue>> (assign, value).Compile ();
        }

        //Creates a setter delegate that when called with an instance of the class and a value sets
        //the fields or properties of that instance to that value
        public static Action<TInstance,TValue> Setter<TInstance,TValue>(string name) {
            return Setter<TInstance, TValue>(typeof(TInstance), name);
        }

        public static Action<TInstance,TValue> Setter<TInstance,TValue>(Type type, string name) {
            var instance = Expression.Parameter(typeof (TInstance), "instance");
            var value = Expression.Parameter (typeof(TValue), "value");
            // Same steps as StaticSetter, but the member is reached through the instance
            // parameter, which is cast to type first.
            var member = Member (instance, type, name);
            if (member == null || !CanWrite (member.Member))
                return null;
            var memberValue = Convert (value, member.Type);
            if (memberValue == null)
                return null;
            var assign = Expression.Assign (member, memberValue);
            return Expression.Lambda<Action<TInstance,TValue>> (assign, instance, value).Compile ();
        }

        //Creates a setter delegate that when called with an instance of the class and a value sets
        //the field with the given name to that value, even if the field is read-only
        public static Action<TInstance,TValue> ReadOnlySetter<TInstance,TValue>(Type type, string name) {
            // Walks from type up through its base types for an instance field of this name, and
            // requires the field's type to be exactly TValue. Fields declared on value types are
            // rejected. TInstance and the declaring type must be related in either direction; when
            // TInstance is the base, the cast below throws at call time for an object of another
            // type.
            if (type == null)
                return null;
            FieldInfo field = null;
            for (var t = type; t != null && field == null; t = t.BaseType)
                field = t.GetField (name, BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof (TValue) || field.DeclaringType.IsValueType)
                return null;
            if (!typeof(TInstance).IsAssignableFrom(field.DeclaringType) && !field.DeclaringType.IsAssignableFrom(typeof(TInstance)))
                return null;
            // The last argument skips visibility checks, so the emitted code can reach non-public
            // fields and store into a readonly field, which Expression.Assign would not allow.
            var method = new DynamicMethod ("set_" + name, null, new Type[] { typeof(TInstance), typeof(TValue) }, field.DeclaringType.Module, true);
            var gen = method.GetILGenerator ();
            gen.Emit (OpCodes.Ldarg_0);
            // stfld needs the instance typed as the declaring type, so a cast is added whenever
            // TInstance is a base type of it.
            if (field.DeclaringType != typeof(TInstance))
                gen.Emit (OpCodes.Castclass, field.DeclaringType);
            gen.Emit (OpCodes.Ldarg_1);
            gen.Emit (OpCodes.Stfld, field);
            gen.Emit (OpCodes.Ret);
            return (Action<TInstance,TValue>) method.CreateDelegate (typeof(Action<TInstance,TValue>));
        }

        //Create a field object with getter and setter delegates that wrap all other field, property
        //getter and setter methods above.
        public static Field<TInstance,TValue> Field<TInstance,TValue>(string name) {
            return Field<TInstance,TValue>(typeof(TInstance), name);
        }

        public static Field<TInstance,TValue> Field<TInstance,TValue>(Type type, string name) {
            var get = Getter<TInstance,TValue> (type, name);
            // Gives null only when there is no getter; a member that is read-only still gets a
            // Field, but its Set is null.
            return get == null ? null : new Field<TInstance,TValue> (get, Setter<TInstance,TValue> (type, name));
        }

        /// <summary>
        /// The first delegate parameter is first taken as the instance of an instance method whose
        /// parameters are the remaining ones. If none is found, a static method taking all delegate
        /// parameters is tried. For example, Func&lt;Foo,int,string&gt; named "M" looks for
        /// Foo.M(int), then static M(Foo,int).
        /// </summary>
        public static TDelegate Method<TDelegate> (Type type, string name) where TDelegate : class {
            if (type == null)
                return default(TDelegate);

            var m = typeof(TDelegate).GetMethod("Invoke");
            var parameters = m.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            // A parameter expression made from a ref or out type reports the element type with
            // IsByRef set, so the by-reference type is rebuilt for the signature lookup.
            var types = parameters.Select(p => p.IsByRef ? p.Type.MakeByRefType() : p.Type).ToArray();

            Expression instance = null;
            var arguments = parameters;

            // A delegate with no parameters has no instance to pass, so only a static method can
            // match.
            var method =
                (types.Length > 0) ?
                FindMethod(type, name, BindingFlags.Instance, types.Skip(1).ToArray()) :
                null;
            if (method != null) {
                instance = Convert(parameters[0], type);
                if (instance == null)
                    return default(TDelegate);
                arguments = parameters.Skip(1).ToArray();
            }
            else {
                method = FindMethod(type, name, BindingFlags.Static, types);
                if (method == null)
                    return default(TDelegate);
            }

            // By-reference parameters are passed as they are, because a converted value cannot be
            // passed by reference; any other argument that cannot be converted becomes null and
            // fails the check below.
            var args =
                method.GetParameters()
                      .Select((q, i) => q.ParameterType.IsByRef ? arguments[i] : Convert(arguments[i], q.ParameterType))
                      .ToArray();

            if (args.Any(x => x == null))
                return default(TDelegate);

            Expression body = Expression.Call(instance, method, args);
            // For a void delegate the call is used as it is; otherwise its result is converted to
            // the delegate's return type, for example boxed to object.
            if (m.ReturnType != typeof(void))
                body = Convert(body, m.ReturnType);
            return body == null ? default(TDelegate) : Expression.Lambda<TDelegate> (body, parameters).Compile ();
        }

        /// <summary>
        /// Tries a constructor whose parameter types match the delegate's exactly, then falls back
        /// to the only constructor with the same parameter count; if two or more exist, the result
        /// is null. Abstract types, by-reference constructor parameters and arguments that cannot
        /// be converted also give null.
        /// </summary>
        public static TDelegate Constructor<TDelegate>(Type type) where TDelegate : class {
            if (type.IsAbstract)
                return default(TDelegate);

            var m = typeof(TDelegate).GetMethod("Invoke");
            var parameters = m.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();

            var types = parameters.Select(p => p.Type).ToArray();
            var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
            if (constructor == null) {
                var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(c => c.GetParameters().Length == types.Length).Take(2).ToArray();
                if (constructors.Length != 1)
                    return default(TDelegate);
                constructor = constructors[0];
            }

            var args =
                constructor.GetParameters()
                    .Select((q, i) => q.ParameterType.IsByRef ? null : Convert(parameters[i], q.ParameterType))
                    .ToArray();
            if (args.Any(x => x == null))
                return default(TDelegate);

            // The new object is converted to the delegate's return type, so Func<object> can build
            // any class.
            var body = Convert(Expression.New(constructor, args), m.ReturnType);
            return body == null ? default(TDelegate) : Expression.Lambda<TDelegate> (body, parameters).Compile ();
        }

        //Gets the tpye of the field or property of the instance with the given name
        public static Type MemberType (Type type, string name) {
            // Instance members are looked up before static ones, and the result is null when
            // neither exists.
            var member = FindMember (type, name, BindingFlags.Instance) ?? FindMember (type, name, BindingFlags.Static);
            return (member as FieldInfo)?.FieldType ?? (member as PropertyInfo)?.PropertyType;
        }

        public static TDelegate Missing<TDelegate> (string message) where TDelegate : class {
            return (TDelegate)(object)Missing(typeof(TDelegate), message);
        }

        public static Delegate Missing (Type delegateType, string message) {
            // Each call to the returned delegate, whatever its arguments, throws
            // MissingMemberException carrying the message.
            return Missing(delegateType, message, Expression.New(typeof(MissingMemberException).GetConstructor(new Type[] { typeof(string) }), Expression.Constant(message)));
        }

        internal static Delegate Missing (Type delegateType, string message, NewExpression exception) {
            if (!typeof(Delegate).IsAssignableFrom(delegateType))
                throw new ArgumentException("Not a delegate type", "delegateType");
            var m = delegateType.GetMethod("Invoke");
            var parameters = m.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name));

            // The throw is typed with the delegate's return type, including void, so the body fits
            // the Invoke signature.
            var thrw = Expression.Throw(exception, m.ReturnType);

            var d = Expression.Lambda(delegateType, thrw, parameters).Compile ();
            // Recording the delegate lets IsMissing recognise it; the table holds keys weakly, so
            // an entry lasts only as long as its delegate.
            missing.Add (d, message);
            return d;
        }

        public static bool IsMissing (Delegate value) {
            string message;
            // A null delegate also counts as missing; any delegate not made by Missing does not.
            return value == null ? true : missing.TryGetValue (value, out message);
        }

        static readonly ConditionalWeakTable<Delegate,string> missing = new ConditionalWeakTable<Delegate,string> ();

        /// <summary>
        /// Looks for an exact match on parameter types first. Otherwise it accepts the only method
        /// with this name and parameter count, provided by-reference parameters match exactly;
        /// other mismatches are left for Convert to handle. Two or more candidates give null.
        /// </summary>
        static MethodInfo FindMethod(Type type, string name, BindingFlags kind, Type[] types) {
            var m = type.GetMethod(name, Flags | kind, null, types, null);
            if (m != null)
                return m;

            // Look for a method with a by-reference parameter where we passed an instance parameter instead
            var ms = type.GetMethods(Flags | kind).Where (x => x.Name == name && x.GetParameters().Length == types.Length).Take(2).ToArray ();
            if (ms.Length != 1)
                return null;
            var parameters = ms[0].GetParameters ();
            for (int i = 0; i < types.Length; i++) {
                var a = parameters[i].ParameterType;
                if ((a.IsByRef || types[i].IsByRef) && a != types[i])
                    return null;
            }
            return ms[0];
        }

        static MemberExpression Member(ParameterExpression instance, Type type, string name) {
            // A null instance means a static member; otherwise an instance member.
            var member = FindMember(type, name, instance == null ? BindingFlags.Static : BindingFlags.Instance);
            if (member == null)
                return null;
            var unboxed = Convert(instance, type);
            if (instance != null && unboxed == null)
                return null;
            return Expression.MakeMemberAccess(unboxed, member);
        }

        /// <summary>
        /// DeclaredOnly is used at each level so that private members of base classes are found as
        /// well. The most derived level wins, a field beats a property at the same level, and
        /// indexed properties are skipped.
        /// </summary>
        static MemberInfo FindMember(Type type, string name, BindingFlags kind) {
            BindingFlags flags = Flags | kind | BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType) {
                var field = type.GetField(name, flags);
                if (field != null)
                    return field;
                var property = type.GetProperty(name, flags);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property;
            }
            return null;
        }

        static bool CanWrite(MemberInfo member) {
            var fld = member as FieldInfo;
            if (fld != null)
                return !fld.IsInitOnly && !fld.IsLiteral;
            // A property counts as writable if it has a setter of any visibility.
            return ((PropertyInfo)member).CanWrite;
        }

        /// <summary>
        /// Null passes through and a matching type is returned unchanged. Expression.Convert throws
        /// InvalidOperationException when no conversion exists; that becomes null, which every
        /// caller treats as failure.
        /// </summary>
        static Expression Convert(Expression expression, Type type) {
            if (expression == null || expression.Type == type)
                return expression;
            try{
                return Expression.Convert (expression, type);
            }
            catch(InvalidOperationException){
                return null;
            }
        }
    }  
}
