using System.Collections.Generic;
using System.Linq;
using KRPC.Schema.KRPC;
using KRPC.Utils;
using Entries = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>>;

namespace KRPC.Server.HTTP
{
    /// <summary>
    /// What the HTTP server serves, taken from the description of the services: the routes, the
    /// value codec, and the OpenAPI document of the routes.
    /// </summary>
    internal sealed class Definitions
    {
        /// <summary>
        /// The definitions of the services as they are now.
        /// </summary>
        public static Definitions Instance {
            // A new instance is built on every get, so routes, codec and document are rebuilt from
            // the services each time.
            get { return new Definitions (global::KRPC.Service.KRPC.KRPC.GetServices ()); }
        }

        public Definitions (Services services)
        {
            // Routes must be set before Document runs, because Document reads Routes.All.
            Routes = new Routes (services);
            Codec = new Codec (services);
            OpenApi = Json.Write (Document (services));
        }

        public Routes Routes { get; private set; }

        public Codec Codec { get; private set; }

        /// <summary>
        /// The OpenAPI document, as JSON. The server's URL is the string "%SERVER%".
        /// </summary>
        public string OpenApi { get; private set; }

        Entries Document (Services services)
        {
            var paths = new Entries ();
            // Each path becomes one entry holding all of its methods, keyed by the method in lower
            // case.
            foreach (var path in Routes.All.GroupBy (x => x.Path)) {
                var operations = new Entries ();
                foreach (var route in path)
                    operations.Add (new KeyValuePair<string, object> (route.Method.ToLowerInvariant (), Operation (route)));
                paths.Add (new KeyValuePair<string, object> (path.Key, operations));
            }
            var schemas = new Entries ();
            // The body of the 400 and 500 responses below.
            schemas.Add (new KeyValuePair<string, object> ("Error", Routes.Entries (
                "type", "object",
                "properties", Routes.Entries (
                    "error", Routes.Entries (
                        "type", "object",
                        "properties", Routes.Entries (
                            "service", String (),
                            "name", String (),
                            "description", String (),
                            "stack_trace", String ()))))));
            foreach (var service in services.Services_) {
                foreach (var enumeration in service.Enumerations) {
                    // Values are listed by their snake-case names, and a Flags enumeration takes
                    // an array of them.
                    var values = enumeration.Values.Select (x => (object)Naming.SnakeCase (x.Name)).ToList ();
                    var schema = Routes.Entries ("type", "string", "enum", values);
                    // Keyed as service.name, which is the form the $ref in Schema points to.
                    schemas.Add (new KeyValuePair<string, object> (service.Name + "." + enumeration.Name,
                        enumeration.Flags ? Routes.Entries ("type", "array", "items", schema) : schema));
                }
                foreach (var structure in service.Structs) {
                    var properties = new Entries ();
                    foreach (var field in structure.Fields)
                        properties.Add (new KeyValuePair<string, object> (Naming.SnakeCase (field.Name), Schema (field.Type)));
                    // Every field is listed as required.
                    schemas.Add (new KeyValuePair<string, object> (service.Name + "." + structure.Name, Routes.Entries (
                        "type", "object",
                        "properties", properties,
                        "required", structure.Fields.Select (x => (object)Naming.SnakeCase (x.Name)).ToList ())));
                }
            }
            return Routes.Entries (
                "openapi", "3.0.3",
                "info", Routes.Entries ("title", "kRPC", "version", "1.0"),
                "servers", new List<object> { Routes.Entries ("url", "%SERVER%") },
                "paths", paths,
                "components", Routes.Entries ("schemas", schemas));
        }

