/*
 * Builds service signatures by reflection in fixed phases: every type is registered first, so any
 * type can refer to any other, then struct fields are read, then static service members, then
 * class members. Each scan resets the shared static state. Type specs are checked against that
 * state, so a struct whose fields fail is dropped before procedures are built, and the procedures
 * that use it then fail too. Members become procedures through AddProcedure, with handlers that
 * call the member by reflection, and failures are collected as messages instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.Service.Scanner
{
    /// <summary>
    /// Builds the signatures of the services from the attributes of the types in a set of
    /// assemblies. A member that cannot be offered is left out, with an error naming it.
    /// </summary>
    public static class Scanner
    {
        /// <summary>
        /// The assembly whose types are being scanned; null outside a scan.
        /// </summary>
        public static Assembly CurrentAssembly { get; private set; }

        /// <summary>
        /// The class, enumeration or struct types, with their service and name.
        /// </summary>
        sealed class Known
        {
            /// <summary>
            /// Kind is Class, Enum or Struct; Service and Name give a type spec built from this
            /// type its service and its simple type name.
            /// </summary>
            public TypeKind Kind;
            public string Service;
            public string Name;
        }

        /// <summary>
        /// The registered class, enumeration and struct types. Create accepts a type only if it is
        /// built in, a supported generic or a key here, so removing a key turns every later use of
        /// that type into an error.
        /// </summary>
        static readonly Dictionary<Type, Known> known = new Dictionary<Type, Known> ();
        static Dictionary<string, ServiceSignature> services;
        /// <summary>
        /// The game scene of each service defined by a static class; a name found here means that
        /// service is already defined.
        /// </summary>
        static Dictionary<string, GameScene> serviceScenes;
        /// <summary>
        /// The caller's error list for the current scan; errors from every phase are added to it.
        /// </summary>
        static IList<string> errors;

        /// <summary>
        /// The signatures of the services in the given assemblies, by name. Problems are added to
        /// <paramref name="errorList"/> as "In service S, P: message" and
        /// <paramref name="warningList"/>.
        /// </summary>
        internal static Dictionary<string, ServiceSignature> Scan (IEnumerable<Assembly> assemblies, IList<string> errorList, IList<string> warningList)
        {
            errors = errorList;
            services = new Dictionary<string, ServiceSignature> ();
            serviceScenes = new Dictionary<string, GameScene> ();
            // Types from an earlier scan must not carry over, since Create and the later phases
            // read this shared dictionary.
            known.Clear ();
            try {
                var types = new List<Type> ();
                foreach (var assembly in assemblies) {
                    CurrentAssembly = assembly;
                    try {
                        types.AddRange (assembly.GetTypes ());
                    } catch (ReflectionTypeLoadException e) {
                        // A partly loaded assembly still offers the types that did load; the
                        // warning quotes only the first loader message.
                        types.AddRange (e.Types.Where (x => x != null));
                        warningList.Add ("Some types of " + assembly.GetName ().Name + " failed to load: " + e.LoaderExceptions.First ().Message);
                    }
                }
                var serviceTypes = new List<Type> ();
                foreach (var type in types)
                    Register (type, serviceTypes);
                // Structs go before services and classes, so a struct whose fields fail leaves
                // known before any procedure's types are built; ToList copies the entries because
                // ScanStruct may remove from known.
                foreach (var entry in known.Where (x => x.Value.Kind == TypeKind.Struct).ToList ())
                    ScanStruct (entry.Key, entry.Value);
                foreach (var type in serviceTypes)
                    ScanService (type);
                // Classes come last; a class procedure whose name is already taken in its service
                // is reported as the duplicate, and the earlier one is kept.
                foreach (var entry in known.Where (x => x.Value.Kind == TypeKind.Class).ToList ())
                    ScanClass (entry.Key, entry.Value);
                return services;
            } finally {
                CurrentAssembly = null;
            }
        }

        /// <summary>
        /// The services whose names are given only by classes, enumerations and structs are made
        /// here too.
        /// </summary>
        static ServiceSignature Service (string name)
        {
            // GetOrAdd creates the service on first use, so a class naming a service with no
            // static class still creates that service, and that service has no game scene.
            return DictionaryExtensions.GetOrAdd (services, name, x => new ServiceSignature (x));
        }

        static void Register (Type type, List<Type> serviceTypes)
        {
            CurrentAssembly = type.Assembly;
            // The first of the service, class, enumeration and struct attributes found decides the
            // type's role, and the others are not checked.
            var serviceAttribute = (KRPCServiceAttribute)Attribute.GetCustomAttribute (type, typeof (KRPCServiceAttribute), false);
            if (serviceAttribute != null) {
                var name = serviceAttribute.Name ?? type.Name;
                // In reflection a static class is abstract and sealed; the name defaults to the
                // type name, and a second type with the same service name is rejected through
                // serviceScenes.
                if (!(type.IsAbstract && type.IsSealed))
                    errors.Add ("In service " + name + ": the service class " + type + " is not static");
                else if (serviceScenes.ContainsKey (name))
                    errors.Add ("In service " + name + ": the service is defined twice, by " + type);
                else {
                    Service (name);
                    serviceScenes [name] = serviceAttribute.GameScene;
                    serviceTypes.Add (type);
                }
                return;
            }
            var classAttribute = (KRPCClassAttribute)Attribute.GetCustomAttribute (type, typeof (KRPCClassAttribute), false);
            if (classAttribute != null) {
                // The last argument says whether the type fits the kind: a class must not be a
                // value type, an enumeration must be an enum, and a struct must be a value type
                // that is not an enum.
                Add (type, TypeKind.Class, classAttribute.Service, !type.IsValueType);
                return;
            }
            var enumAttribute = (KRPCEnumAttribute)Attribute.GetCustomAttribute (type, typeof (KRPCEnumAttribute), false);
            if (enumAttribute != null) {
                Add (type, TypeKind.Enum, enumAttribute.Service, type.IsEnum);
                return;
            }
            var structAttribute = (KRPCStructAttribute)Attribute.GetCustomAttribute (type, typeof (KRPCStructAttribute), false);
            if (structAttribute != null)
                Add (type, TypeKind.Struct, structAttribute.Service, type.IsValueType && !type.IsEnum);
        }

        static void Add (Type type, TypeKind kind, string serviceName, bool valid)
        {
            if (string.IsNullOrEmpty (serviceName)) {
                errors.Add (type + " does not name its service");
                return;
            }
            var service = Service (serviceName);
            var name = type.Name;
            // Names are simple type names and must be unique across the classes, enumerations and
            // structs of one service, so two types with one name in different namespaces clash.
            if (!valid)
                errors.Add ("In service " + serviceName + ": " + type + " cannot be a " + kind.ToString ().ToLowerInvariant ());
            else if (service.Classes.ContainsKey (name) || service.Enumerations.ContainsKey (name) || service.Structs.ContainsKey (name))
                errors.Add ("In service " + serviceName + ": the name " + name + " is used twice, by " + type);
            else {
                // For a struct the signature added here has no fields yet; ScanStruct replaces it
                // once the fields are read.
                known [type] = new Known { Kind = kind, Service = serviceName, Name = name };
                if (kind == TypeKind.Class)
                    service.Classes [name] = new ClassSignature (name);
                else if (kind == TypeKind.Enum)
                    service.Enumerations [name] = new EnumerationSignature (name, type);
                else
                    service.Structs [name] = new StructSignature (name, type);
            }
        }

        static void ScanStruct (Type type, Known info)
        {
            CurrentAssembly = type.Assembly;
            var signature = new StructSignature (info.Name, type);
            try {
                // Ordering by MetadataToken follows declaration order in metadata, so the fields
                // keep a stable order rather than the unspecified order GetProperties gives.
                foreach (var property in type.GetProperties (BindingFlags.Public | BindingFlags.Instance).OrderBy (x => x.MetadataToken)) {
                    var attribute = (KRPCPropertyAttribute)Attribute.GetCustomAttribute (property, typeof (KRPCPropertyAttribute), true);
                    if (attribute == null)
                        continue;
                    if (property.GetMethod == null || property.SetMethod == null)
                        throw new ServiceException ("the field " + property.Name + " must have a public getter and setter");
                    signature.Fields.Add (new StructFieldSignature (property, ValueSpec (property.GetMethod.ReturnParameter, attribute.NullableSet)));
                }
                services [info.Service].Structs [info.Name] = signature;
            } catch (Exception e) {
                // One failing field drops the whole struct: its signature and its known entry are
                // removed, so later specs that use it are rejected by Create.
                errors.Add ("In service " + info.Service + ", " + info.Name + ": " + e.Message);
                services [info.Service].Structs.Remove (info.Name);
                known.Remove (type);
            }
        }

        static void ScanService (Type type)
        {
            CurrentAssembly = type.Assembly;
            var attribute = (KRPCServiceAttribute)Attribute.GetCustomAttribute (type, typeof (KRPCServiceAttribute), false);
            var service = attribute.Name ?? type.Name;
            var scene = attribute.GameScene;
            // Only public static methods declared on the service class itself are procedures, each
            // named by its method name alone.
            foreach (var method in type.GetMethods (BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)) {
                var procedure = (KRPCProcedureAttribute)Attribute.GetCustomAttribute (method, typeof (KRPCProcedureAttribute), false);
                if (procedure == null)
                    continue;
                var name = method.Name;
                // The factory runs inside AddProcedure, so an exception while building the
                // signature becomes an error for this name only.
                AddProcedure (service, name, () => MethodProcedure (service, name, method, false, null, procedure.NullableSet, procedure.Internal, scene));
            }
            foreach (var property in type.GetProperties (BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                AddProperty (service, string.Empty, property, null, scene);
        }

        static void ScanClass (Type type, Known info)
        {
            CurrentAssembly = type.Assembly;
            var attribute = (KRPCClassAttribute)Attribute.GetCustomAttribute (type, typeof (KRPCClassAttribute), false);
            var service = info.Service;
            GameScene serviceScene;
            serviceScenes.TryGetValue (service, out serviceScene);
            // A class scene of zero defers to the service's scene, which is also zero when the
            // service has no static class.
            var scene = attribute.GameScene != 0 ? attribute.GameScene : serviceScene;
            var prefix = info.Name + "_";
            // Inherited public methods are included, static ones through FlattenHierarchy, and the
            // attribute is looked up with inheritance, so marked base members become procedures of
            // this class.
            foreach (var method in type.GetMethods (BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy)) {
                var methodAttribute = (KRPCMethodAttribute)Attribute.GetCustomAttribute (method, typeof (KRPCMethodAttribute), true);
                if (methodAttribute == null)
                    continue;
                // For a class Widget, an instance method Open becomes Widget_Open and a static
                // method Make becomes Widget_static_Make; instance methods take the object as an
                // extra first parameter.
                var name = prefix + (method.IsStatic ? "static_" : string.Empty) + method.Name;
                AddProcedure (service, name, () => MethodProcedure (service, name, method, !method.IsStatic, type, methodAttribute.NullableSet, false, scene));
            }
            foreach (var property in type.GetProperties (BindingFlags.Public | BindingFlags.Instance))
                AddProperty (service, prefix, property, type, scene);
        }

        static void AddProperty (string service, string prefix, PropertyInfo property, Type instance, GameScene scene)
        {
            var attribute = (KRPCPropertyAttribute)Attribute.GetCustomAttribute (property, typeof (KRPCPropertyAttribute), true);
            if (attribute == null)
                return;
            if (attribute.GameScene != 0)
                scene = attribute.GameScene;
            var getter = property.GetMethod;
            var setter = property.SetMethod;
            // Only public accessors become procedures, so a property with a non-public setter
            // yields only a getter; for Widget, a property Size gives Widget_get_Size and
            // Widget_set_Size.
            if (getter != null && getter.IsPublic) {
                var name = prefix + "get_" + property.Name;
                AddProcedure (service, name, () => {
                    var parameters = new List<ParameterSignature> ();
                    if (instance != null)
                        parameters.Add (InstanceParameter (instance));
                    var spec = ValueSpec (getter.ReturnParameter, attribute.NullableSet);
                    return new ProcedureSignature (service, name, parameters, spec, false, scene,
                        args => Invoke (getter, instance == null ? null : args [0], instance == null ? args : new object[0]));
                });
            }
            if (setter != null && setter.IsPublic) {
                var name = prefix + "set_" + property.Name;
                AddProcedure (service, name, () => {
                    var parameters = new List<ParameterSignature> ();
                    if (instance != null)
                        parameters.Add (InstanceParameter (instance));
                    var value = new ProcedureParameter (setter.GetParameters () [0]);
                    var spec = ValueSpec (setter.GetParameters () [0], attribute.NullableSet);
                    // The value parameter takes its nullability from the spec, so the attribute's
                    // setting governs it.
                    value.Nullable = spec.Nullable;
                    parameters.Add (new ParameterSignature (value, spec));
                    return new ProcedureSignature (service, name, parameters, null, false, scene,
                        args => Invoke (setter, instance == null ? null : args [0], instance == null ? args : new [] { args [1] }));
                });
            }
        }

        /// <summary>
        /// Adds the procedure that <paramref name="create"/> makes, or the error it throws, so
        /// that a member that fails leaves out only itself.
        /// </summary>
        static void AddProcedure (string service, string name, Func<ProcedureSignature> create)
        {
            var procedures = services [service].Procedures;
            try {
                // The name is checked before create runs, so a duplicate is reported without
                // building its signature, and the first procedure with the name stays.
                if (procedures.ContainsKey (name))
                    throw new ServiceException ("the name is used twice");
                procedures [name] = create ();
            } catch (Exception e) {
                // Any exception from create, such as an invalid type or a by-reference parameter,
                // becomes an error of the form "In service S, P: message", and no procedure is
                // added.
                errors.Add ("In service " + service + ", " + name + ": " + e.Message);
            }
        }

        static ProcedureSignature MethodProcedure (string service, string name, MethodInfo method, bool isInstance, Type instance, bool? nullable, bool isInternal, GameScene scene)
        {
            var parameters = new List<ParameterSignature> ();
            if (isInstance)
                parameters.Add (InstanceParameter (instance));
            foreach (var parameter in method.GetParameters ()) {
                if (parameter.ParameterType.IsByRef)
                    throw new ServiceException ("the parameter " + parameter.Name + " is passed by reference");
                var procedureParameter = new ProcedureParameter (parameter);
                // Each parameter's nullability comes from its own ProcedureParameter; the nullable
                // setting of the method attribute only governs the return value.
                parameters.Add (new ParameterSignature (procedureParameter, Create (parameter.ParameterType, procedureParameter.NullablePaths.ToList (), procedureParameter.Nullable)));
            }
            var returnSpec = method.ReturnType == typeof (void) ? null : ValueSpec (method.ReturnParameter, nullable);
            return new ProcedureSignature (service, name, parameters, returnSpec, isInternal, scene,
                args => isInstance ? Invoke (method, args [0], args.Skip (1).ToArray ()) : Invoke (method, null, args));
        }

        static ParameterSignature InstanceParameter (Type instance)
        {
            // The instance parameter is named this and is never nullable, with no nullable inner
            // paths.
            var parameter = new ProcedureParameter (instance, "this");
            return new ParameterSignature (parameter, Create (instance, new List<IList<Position>> (), false));
        }

        /// <summary>
        /// The type of a return value or property, whose own nullability is given by its
        /// attribute when set there.
        /// </summary>
        static TypeSpec ValueSpec (ParameterInfo parameter, bool? nullable)
        {
            var paths = TypeUtils.GetNullablePaths (parameter).ToList ();
            // When the attribute leaves it unset, the paths decide: an empty path marks the value
            // itself nullable, while a path such as [0] marks only its first type argument, such
            // as a list element.
            return Create (parameter.ParameterType, paths, nullable ?? paths.Any (x => x.Count == 0));
        }

        /// <summary>
        /// Runs a method, passing on the exception it throws as it was thrown.
        /// </summary>
        static object Invoke (MethodInfo method, object instance, object[] args)
        {
            try {
                return method.Invoke (instance, args);
            } catch (TargetInvocationException e) {
                // Reflection wraps whatever the method throws; Capture and Throw rethrow the inner
                // exception with its own stack trace and never return, so the bare throw after
                // them only ends the catch.
                ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
                throw;
            }
        }

        static TypeSpec Create (Type declared, List<IList<Position>> nullablePaths, bool nullable)
        {
            return Create (declared, nullablePaths, new Position[0], nullable);
        }

        static TypeSpec Create (Type declared, List<IList<Position>> nullablePaths, Position[] path, bool nullable)
        {
            // Nullable<T> is unwrapped for matching, so int? gives an SInt32 spec that keeps the
            // declared type; whether the spec is nullable comes only from the nullable argument.
            var type = Nullable.GetUnderlyingType (declared) ?? declared;
            var none = new List<TypeSpec> ();
            Known info;
            if (type == typeof (double))
                return new TypeSpec (TypeKind.Double, declared, nullable, none, null, null);
            if (type == typeof (float))
                return new TypeSpec (TypeKind.Float, declared, nullable, none, null, null);
            if (type == typeof (int))
                return new TypeSpec (TypeKind.SInt32, declared, nullable, none, null, null);
            if (type == typeof (long))
                return new TypeSpec (TypeKind.SInt64, declared, nullable, none, null, null);
            if (type == typeof (uint))
                return new TypeSpec (TypeKind.UInt32, declared, nullable, none, null, null);
            if (type == typeof (ulong))
                return new TypeSpec (TypeKind.UInt64, declared, nullable, none, null, null);
            if (type == typeof (bool))
                return new TypeSpec (TypeKind.Bool, declared, nullable, none, null, null);
            if (type == typeof (string))
                return new TypeSpec (TypeKind.String, declared, nullable, none, null, null);
            if (type == typeof (byte[]))
                return new TypeSpec (TypeKind.Bytes, declared, nullable, none, null, null);
            if (type == typeof (Event))
                return new TypeSpec (TypeKind.Event, declared, nullable, none, null, null);
            if (type == typeof (Messages.ProcedureCall))
                return new TypeSpec (TypeKind.ProcedureCall, declared, nullable, none, null, null);
            if (type == typeof (global::KRPC.Schema.KRPC.Stream))
                return new TypeSpec (TypeKind.Stream, declared, nullable, none, null, null);
            if (type == typeof (global::KRPC.Schema.KRPC.Services))
                return new TypeSpec (TypeKind.Services, declared, nullable, none, null, null);
            // Registered types are checked after the built-in kinds, so a removed struct falls
            // through to the final error.
            if (known.TryGetValue (type, out info))
                return new TypeSpec (info.Kind, declared, nullable, none, info.Service, info.Name);
            if (type.IsGenericType) {
                var definition = type.GetGenericTypeDefinition ();
                TypeKind kind;
                // The name prefix matches System.Tuple of every arity; apart from tuples, only
                // lists, sets and dictionaries are accepted, as the concrete List, HashSet and
                // Dictionary or as their interfaces.
                if (definition.FullName.StartsWith ("System.Tuple`", StringComparison.Ordinal))
                    kind = TypeKind.Tuple;
                else if (definition == typeof (IList<>) || definition == typeof (List<>))
                    kind = TypeKind.List;
                else if (definition == typeof (ISet<>) || definition == typeof (HashSet<>))
                    kind = TypeKind.Set;
                else if (definition == typeof (IDictionary<,>) || definition == typeof (Dictionary<,>))
                    kind = TypeKind.Dictionary;
                else
                    throw new ServiceException (type + " is not a valid type");
                var arguments = type.GetGenericArguments ();
                var types = new List<TypeSpec> ();
                for (int i = 0; i < arguments.Length; i++) {
                    // Each type argument extends the path by its index: with nullable paths
                    // [[0,0]] on IList<IList<string>>, the inner list at [0] is not nullable, but
                    // its string at [0,0] is.
                    var itemPath = path.Concat (new [] { new Position (i) }).ToArray ();
                    var itemNullable = nullablePaths.Any (x => x.Select (y => y.Index).SequenceEqual (itemPath.Select (y => y.Index)));
                    types.Add (Create (arguments [i], nullablePaths, itemPath, itemNullable));
                }
                return new TypeSpec (kind, declared, nullable, types, null, null);
            }
            // A non-generic type that is none of the above, such as object or a class without a
            // registered attribute, is rejected.
            throw new ServiceException (type + " is not a valid type");
        }
    }
}
