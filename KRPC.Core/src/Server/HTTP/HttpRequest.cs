using System.Collections.Generic;

namespace KRPC.Server.HTTP
{
    /// <summary>
    /// An HTTP request, as framed off a connection.
    /// </summary>
    internal sealed class HttpRequest
    {
        readonly Dictionary<string, string> fields;

        /// <summary>
        /// The header fields are keyed by their lower-case names.
        /// </summary>
        public HttpRequest (string method, string target, Dictionary<string, string> headerFields, byte[] body, bool keepAlive)
        {
            Method = method;
            Target = target;
            fields = headerFields;
            Body = body;
            KeepAlive = keepAlive;
        }

        public string Method { get; private set; }

        /// <summary>
        /// The request target: the path, with any query string.
        /// </summary>
        public string Target { get; private set; }

        public byte[] Body { get; private set; }

        /// <summary>
        /// Whether the connection stays open after the response.
        /// </summary>
        public bool KeepAlive { get; private set; }

        /// <summary>
        /// The value of a header field, by its lower-case name, or null if the request has none.
        /// </summary>
        public string Header (string name)
        {
            string value;
            return fields.TryGetValue (name, out value) ? value : null;
        }
    }
}