        static Entries Operation (Route route)
        {
            var operation = Routes.Entries ("operationId", route.Service + "." + route.Procedure.Name);
            // Instance routes take the object's id in the path, as a non-negative integer.
            if (route.Instance)
                operation.Add (new KeyValuePair<string, object> ("parameters", new List<object> {
                    Routes.Entries ("name", "id", "in", "path", "required", true, "schema", Routes.Entries ("type", "integer", "minimum", 0))
                }));
            if (route.Parameters.Count > 0) {
                var properties = new Entries ();
                var required = new List<object> ();
                // Sorted by the parameter's position in the procedure, which also indexes its
                // definition.
                foreach (var parameter in route.Parameters.OrderBy (x => x.Value)) {
                    var definition = route.Procedure.Parameters [parameter.Value];
                    properties.Add (new KeyValuePair<string, object> (parameter.Key, Schema (definition.Type)));
                    // Parameters with a default may be left out.
                    if (!definition.HasDefaultValue)
                        required.Add (parameter.Key);
                }
                var body = Routes.Entries ("type", "object", "properties", properties, "additionalProperties", false);
                // With no required parameters, the list is left out and the body itself is
                // optional.
                if (required.Count > 0)
                    body.Add (new KeyValuePair<string, object> ("required", required));
                operation.Add (new KeyValuePair<string, object> ("requestBody", Routes.Entries (
                    "required", required.Count > 0,
                    "content", Content (body))));
            }
            var type = route.Procedure.ReturnType;
            // A procedure with no return value answers with an empty object. Otherwise the result
            // is under "value".
            var result = type == null || type.Code == Type.Types.TypeCode.None
                ? Routes.Entries ("type", "object")
                : Routes.Entries ("type", "object", "properties", Routes.Entries ("value", Schema (type)), "required", new List<object> { "value" });
            var error = Content (Routes.Entries ("$ref", "#/components/schemas/Error"));
            operation.Add (new KeyValuePair<string, object> ("responses", Routes.Entries (
                "200", Routes.Entries ("description", "Success", "content", Content (result)),
                "400", Routes.Entries ("description", "The request or its arguments are not valid", "content", error),
                "500", Routes.Entries ("description", "The procedure failed", "content", error))));
            return operation;
        }

        static Entries Content (Entries schema)
        {
            return Routes.Entries ("application/json", Routes.Entries ("schema", schema));
        }

        static Entries String ()
        {
            return Routes.Entries ("type", "string");
        }

        /// <summary>
        /// The JSON schema of the values of a type, as the codec reads and writes them.
        /// </summary>
        static Entries Schema (Type type)
        {
            Entries schema;
            switch (type.Code) {
            case Type.Types.TypeCode.Double:
            case Type.Types.TypeCode.Float:
                schema = Routes.Entries ("type", "number");
                break;
            case Type.Types.TypeCode.Sint32:
            case Type.Types.TypeCode.Sint64:
                schema = Routes.Entries ("type", "integer");
                break;
            case Type.Types.TypeCode.Uint32:
            case Type.Types.TypeCode.Uint64:
            // A class value is written as a non-negative integer, like the id in instance paths.
            case Type.Types.TypeCode.Class:
                schema = Routes.Entries ("type", "integer", "minimum", 0);
                break;
            case Type.Types.TypeCode.Bool:
                schema = Routes.Entries ("type", "boolean");
                break;
            case Type.Types.TypeCode.Bytes:
                // Bytes are a string in OpenAPI's byte format, which is base64.
                schema = Routes.Entries ("type", "string", "format", "byte");
                break;
            case Type.Types.TypeCode.Enumeration:
            case Type.Types.TypeCode.Struct:
                // A reference takes no other keys, so nullability wraps it.
                var reference = Routes.Entries ("$ref", "#/components/schemas/" + type.Service + "." + type.Name);
                schema = type.Nullable ? Routes.Entries ("allOf", new List<object> { reference }) : reference;
                break;
            case Type.Types.TypeCode.Tuple:
                // Only the length is fixed, and the items take any value. A pair gives minItems
                // and maxItems of 2.
                schema = Routes.Entries ("type", "array", "items", new Entries (), "minItems", type.Types_.Count, "maxItems", type.Types_.Count);
                break;
            case Type.Types.TypeCode.List:
                // A list takes the schema of its single element type.
                schema = Routes.Entries ("type", "array", "items", Schema (type.Types_ [0]));
                break;
            case Type.Types.TypeCode.Set:
                schema = Routes.Entries ("type", "array", "items", Schema (type.Types_ [0]), "uniqueItems", true);
                break;
            case Type.Types.TypeCode.Dictionary:
                // String keys make an object; other keys a list of [key, value] pairs.
                schema = type.Types_ [0].Code == Type.Types.TypeCode.String
                    ? Routes.Entries ("type", "object", "additionalProperties", Schema (type.Types_ [1]))
                    : Routes.Entries ("type", "array", "items", Routes.Entries ("type", "array", "minItems", 2, "maxItems", 2));
                break;
            default:
                // String, and any other code, fall back to a plain string.
                schema = String ();
                break;
            }
            // Added after the switch, so for an enumeration or struct it sits next to allOf rather
            // than next to the $ref.
            if (type.Nullable)
                schema.Add (new KeyValuePair<string, object> ("nullable", true));
            return schema;
        }
    }
}
