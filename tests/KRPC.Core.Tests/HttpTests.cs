/*
 * Checks the JSON over HTTP transport end to end, reaching procedures through kebab-case paths.
 * Properties take GET and PUT, while procedures and class methods take POST with a JSON object
 * body. Each test starts a Running server on a free port and sends requests through HttpClient, or
 * as raw bytes over TCP for pipelining. It then checks how errors map to status codes and that
 * malformed requests are refused. It also checks exact round trips of strings, numbers, structs,
 * enums and dictionaries, large 100-continue uploads, and the Host and Origin checks with CORS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using KRPC.Server;
using KRPC.Service.Attributes;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// A service with a property, a class and failures, for the transports' tests.
    /// </summary>
    [KRPCService]
    public static class TransportService
    {
        /// <summary>
        /// A static property, read and set by GET and PUT on /transport-service/counter.
        /// </summary>
        [KRPCProperty]
        public static int Counter { get; set; }

        /// <summary>
        /// Returns a class instance, which crosses as a numeric object id; its methods are then
        /// reached under /transport-service/gadget/{id}/.
        /// </summary>
        [KRPCProcedure]
        public static Gadget NewGadget (string name)
        {
            return new Gadget (name);
        }

        /// <summary>
        /// Takes a JSON array of Part objects and returns a JSON object keyed by each part's name.
        /// </summary>
        [KRPCProcedure]
        public static IDictionary<string, Part> Index (IList<Part> parts)
        {
            return parts.ToDictionary (x => x.Name);
        }

        /// <summary>
        /// An ArgumentException maps to 400 and any other exception to 500, as
        /// ProcedureErrorsAre400ForArgumentsAnd500Otherwise checks.
        /// </summary>
        [KRPCProcedure]
        public static void Fail (bool argument)
        {
            if (argument)
                throw new ArgumentException ("The argument is wrong");
            throw new System.InvalidOperationException ("The procedure broke");
        }
    }

    /// <summary>
    /// Enum values cross as snake_case strings, so SquareCorner is written square_corner.
    /// </summary>
    [KRPCEnum (Service = "TransportService")]
    public enum Shape
    {
        Round,
        SquareCorner
    }

    /// <summary>
    /// A JSON Part with a member missing, such as shape, is refused with 400 in
    /// StructuredValuesCrossAsJson.
    /// </summary>
    [KRPCStruct (Service = "TransportService")]
    public struct Part
    {
        [KRPCProperty]
        public string Name { get; set; }

        [KRPCProperty]
        public double Mass { get; set; }

        [KRPCProperty]
        public Shape Shape { get; set; }
    }

    [KRPCClass (Service = "TransportService")]
    public sealed class Gadget
    {
        readonly string name;

        public Gadget (string gadgetName)
        {
            name = gadgetName;
        }

        [KRPCMethod]
        public string Greet (string greeting)
        {
            return greeting + ", " + name;
        }
    }

    public class HttpTests
    {
        /// <summary>
        /// Starts a JSON_Over_HTTP server; http_allowed_origins, when given, lists the origins that
        /// may call it across origins, separated by commas.
        /// </summary>
        static Running Server (string allowedOrigins = null)
        {
            var settings = new Dictionary<string, string> ();
            if (allowedOrigins != null)
                settings ["http_allowed_origins"] = allowedOrigins;
            return new Running (Protocol.JSON_Over_HTTP, settings);
        }

        static HttpClient Client (Running server, HttpMessageHandler handler = null)
        {
            return new HttpClient (handler ?? new SocketsHttpHandler ()) { BaseAddress = new Uri ("http://127.0.0.1:" + server.Port), Timeout = TimeSpan.FromSeconds (10) };
        }

        /// <summary>
        /// Sends a request, with a JSON body if one is given, and returns the response.
        /// </summary>
        static HttpResponseMessage Send (HttpClient http, string method, string path, string json = null, params string[] headers)
        {
            var request = new HttpRequestMessage (new HttpMethod (method), path);
            if (json != null)
                request.Content = new StringContent (json, Encoding.UTF8, "application/json");
            // headers holds names and values in turn, as name, value, name, value; Host is set
            // through its own property.
            for (int i = 0; i < headers.Length; i += 2) {
                if (headers [i] == "Host")
                    request.Headers.Host = headers [i + 1];
                else
                    request.Headers.Add (headers [i], headers [i + 1]);
            }
            return Send (http, request);
        }

        static HttpResponseMessage Send (HttpClient http, HttpRequestMessage request)
        {
            // Blocks on the task, since the tests run synchronously.
            return http.SendAsync (request).Result;
        }

        static string Text (HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync ().Result;
        }

        static JsonElement Body (HttpResponseMessage response)
        {
            return JsonDocument.Parse (Text (response)).RootElement;
        }

        static JsonElement Value (HttpResponseMessage response)
        {
            // Asserts 200 and takes the body's value member; failed calls put an error member
            // there instead.
            Assert.Equal (HttpStatusCode.OK, response.StatusCode);
            return Body (response).GetProperty ("value");
        }

        [Fact]
        public void ClientGetsPutsAndPostsOverHttp ()
        {
            using (var server = Server ())
            using (var http = Client (server)) {
                Assert.Equal ("http://127.0.0.1:" + server.Port, server.Server.Address);
                // A PUT answers with an empty object followed by a newline.
                var set = Send (http, "PUT", "/transport-service/counter", "{\"value\": 42}");
                Assert.Equal (HttpStatusCode.OK, set.StatusCode);
                Assert.Equal ("{}\n", Text (set));
                Assert.Equal (42, Value (Send (http, "GET", "/transport-service/counter")).GetInt32 ());
                // Body members match parameter names, so x = 2 and y = 3 give 5.
                Assert.Equal (5, Value (Send (http, "POST", "/test-service/add", "{\"x\": 2, \"y\": 3}")).GetInt32 ());
                // The gadget's object id from this call names the instance in the path of its
                // method.
                var id = Value (Send (http, "POST", "/transport-service/new-gadget", "{\"name\": \"Val\"}")).GetUInt64 ();
                Assert.Equal ("Hello, Val", Value (Send (http, "POST", "/transport-service/gadget/" + id + "/greet", "{\"greeting\": \"Hello\"}")).GetString ());
                // The OpenAPI document gives this server's own address and names each class method
                // operation as Service.Class_Method.
                var document = Body (Send (http, "GET", "/openapi.json"));
                Assert.Equal ("http://127.0.0.1:" + server.Port, document.GetProperty ("servers") [0].GetProperty ("url").GetString ());
                var greet = document.GetProperty ("paths").GetProperty ("/transport-service/gadget/{id}/greet").GetProperty ("post");
                Assert.Equal ("TransportService.Gadget_Greet", greet.GetProperty ("operationId").GetString ());
            }
        }

        [Fact]
        public void ProcedureErrorsAre400ForArgumentsAnd500Otherwise ()
        {
            using (var server = Server ())
            using (var http = Client (server)) {
                // The ArgumentException thrown by the procedure comes back as 400, with the error
                // listed under service KRPC rather than TransportService.
                var argument = Send (http, "POST", "/transport-service/fail", "{\"argument\": true}");
                Assert.Equal (HttpStatusCode.BadRequest, argument.StatusCode);
                var error = Body (argument).GetProperty ("error");
                Assert.Equal ("KRPC", error.GetProperty ("service").GetString ());
                Assert.Equal ("ArgumentException", error.GetProperty ("name").GetString ());
                Assert.Equal ("The argument is wrong", error.GetProperty ("description").GetString ());
                var failure = Send (http, "POST", "/transport-service/fail", "{\"argument\": false}");
                Assert.Equal (HttpStatusCode.InternalServerError, failure.StatusCode);
                Assert.Equal ("InvalidOperationException", Body (failure).GetProperty ("error").GetProperty ("name").GetString ());
                // An object id that was never given out is an argument error of the dispatcher.
                Assert.Equal (HttpStatusCode.BadRequest, Send (http, "POST", "/transport-service/gadget/999999/greet", "{\"greeting\": \"Hi\"}").StatusCode);
            }
        }

        [Fact]
        public void RequestMistakesAreRefusedBeforeTheCall ()
        {
            using (var server = Server ())
            using (var http = Client (server)) {
                // An unknown name gives 404, as does an id that is not a number; a wrong method on
                // a property gives 405 with an Allow header of GET and PUT.
                Assert.Equal (HttpStatusCode.NotFound, Send (http, "GET", "/transport-service/nothing").StatusCode);
                Assert.Equal (HttpStatusCode.NotFound, Send (http, "POST", "/transport-service/gadget/x1/greet", "{}").StatusCode);
                var method = Send (http, "POST", "/transport-service/counter", "{}");
                Assert.Equal (HttpStatusCode.MethodNotAllowed, method.StatusCode);
                Assert.Equal ("GET, PUT", string.Join (", ", method.Content.Headers.Allow));
                // A body sent as text/plain is refused with 415, even though it is valid JSON.
                var text = new HttpRequestMessage (HttpMethod.Post, "/test-service/add") { Content = new StringContent ("{\"x\": 1}", Encoding.UTF8, "text/plain") };
                Assert.Equal (HttpStatusCode.UnsupportedMediaType, Send (http, text).StatusCode);
                // Each body gets 400 with a description. The faults are: unclosed or trailing
                // text, a duplicate or unknown member, a non-object, a missing x, null, a
                // fraction, a value past Int32, a string for a number, a leading zero, a trailing
                // comma and an unknown escape. Exponent forms of whole numbers pass, so 1e0 plus
                // 10E-1 gives 2.
                foreach (var body in new [] {
                    "{\"x\": 1", "{\"x\": 1} 2", "{\"x\": 1, \"x\": 2}", "[1]", "{\"y\": 1}", "{\"x\": 1, \"z\": 1}",
                    "{\"x\": null}", "{\"x\": 1.5}", "{\"x\": 2147483648}", "{\"x\": \"1\"}", "{\"x\": 01}", "{\"x\": 1,}",
                    "{\"x\": \"\\q\"}"
                }) {
                    var response = Send (http, "POST", "/test-service/add", body);
                    Assert.True (response.StatusCode == HttpStatusCode.BadRequest, body + " gave " + response.StatusCode);
                    Assert.NotEmpty (Body (response).GetProperty ("error").GetProperty ("description").GetString ());
                }
                // The server still serves the connection after the mistakes.
                Assert.Equal (2, Value (Send (http, "POST", "/test-service/add", "{\"x\": 1e0, \"y\": 10E-1}")).GetInt32 ());
            }
        }

        [Fact]
        public void PipelinedRequestsAreAnsweredInOrder ()
        {
            using (var server = Server ())
            using (var tcp = new System.Net.Sockets.TcpClient ("127.0.0.1", server.Port)) {
                tcp.ReceiveTimeout = 10000;
                var stream = tcp.GetStream ();
                // The body is plain ASCII, so its length in characters equals the byte count given
                // as Content-Length.
                var body = "{\"x\": 1, \"y\": 2}";
                // The second request has no Host header, and as HTTP/1.0 it closes the connection.
                var requests = "POST /test-service/add HTTP/1.1\r\nHost: localhost\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n" + body +
                    "GET /transport-service/counter HTTP/1.0\r\n\r\n" +
                    "GET /transport-service/counter HTTP/1.1\r\nHost: localhost\r\n\r\n";
                var bytes = Encoding.ASCII.GetBytes (requests);
                stream.Write (bytes, 0, bytes.Length);
                // ReadToEnd returns only once the server closes the connection, so it holds all
                // the responses sent.
                var responses = new System.IO.StreamReader (stream, Encoding.UTF8).ReadToEnd ();
                int first = responses.IndexOf ("HTTP/1.1 200 OK", StringComparison.Ordinal);
                int second = responses.IndexOf ("HTTP/1.1 400 Bad Request", StringComparison.Ordinal);
                // The first response begins the text and carries 3 for 1 + 2; the second is a 400
                // with Connection: close, and no response follows it, so the third request is
                // never answered.
                Assert.True (first == 0 && second > 0, responses);
                Assert.Contains ("{\"value\":3}", responses.Substring (0, second));
                Assert.Contains ("Connection: close", responses.Substring (second));
                Assert.Equal (second, responses.LastIndexOf ("HTTP/1.1", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void JsonValuesCrossTheServerUnchanged ()
        {
            using (var server = Server ())
            using (var http = Client (server)) {
                // The JSON spells the same text with escapes, an escaped slash, uppercase hex and
                // a surrogate pair; the echo must give back exactly the decoded text.
                var text = "quote \" backslash \\ slash / tab \t newline \n control \u0001 \u001f accent \u00e9 emoji \ud83d\ude00";
                var json = "{\"value\": \"quote \\\" backslash \\\\ slash \\/ tab \\t newline \\n control \\u0001 \\u001F accent \u00e9 emoji \\ud83d\\ude00\"}";
                Assert.Equal (text, Value (Send (http, "POST", "/test-service/echo", json)).GetString ());
                // An explicit null and a missing body both reach Echo as null, which comes back as
                // JSON null.
                Assert.Equal (JsonValueKind.Null, Value (Send (http, "POST", "/test-service/echo", "{\"value\": null}")).ValueKind);
                Assert.Equal (JsonValueKind.Null, Value (Send (http, "POST", "/test-service/echo")).ValueKind);
                // Whitespace around tokens is allowed, and 1.0e1 reads as the whole number 10, so
                // -3 + 10 gives 7.
                Assert.Equal (7, Value (Send (http, "POST", "/test-service/add", " {\r\n\t\"x\" : -3 , \"y\":1.0e1 } ")).GetInt32 ());
                // The smallest Int32 is accepted, while 2147483648 is refused in
                // RequestMistakesAreRefusedBeforeTheCall.
                Assert.Equal (-2147483648, Value (Send (http, "POST", "/test-service/add", "{\"x\": -2147483648, \"y\": 0}")).GetInt32 ());
            }
        }

        [Fact]
        public void StructuredValuesCrossAsJson ()
        {
            using (var server = Server ())
            using (var http = Client (server)) {
                // Members may come in any order, and NaN crosses as the string NaN in both
                // directions.
                var parts = "[{\"shape\": \"square_corner\", \"name\": \"tank\", \"mass\": 0.1}, {\"name\": \"nose\", \"mass\": \"NaN\", \"shape\": \"round\"}, " +
                    "{\"name\": \"wing\", \"mass\": -1e-7, \"shape\": \"round\"}]";
                var index = Value (Send (http, "POST", "/transport-service/index", "{\"parts\": " + parts + "}"));
                var tank = index.GetProperty ("tank");
                Assert.Equal ("tank", tank.GetProperty ("name").GetString ());
                Assert.Equal (0.1, tank.GetProperty ("mass").GetDouble ());
                Assert.Equal ("square_corner", tank.GetProperty ("shape").GetString ());
                Assert.Equal ("NaN", index.GetProperty ("nose").GetProperty ("mass").GetString ());
                Assert.Equal (-1e-7, index.GetProperty ("wing").GetProperty ("mass").GetDouble ());
                // Each is refused with 400: an unknown enum name, a missing shape, a double out of
                // range, and an object where a list belongs.
                foreach (var wrong in new [] {
                    "[{\"name\": \"tank\", \"mass\": 1, \"shape\": \"square\"}]",
                    "[{\"name\": \"tank\", \"mass\": 1}]",
                    "[{\"name\": \"tank\", \"mass\": 1e400, \"shape\": \"round\"}]",
                    "{\"name\": \"tank\"}"
                })
                    Assert.Equal (HttpStatusCode.BadRequest, Send (http, "POST", "/transport-service/index", "{\"parts\": " + wrong + "}").StatusCode);
            }
        }

        [Fact]
        public void LargeBodiesWaitingForContinueAreServed ()
        {
            using (var server = Server ())
            // The client sends the body only once the server has said to go on.
            using (var http = Client (server, new SocketsHttpHandler { Expect100ContinueTimeout = TimeSpan.FromMinutes (1) })) {
                // The client waits a full minute for 100 Continue, longer than its 10 second
                // timeout, so this 300000-character body is served only if the server sends 100
                // Continue.
                var text = new string ('x', 300000);
                var request = new HttpRequestMessage (HttpMethod.Post, "/test-service/echo") {
                    Content = new StringContent ("{\"value\": \"" + text + "\"}", Encoding.UTF8, "application/json")
                };
                request.Headers.ExpectContinue = true;
                Assert.Equal (text, Value (Send (http, request)).GetString ());
            }
        }

        [Fact]
        public void HostAndOriginAreChecked ()
        {
            // Two origins are allowed for cross-origin calls.
            using (var server = Server ("http://localhost:8080, https://example.com"))
            using (var http = Client (server)) {
                var path = "/transport-service/counter";
                var port = server.Port;
                // Names that another machine could resolve here are refused, against DNS rebinding.
                Assert.Equal (HttpStatusCode.Forbidden, Send (http, "GET", path, null, "Host", "attacker.example:" + port).StatusCode);
                // Local names, such as localhost and the bracketed IPv6 loopback, pass the Host
                // check.
                Assert.Equal (HttpStatusCode.OK, Send (http, "GET", path, null, "Host", "localhost:" + port).StatusCode);
                Assert.Equal (HttpStatusCode.OK, Send (http, "GET", path, null, "Host", "[::1]:" + port).StatusCode);
                // The server's own origin needs no CORS headers.
                var own = Send (http, "GET", path, null, "Origin", "http://127.0.0.1:" + port);
                Assert.Equal (HttpStatusCode.OK, own.StatusCode);
                // A same-origin request gets no Access-Control-Allow-Origin header.
                Assert.False (own.Headers.Contains ("Access-Control-Allow-Origin"));
                // An origin not on the list is refused with 403, even one that differs only in
                // port, and so is the literal origin null.
                Assert.Equal (HttpStatusCode.Forbidden, Send (http, "GET", path, null, "Origin", "http://localhost:8081").StatusCode);
                Assert.Equal (HttpStatusCode.Forbidden, Send (http, "GET", path, null, "Origin", "null").StatusCode);
                // Matching ignores the case of the host and accepts https's default port 443
                // written out, and the header echoes the origin as it was sent.
                var allowed = Send (http, "GET", path, null, "Origin", "https://EXAMPLE.com:443");
                Assert.Equal (HttpStatusCode.OK, allowed.StatusCode);
                Assert.Equal ("https://EXAMPLE.com:443", allowed.Headers.GetValues ("Access-Control-Allow-Origin").Single ());
                // A preflight from an allowed origin gets 204, with the path's methods and the
                // origin echoed.
                var preflight = Send (http, "OPTIONS", path, null, "Origin", "http://localhost:8080");
                Assert.Equal (HttpStatusCode.NoContent, preflight.StatusCode);
                Assert.Equal ("GET, PUT", preflight.Headers.GetValues ("Access-Control-Allow-Methods").Single ());
                Assert.Equal ("http://localhost:8080", preflight.Headers.GetValues ("Access-Control-Allow-Origin").Single ());
            }
            // With no allowed origins set, an origin other than the server's own is refused.
            using (var server = Server ())
            using (var http = Client (server))
                Assert.Equal (HttpStatusCode.Forbidden, Send (http, "GET", "/transport-service/counter", null, "Origin", "http://localhost:8080").StatusCode);
        }
    }
}
