/*
 * Maps service definitions onto HTTP routes and resolves request method and path pairs to them.
 * Routes builds each route once from the Services message by splitting procedure names on
 * underscores, keeps the first procedure for any repeated path and method, and indexes routes by
 * path, then by method. Find and Methods resolve a path through Lookup, which turns a numeric
 * fourth segment into the {id} wildcard. Failures surface as a RequestException carrying the HTTP
 * status: 404 for an unknown path, and 405 with an Allow list for an unsupported method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KRPC.Schema.KRPC;
using KRPC.Utils;

namespace KRPC.Server.HTTP
{
    /// <summary>
    /// A request that a client did something wrong, failing it before the service runs
    /// </summary>
    sealed class RequestException : Exception
    {
        /// <summary>
        /// Status is the HTTP status code to send; the constructors that take no status default to
        /// 400.
        /// </summary>
        public RequestException (int status, string message) : base (message)
        {
            Status = status;
        }

        public RequestException ()
        {
            Status = 400;
        }

        public RequestException (string message) : base (message)
        {
            Status = 400;
        }

        public RequestException (string message, Exception innerException) : base (message, innerException)
        {
            Status = 400;
        }

        public int Status { get; private set; }

        /// <summary>
        /// Methods an existing resource takes, used as the Allow header of a 405
        /// </summary>
        public string Allow { get; set; }
    }

    /// <summary>
    /// An HTTP route to one service procedure
    /// </summary>
    sealed class Route
    {
        public Route (string service, Procedure procedure, string method, string path, bool instance, bool setter)
        {
            Service = service;
            Procedure = procedure;
            Method = method;
            Path = path;
            Instance = instance;
            Setter = setter;
            Parameters = new Dictionary<string, int> ();
        }

        public string Service { get; private set; }

        public Procedure Procedure { get; private set; }

        public string Method { get; private set; }

        public string Path { get; private set; }

        /// <summary>
        /// True when parameter 0 of the procedure is the object, taken from the {id} path segment.
        /// </summary>
        public bool Instance { get; private set; }

        /// <summary>
        /// True for set routes, whose body parameter is named value.
        /// </summary>
        public bool Setter { get; private set; }

        /// <summary>
        /// Maps parameter names to positions, excluding the instance of instance methods
        /// </summary>
        public IDictionary<string, int> Parameters { get; private set; }
    }

    /// <summary>
    /// Maps the procedures of the services onto the REST routes of /{service}/{resource}
    /// with an HTTP method for each resource
    /// </summary>
    sealed class Routes
    {
        /// <summary>
        /// Routes by path, then HTTP method within the path
        /// </summary>
        readonly Dictionary<string, Dictionary<string, Route>> routes = new Dictionary<string, Dictionary<string, Route>> ();

        public Routes (Services services)
        {
            // All holds only the routes accepted below, in service and procedure order, without
            // skipped duplicates.
            All = new List<Route> ();
            foreach (var service in services.Services_) {
                foreach (var procedure in service.Procedures) {
                    var route = Create (service.Name, procedure);
                    if (route == null)
                        continue;
                    Dictionary<string, Route> methods;
                    if (!routes.TryGetValue (route.Path, out methods)) {
                        methods = new Dictionary<string, Route> ();
                        routes [route.Path] = methods;
                    }
                    // A repeated path and method keeps the earlier procedure; the later one is
                    // logged and gets no route.
                    if (methods.ContainsKey (route.Method)) {
                        Logger.WriteLine ("HTTP: " + service.Name + "." + procedure.Name + " has the same path as " + service.Name + "." + methods [route.Method].Procedure.Name + ", " + route.Path, Logger.Severity.Warning);
                        continue;
                    }
                    methods [route.Method] = route;
                    All.Add (route);
                }
            }
        }

        public IList<Route> All { get; private set; }

        /// <summary>
        /// Derives the kebab-case slug for a name
        /// </summary>
        public static string KebabCase (string name)
        {
            // Underscores in the snake-case form become hyphens.
            return Naming.SnakeCase (name).Replace ('_', '-');
        }

        /// <summary>
        /// Builds the route for a procedure, or null if the procedure has no REST
        /// representation
        /// </summary>
        static Route Create (string service, Procedure procedure)
        {
            // Internal procedures get no route, and neither do procedures with a parameter or
            // return type the Codec cannot carry; a None return type is allowed.
            if (procedure.Internal)
                return null;
            if (procedure.ReturnType != null && procedure.ReturnType.Code != Schema.KRPC.Type.Types.TypeCode.None && !Codec.Supported (procedure.ReturnType))
                return null;
            if (procedure.Parameters.Any (x => x.Type == null || !Codec.Supported (x.Type)))
                return null;
            // The parts choose the form. One part is a POST function; get_X or set_X is a GET or
            // PUT service property; other two-part names are POST instance methods under /{id}/;
            // C_static_M is a POST static method; C_get_P or C_set_P is an instance property; any
            // other shape gets no route. Example: Vessel_get_Name gives three parts with get in
            // the middle, so the route is GET to the service segment, then KebabCase("Vessel"),
            // then {id}, then KebabCase("Name"), with Instance true.
            var parts = procedure.Name.Split ('_');
            var resource = "/" + KebabCase (service) + "/";
            Route route;
            if (parts.Length == 1)
                route = new Route (service, procedure, "POST", resource + KebabCase (parts [0]), false, false);
            else if (parts.Length == 2 && (parts [0] == "get" || parts [0] == "set"))
                route = new Route (service, procedure, parts [0] == "get" ? "GET" : "PUT", resource + KebabCase (parts [1]), false, parts [0] == "set");
            else if (parts.Length == 2)
                route = new Route (service, procedure, "POST", resource + KebabCase (parts [0]) + "/{id}/" + KebabCase (parts [1]), true, false);
            else if (parts.Length == 3 && parts [1] == "static")
                route = new Route (service, procedure, "POST", resource + KebabCase (parts [0]) + "/" + KebabCase (parts [2]), false, false);
            else if (parts.Length == 3 && (parts [1] == "get" || parts [1] == "set"))
                route = new Route (service, procedure, parts [1] == "get" ? "GET" : "PUT", resource + KebabCase (parts [0]) + "/{id}/" + KebabCase (parts [2]), true, parts [1] == "set");
            else
                return null;
            // Instance routes skip parameter 0, which Handle fills from the path id, so an
            // instance procedure with no parameters gets no route.
            int first = route.Instance ? 1 : 0;
            if (procedure.Parameters.Count < first)
                return null;
            for (int i = first; i < procedure.Parameters.Count; i++)
                route.Parameters [route.Setter ? "value" : Naming.SnakeCase (procedure.Parameters [i].Name)] = i;
            return route;
        }

        /// <summary>
        /// Constructs the entries of a JSON object in the given order
        /// </summary>
        public static List<KeyValuePair<string, object>> Entries (params object[] entries)
        {
            var result = new List<KeyValuePair<string, object>> ();
            // Arguments alternate key and value, so Entries("value", 3) yields one entry with key
            // value and value 3.
            for (int i = 0; i < entries.Length; i += 2)
                result.Add (new KeyValuePair<string, object> ((string)entries [i], entries [i + 1]));
            return result;
        }

        public string Methods (string path)
        {
            ulong id;
            // The id is discarded and only the methods at the path are listed; an unknown path
            // still throws 404.
            return Methods (Lookup (path, out id));
        }

        static string Methods (Dictionary<string, Route> methods)
        {
            // Ordinal sorting gives a stable list; for example, PUT and GET join as "GET, PUT".
            return string.Join (", ", methods.Keys.OrderBy (x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// Finds the route of a method and a path, naming the id of the routes with a
        /// wildcard segment
        /// </summary>
        public Route Find (string method, string path, out ulong id)
        {
            var methods = Lookup (path, out id);
            Route route;
            if (!methods.TryGetValue (method, out route))
                throw new RequestException (405, path + " takes " + Methods (methods)) { Allow = Methods (methods) };
            return route;
        }

        Dictionary<string, Route> Lookup (string path, out ulong id)
        {
            id = 0;
            // A path such as /svc/cls/42/prop splits into five parts, the first of them empty.
            // Only five-part paths hold an id, in part 3.
            var parts = path.Split ('/');
            if (parts.Length == 5) {
                // NumberStyles.None accepts digits only, so a sign, a space or a non-number such
                // as abc gives 404. A valid id is replaced by {id} so the path matches the stored
                // route.
                if (!ulong.TryParse (parts [3], NumberStyles.None, CultureInfo.InvariantCulture, out id))
                    throw new RequestException (404, "No procedure has the path " + path);
                parts [3] = "{id}";
            }
            Dictionary<string, Route> result;
            if (!routes.TryGetValue (string.Join ("/", parts), out result))
                throw new RequestException (404, "No procedure has the path " + path);
            return result;
        }
    }
}
