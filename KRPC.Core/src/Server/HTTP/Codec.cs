/*
 * Converts request values parsed from JSON into protobuf-encoded arguments for procedure calls,
 * and decodes protobuf results back into plain objects for the JSON responder. The constructor
 * indexes each enumeration and struct definition of the given services by "Service.Name", so later
 * encoding and decoding can look them up from a type. Encode walks a value and its type
 * recursively through Write and its helpers. Bad input is reported as a 400 RequestException whose
 * message names the failing part by its "what" path. Decode works the other way through DecodeItem
 * and FromEnumeration. Encoding keeps its depth and buffers on the instance, so one instance must
 * not encode two values at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Google.Protobuf;

namespace KRPC.Server.HTTP
{
    /// <summary>
    /// Converts values between the JSON representation used by the REST API
    /// and the protobuf representation used by the procedure call service.
    /// </summary>
    internal sealed class Codec
    {
        /// <summary>
        /// One zero byte. EncodeItem gives this encoding to a null nullable item, and DecodeItem
        /// reads a leading zero byte back as null.
        /// </summary>
        private static readonly ByteString absent = ByteString.CopyFrom(new byte[1]);
        /// <summary>
        /// Matches JSON number text and captures the integer digits, the fraction digits and the
        /// exponent as groups 1 to 3; IsInteger uses these groups to decide whether text such as
        /// "2.50e1" denotes a whole number.
        /// </summary>
        private static readonly Regex integerPattern = new Regex(@"^-?([0-9]+)(?:\.([0-9]+))?(?:[eE]([+-]?[0-9]+))?$");

        /// <summary>
        /// Nesting level of the Encode call in progress, which is also the index into buffers; a
        /// finally block lowers it again, so a failed encoding leaves it where it was.
        /// </summary>
        int depth;

        /// <summary>
        /// Keys are "Service.Name"; indexer assignment means a later definition with the same key
        /// replaces an earlier one.
        /// </summary>
        readonly Dictionary<string, KRPC.Schema.KRPC.Enumeration> enumerations = new Dictionary<string, KRPC.Schema.KRPC.Enumeration> ();
        readonly Dictionary<string, KRPC.Schema.KRPC.Struct> structs = new Dictionary<string, KRPC.Schema.KRPC.Struct> ();
        /// <summary>
        /// One reusable buffer per nesting depth: an item encoded inside a tuple, list or struct
        /// gets the next buffer, so the outer encoding that is still being written is not
        /// overwritten.
        /// </summary>
        readonly List<Buffer> buffers = new List<Buffer> ();

        public Codec (KRPC.Schema.KRPC.Services services)
        {
            foreach (var service in services.Services_) {
                foreach (var enumeration in service.Enumerations)
                    enumerations [service.Name + "." + enumeration.Name] = enumeration;
                foreach (var structure in service.Structs)
                    structs [service.Name + "." + structure.Name] = structure;
            }
        }

        /// <summary>
        /// Pairs a growable memory stream with a protobuf output stream that writes into it; the
        /// bytes only reach Memory after Stream is flushed.
        /// </summary>
        sealed class Buffer
        {
            internal readonly System.IO.MemoryStream Memory = new System.IO.MemoryStream ();
            internal readonly CodedOutputStream Stream;
            internal Buffer () { Stream = new CodedOutputStream (Memory); }
        }

        /// <summary>
        /// Determine whether a type can be handled by the REST API.
        /// </summary>
        public static bool Supported (KRPC.Schema.KRPC.Type type)
        {
            // These codes carry no JSON value; a Class is allowed unless it is one of the Excluded
            // ones.
            switch (type.Code) {
            case KRPC.Schema.KRPC.Type.Types.TypeCode.None:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Event:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.ProcedureCall:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Stream:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Services:
                return false;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Class:
                return !Excluded (type.Service, type.Name);
            default:
                // Other codes, both scalars and containers, are supported only if all their
                // element types are; scalars have no element types, so All returns true for them.
                return type.Types_.All (Supported);
            }
        }

        /// <summary>
        /// Classes that have no place in the REST API: Expression and Type of the KRPC service.
        /// </summary>
        public static bool Excluded (string service, string name)
        {
            return service == "KRPC" && (name == "Expression" || name == "Type");
        }

        /// <summary>
        /// A readable name for a type.
        /// </summary>
        public static string Name (KRPC.Schema.KRPC.Type type)
        {
            string name;
            // Scalars get short names and named types get "Service.Name". Other codes become the
            // lower-cased code followed by their element names, so a list of nullable sint32 reads
            // "list<int32?>" and a dictionary from string to bool reads "dictionary<string,
            // bool>".
            switch (type.Code) {
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Double:
                name = "double";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Float:
                name = "float";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Sint32:
                name = "int32";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Sint64:
                name = "int64";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Uint32:
                name = "uint32";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Uint64:
                name = "uint64";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Bool:
                name = "bool";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.String:
                name = "string";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Bytes:
                name = "bytes";
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Enumeration:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Struct:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Class:
                name = type.Service + "." + type.Name;
                break;
            default:
                name = type.Code.ToString ().ToLowerInvariant () + "<" +
                    string.Join (", ", type.Types_.Select (Name)) + ">";
                break;
            }
            // The recursion through Name puts the "?" on nullable element types as well as on the
            // outer type.
            return type.Nullable ? name + "?" : name;
        }

        /// <summary>
        /// Encode a value using the protobuf wire format, as an argument to, or a
        /// result of, a procedure call.
        /// </summary>
        public ByteString Encode (object value, KRPC.Schema.KRPC.Type type, string what)
        {
            // A top-level value gets no presence prefix, and because Write rejects null, it cannot
            // be null here even when its type is nullable.
            return Encode (value, type, what, false);
        }

        /// <summary>
        /// If <paramref name="present"/> is true, the encoding is prefixed with a one,
        /// the protocol uses this for nullable values.
        /// </summary>
        ByteString Encode (object value, KRPC.Schema.KRPC.Type type, string what, bool present)
        {
            // A buffer is added the first time encoding reaches this depth; later calls reuse it.
            if (depth == buffers.Count)
                buffers.Add (new Buffer ());
            var buffer = buffers [depth];
            // Clears whatever the previous encoding at this depth left behind.
            buffer.Memory.SetLength (0);
            // Depth is raised before writing, so the nested Encode calls made through EncodeItem
            // take the next buffer and not this one.
            depth++;
            try {
                if (present)
                    buffer.Stream.WriteBool (true);
                Write (buffer.Stream, value, type, what);
                buffer.Stream.Flush ();
            } catch {
                // The failed write may have left bytes inside this buffer's protobuf stream that a
                // later Flush would emit, so the buffer is replaced with a fresh one.
                buffers [depth - 1] = new Buffer ();
                throw;
            } finally {
                depth--;
            }
            // Copies the bytes out because the buffer is reused by the next encoding at this
            // depth; GetBuffer can be longer than the data, hence the explicit length.
            return ByteString.CopyFrom (buffer.Memory.GetBuffer (), 0, (int)buffer.Memory.Length);
        }

        /// <summary>
        /// Encode an object reference as an argument of a procedure call.
        /// </summary>
        public static ByteString EncodeObject (ulong id)
        {
            // The array is sized exactly for the varint of the id, so the result holds only that
            // varint, the same form Write produces for Class values.
            var data = new byte [CodedOutputStream.ComputeUInt64Size (id)];
            var stream = new CodedOutputStream (data);
            stream.WriteUInt64 (id);
            stream.Flush ();
            return ByteString.CopyFrom (data);
        }

        /// <summary>
        /// Encodes one item of a tuple, list, set, dictionary or struct. Null is accepted only for
        /// nullable types and becomes the single zero byte. A non-null nullable value is prefixed
        /// with a true byte ahead of its encoding.
        /// </summary>
        ByteString EncodeItem (object value, KRPC.Schema.KRPC.Type type, string what)
        {
            if (value == null) {
                if (!type.Nullable)
                    throw Invalid (what, "cannot be null");
                return absent;
            }
            return Encode (value, type, what, type.Nullable);
        }

        static RequestException Invalid (string what, string problem)
        {
            // Produces messages such as "x item 1 must be an integer", with the path first and
            // then the problem.
            return new RequestException (400, what + " " + problem);
        }

        void Write (CodedOutputStream stream, object value, KRPC.Schema.KRPC.Type type, string what)
        {
            // Each case below needs a value; nulls of nullable items are handled in EncodeItem
            // before Write is reached.
            if (value == null)
                throw Invalid (what, "cannot be null");
            switch (type.Code) {
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Double:
                stream.WriteDouble (ToDouble (value, what));
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Float:
                // A finite double too large for a float, such as 1e39, becomes infinity on the
                // cast and is rejected. Infinities given as "Infinity" pass through, and so does
                // NaN.
                double number = ToDouble (value, what);
                float @float = (float)number;
                if (float.IsInfinity (@float) && !double.IsInfinity (number))
                    throw Invalid (what, "is out of range for a float");
                stream.WriteFloat (@float);
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Sint32:
                // ToInteger has already checked the bounds passed to it, so the casts in these
                // cases cannot overflow.
                stream.WriteSInt32 ((int)ToInteger (value, int.MinValue, int.MaxValue, what));
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Sint64:
                stream.WriteSInt64 ((long)ToInteger (value, long.MinValue, long.MaxValue, what));
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Uint32:
                stream.WriteUInt32 ((uint)ToInteger (value, 0, uint.MaxValue, what));
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Uint64:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Class:
                // Class values are object ids and are carried as unsigned 64-bit integers, just
                // like uint64.
                stream.WriteUInt64 ((ulong)ToInteger (value, 0, ulong.MaxValue, what));
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Bool:
                // Only a boxed bool passes; numbers and strings such as "true" are refused.
                if (!(value is bool))
                    throw Invalid (what, "must be true or false");
                stream.WriteBool ((bool)value);
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.String:
                stream.WriteString (ToString (value, what));
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Bytes:
                try {
                    // A FormatException from ill-formed base64 is turned into a 400.
                    stream.WriteBytes (ByteString.CopyFrom (Convert.FromBase64String (ToString (value, what))));
                } catch (FormatException) {
                    throw Invalid (what, "must be a base64 string");
                }
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Enumeration:
                // Enumeration values travel as sint32; for a flags enumeration this is the OR of
                // the listed names.
                stream.WriteSInt32 (ToEnumeration (value, type, what));
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Struct:
                WriteStruct (stream, value, type, what);
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Tuple:
                // A tuple must be a JSON array with exactly one item per element type. Each item
                // is encoded separately with its own type and collected into a Tuple message.
                var items = ToList (value, what);
                if (items.Count != type.Types_.Count)
                    throw Invalid (what, "must have " + type.Types_.Count + " items");
                var tuple = new KRPC.Schema.KRPC.Tuple ();
                for (int i = 0; i < items.Count; i++)
                    tuple.Items.Add (EncodeItem (items [i], type.Types_ [i], what + " item " + i));
                tuple.WriteTo (stream);
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.List:
                var list = new KRPC.Schema.KRPC.List ();
                // The label is built once, outside the loop, and shared by every element.
                var element = what + " element";
                foreach (var item in ToList (value, what))
                    list.Items.Add (EncodeItem (item, type.Types_ [0], element));
                list.WriteTo (stream);
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Set:
                var set = new KRPC.Schema.KRPC.Set ();
                var member = what + " element";
                // A set also arrives as a JSON array, and no duplicates are removed here.
                foreach (var item in ToList (value, what))
                    set.Items.Add (EncodeItem (item, type.Types_ [0], member));
                set.WriteTo (stream);
                break;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Dictionary:
                WriteDictionary (stream, value, type, what);
                break;
            default:
                // Reached for codes such as Event, Stream and ProcedureCall, which Supported also
                // reports as unsupported.
                throw Invalid (what, "has a type HTTP cannot carry");
            }
        }

        void WriteStruct (CodedOutputStream stream, object value, KRPC.Schema.KRPC.Type type, string what)
        {
            // Fields arrive as a JSON object keyed by the snake_case form of each field name.
            // Unknown keys and missing keys are both rejected, so the object must name each field.
            var fields = ToObject (value, what);
            // The indexer throws KeyNotFoundException when the struct was not among the services
            // given to the constructor.
            var structure = structs [type.Service + "." + type.Name];
            var names = structure.Fields.Select (x => Utils.Naming.SnakeCase (x.Name)).ToList ();
            foreach (var key in fields.Keys)
                if (!names.Contains (key))
                    throw Invalid (what, "has no field \"" + key + "\"");
            // A struct is encoded as a Tuple of its fields in declaration order; each field goes
            // through EncodeItem, so nullable fields may be null.
            var tuple = new KRPC.Schema.KRPC.Tuple ();
            for (int i = 0; i < names.Count; i++) {
                object field;
                if (!fields.TryGetValue (names [i], out field))
                    throw Invalid (what, "is missing field \"" + names [i] + "\"");
                tuple.Items.Add (EncodeItem (field, structure.Fields [i].Type, what + " field " + names [i]));
            }
            tuple.WriteTo (stream);
        }

        void WriteDictionary (CodedOutputStream stream, object value, KRPC.Schema.KRPC.Type type, string what)
        {
            var keyType = type.Types_ [0];
            var valueType = type.Types_ [1];
            var dictionary = new KRPC.Schema.KRPC.Dictionary ();
            var keyWhat = what + " key";
            var valueWhat = what + " value";
            // JSON object keys can only be strings, so only string-keyed dictionaries take object
            // form, for example {"a": 1}.
            if (keyType.Code == KRPC.Schema.KRPC.Type.Types.TypeCode.String) {
                foreach (var pair in ToObject (value, what))
                    dictionary.Entries.Add (new KRPC.Schema.KRPC.DictionaryEntry {
                        Key = EncodeItem (pair.Key, keyType, keyWhat),
                        Value = EncodeItem (pair.Value, valueType, valueWhat)
                    });
            } else {
                // Other key types take a list of two-item arrays, for example [[1, "x"], [2, "y"]]
                // for a dictionary from uint32 to string.
                foreach (var item in ToList (value, what)) {
                    var pair = item as List<object>;
                    if (pair == null || pair.Count != 2)
                        throw Invalid (what, "must be a list of [key, value] pairs");
                    dictionary.Entries.Add (new KRPC.Schema.KRPC.DictionaryEntry {
                        Key = EncodeItem (pair [0], keyType, keyWhat),
                        Value = EncodeItem (pair [1], valueType, valueWhat)
                    });
                }
            }
            dictionary.WriteTo (stream);
        }

        static string ToString (object value, string what)
        {
            // These helpers use "as" casts, so only these exact runtime types pass; anything else,
            // null included, is a 400.
            var result = value as string;
            if (result == null)
                throw Invalid (what, "must be a string");
            return result;
        }

        static List<object> ToList (object value, string what)
        {
            var result = value as List<object>;
            if (result == null)
                throw Invalid (what, "must be a list");
            return result;
        }

        static Dictionary<string, object> ToObject (object value, string what)
        {
            var result = value as Dictionary<string, object>;
            if (result == null)
                throw Invalid (what, "must be an object");
            return result;
        }

        /// <summary>
        /// Accepts only a JsonNumber and checks it against the inclusive bounds. Plain integers
        /// that fit a long take the fast path. Other forms go through the regex and IsInteger and
        /// then decimal parsing: "1e3" fails long.TryParse, IsInteger finds fraction -3, and
        /// decimal parsing gives 1000. 18446744073709551615 for uint64 takes the same route.
        /// </summary>
        static decimal ToInteger (object value, decimal minimum, decimal maximum, string what)
        {
            var number = value as JsonNumber;
            var text = number == null ? null : number.Text;
            long fast;
            if (text != null && long.TryParse (text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out fast)) {
                // The long is widened exactly to decimal for these comparisons.
                if (fast < minimum || fast > maximum)
                    throw Invalid (what, "is out of range");
                return fast;
            }
            Match match = text == null ? null : integerPattern.Match (text);
            // Non-numbers and numbers with a non-zero fraction, such as 2.5, are reported as not
            // integers rather than as out of range.
            if (match == null || !match.Success || !IsInteger (match))
                throw Invalid (what, "must be an integer");
            decimal integer;
            // decimal.TryParse fails for magnitudes beyond decimal's range, such as "1e40", and
            // this is reported as out of range.
            if (!decimal.TryParse (text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out integer) || integer < minimum || integer > maximum)
                throw Invalid (what, "is out of range");
            return integer;
        }

        /// <summary>
        /// Whether a number in JSON syntax is written as an integer, taking the
        /// exponent into account.
        /// </summary>
        static bool IsInteger (Match match)
        {
            // digits joins the integer and fraction digits, and fraction is how many of them stay
            // after the decimal point once the exponent has moved it. For "1.50e1", digits is
            // "150", the exponent is 1 and fraction is 1, so only the final "0" is checked and the
            // result is true. "12e-1" gives fraction 1 and checks "2", so it is false.
            string digits = match.Groups [1].Value + match.Groups [2].Value;
            long exponent = 0;
            if (match.Groups [3].Success
                && !long.TryParse (match.Groups [3].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent))
                // The exponent overflowed, so it is far out of range.
                exponent = match.Groups [3].Value.StartsWith ("-", StringComparison.Ordinal) ? long.MinValue >> 1 : long.MaxValue >> 1;
            // Halving long's extremes for an overflowed exponent keeps this subtraction from
            // overflowing. A huge fraction then drives start to zero, so every digit is checked.
            long fraction = match.Groups [2].Value.Length - exponent;
            if (fraction <= 0)
                return true;
            // Any digits left after the decimal point must all be zero.
            long start = Math.Max (0, digits.Length - fraction);
            // start is clipped at zero when fraction exceeds the digit count: "5e-3" gives digits
            // "5", fraction 3 and start 0, and the '5' makes it false.
            for (int i = (int)start; i < digits.Length; i++)
                if (digits [i] != '0')
                    return false;
            return true;
        }

        /// <summary>
        /// JSON numbers are parsed with the invariant culture. A literal too large for a double,
        /// like 1e400, either fails to parse or parses to infinity, and both are rejected. JSON has
        /// no literals for non-finite values, so they can only be given as the exact strings "NaN",
        /// "Infinity" and "-Infinity".
        /// </summary>
        static double ToDouble (object value, string what)
        {
            var number = value as JsonNumber;
            if (number != null) {
                double result;
                if (!double.TryParse (number.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) || double.IsInfinity (result))
                    throw Invalid (what, "is out of range for a double");
                return result;
            }
            switch (value as string) {
            case "NaN":
                return double.NaN;
            case "Infinity":
                return double.PositiveInfinity;
            case "-Infinity":
                return double.NegativeInfinity;
            default:
                throw Invalid (what, "must be a number");
            }
        }

        /// <summary>
        /// A non-flags enumeration takes one snake_case name. A flags enumeration takes a list of
        /// names OR'ed together, so ["a", "c"] with values 1 and 4 gives 5, and an empty list gives
        /// 0. An unknown enumeration type makes the indexer throw.
        /// </summary>
        int ToEnumeration (object value, KRPC.Schema.KRPC.Type type, string what)
        {
            var enumeration = enumerations [type.Service + "." + type.Name];
            if (!enumeration.Flags)
                return EnumerationValue (enumeration, ToString (value, what), what);
            int flags = 0;
            foreach (var item in ToList (value, what))
                flags |= EnumerationValue (enumeration, ToString (item, what), what);
            return flags;
        }

        /// <summary>
        /// Searches the declared values in order for a case-sensitive match on the snake_case name;
        /// the error lists every accepted name.
        /// </summary>
        static int EnumerationValue (KRPC.Schema.KRPC.Enumeration definition, string name, string what)
        {
            foreach (var value in definition.Values)
                if (Utils.Naming.SnakeCase (value.Name) == name)
                    return value.Value;
            throw Invalid (what, "must be one of " + string.Join (", ", definition.Values.Select (
                x => Utils.Naming.SnakeCase (x.Name))));
        }

        /// <summary>
        /// Decode a value, returning it in an intermediate representation that
        /// the JSON responder can serialize: null, bool, numbers, string,
        /// List&lt;object&gt; and List&lt;KeyValuePair&lt;string, object&gt;&gt;.
        /// The last is used for structures and for dictionaries indexed by strings;
        /// other dictionaries become lists of [key, value] pairs.
        /// </summary>
        public object Decode (ByteString value, KRPC.Schema.KRPC.Type type)
        {
            // Scalar cases read from one array copy of the value, while composite cases parse the
            // original ByteString into their schema message. Bytes come back as a base64 string,
            // the inverse of the Write case.
            var stream = new CodedInputStream (value.ToByteArray ());
            switch (type.Code) {
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Double:
                return stream.ReadDouble ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Float:
                return stream.ReadFloat ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Sint32:
                return stream.ReadSInt32 ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Sint64:
                return stream.ReadSInt64 ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Uint32:
                return stream.ReadUInt32 ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Uint64:
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Class:
                return stream.ReadUInt64 ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Bool:
                return stream.ReadBool ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.String:
                return stream.ReadString ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Bytes:
                return Convert.ToBase64String (stream.ReadBytes ().ToByteArray ());
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Enumeration:
                return FromEnumeration (stream.ReadSInt32 (), type);
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Struct:
                var structure = structs [type.Service + "." + type.Name];
                // Struct fields are matched to the definition by position, the same order
                // WriteStruct uses, and each is named by its snake_case name.
                var fields = KRPC.Schema.KRPC.Tuple.Parser.ParseFrom (value).Items;
                var result = new List<KeyValuePair<string, object>> ();
                for (int i = 0; i < structure.Fields.Count; i++) {
                    var field = structure.Fields [i];
                    result.Add (new KeyValuePair<string, object> (
                        Utils.Naming.SnakeCase (field.Name), DecodeItem (fields [i], field.Type)));
                }
                return result;
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Tuple:
                // Each tuple item is decoded with the element type at its own index.
                var tuple = KRPC.Schema.KRPC.Tuple.Parser.ParseFrom (value).Items;
                return tuple.Select ((x, i) => DecodeItem (x, type.Types_ [i])).ToList<object> ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.List:
                return KRPC.Schema.KRPC.List.Parser.ParseFrom (value).Items.Select (
                    x => DecodeItem (x, type.Types_ [0])).ToList<object> ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Set:
                return KRPC.Schema.KRPC.Set.Parser.ParseFrom (value).Items.Select (
                    x => DecodeItem (x, type.Types_ [0])).ToList<object> ();
            case KRPC.Schema.KRPC.Type.Types.TypeCode.Dictionary:
                var entries = KRPC.Schema.KRPC.Dictionary.Parser.ParseFrom (value).Entries;
                // Mirrors WriteDictionary: string keys give key/value pairs that serialize as a
                // JSON object, and other keys give two-item lists.
                if (type.Types_ [0].Code == KRPC.Schema.KRPC.Type.Types.TypeCode.String)
                    return entries.Select (x => new KeyValuePair<string, object> (
                        (string)DecodeItem (x.Key, type.Types_ [0]), DecodeItem (x.Value, type.Types_ [1]))).ToList ();
                return entries.Select (x => (object)new List<object> {
                    DecodeItem (x.Key, type.Types_ [0]),
                    DecodeItem (x.Value, type.Types_ [1])
                }).ToList<object> ();
            default:
                throw new ArgumentException ("No JSON form for " + Name (type));
            }
        }

        object DecodeItem (ByteString value, KRPC.Schema.KRPC.Type type)
        {
            // The inverse of EncodeItem; an empty value is also read as null.
            if (!type.Nullable)
                return Decode (value, type);
            // Nullable values are prefixed with their presence byte.
            if (value.Length == 0 || value [0] == 0)
                return null;
            // Drops the one-byte presence prefix before decoding the rest.
            var bytes = value.ToByteArray ();
            return Decode (ByteString.CopyFrom (bytes, 1, bytes.Length - 1), type);
        }

        object FromEnumeration (int value, KRPC.Schema.KRPC.Type type)
        {
            // A non-flags value maps back to one snake_case name, and a value with no declared
            // name throws.
            var enumeration = enumerations [type.Service + "." + type.Name];
            if (!enumeration.Flags) {
                foreach (var candidate in enumeration.Values)
                    if (candidate.Value == value)
                        return Utils.Naming.SnakeCase (candidate.Name);
                throw NoName (value, type);
            }
            // Resolve flags with the single-bit values first, then with any other
            // named value that covers bits not yet resolved.
            var names = new List<object> ();
            // resolved collects the bits already explained by names in the list. Take A=1, B=2,
            // AC=5 and value 7: the first pass adds a and b, giving 3, and the second adds ac
            // because it covers the unresolved 4, giving [a, b, ac].
            int resolved = 0;
            // Each single-bit value, in declaration order.
            foreach (var candidate in enumeration.Values) {
                int bits = candidate.Value;
                if (bits != 0 && (bits & (bits - 1)) == 0 && (value & bits) == bits) {
                    names.Add (Utils.Naming.SnakeCase (candidate.Name));
                    resolved |= bits;
                }
            }
            // Any other named value contained in the value that adds bits not yet resolved.
            foreach (var candidate in enumeration.Values) {
                int bits = candidate.Value;
                // Stops as soon as every bit of the value has a name.
                if ((value & ~resolved) == 0)
                    break;
                if (bits != 0 && (value & bits) == bits && (bits & ~resolved) != 0) {
                    names.Add (Utils.Naming.SnakeCase (candidate.Name));
                    resolved |= bits;
                }
            }
            // Bits that no declared name covers, such as 8 in that example, leave resolved short
            // of the value and throw. A value of 0 gives an empty list, because zero-valued names
            // are never picked.
            if (resolved != value)
                throw NoName (value, type);
            return names;
        }

        static InvalidOperationException NoName (int value, KRPC.Schema.KRPC.Type type)
        {
            return new InvalidOperationException (type.Service + "." + type.Name +
                " has no name for " + value.ToString (CultureInfo.InvariantCulture));
        }
    }
}
