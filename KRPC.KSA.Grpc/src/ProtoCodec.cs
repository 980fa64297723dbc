/*
 * Maps kRPC procedure signatures onto plain protocol buffer messages: parameter i of a call is
 * read from field i+1 of the request, and the return value is written as field 1 of the response.
 * IsSupported screens a signature for types this mapping can express. DecodeRequest splits the
 * bytes into raw fields with ReadFields, then Decode and DecodeElement turn them, guided by each
 * TypeSpec, into scalars, collections, tuples, structs and object references held in ObjectStore.
 * EncodeResponse goes the other way through WriteField, WriteElement, WriteRepeated and
 * WriteVarint. Both directions share one lazily built table of struct signatures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using KRPC.Service;
using KRPC.Service.Scanner;
using ArgumentMessage = KRPC.Service.Messages.Argument;
using ProcedureCallMessage = KRPC.Service.Messages.ProcedureCall;
using Request = KRPC.Service.Messages.Request;

namespace KRPC.KSA.Grpc
{
    internal static class ProtoCodec
    {
        /// <summary>
        /// The structs of all registered services, indexed by their underlying type (as used to create
        /// the kRPC type specifications of their fields).
        /// </summary>
        static readonly Lazy<Dictionary<Type, StructSignature>> structs =
            new Lazy<Dictionary<Type, StructSignature>> (() => Services.Instance.Signatures.Values
                .SelectMany (x => x.Structs.Values).ToDictionary (x => x.UnderlyingType));

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered struct type; IsSupported checks
        /// ContainsKey first, so only screened specs should reach here.
        /// </summary>
        static StructSignature Struct (TypeSpec spec) => structs.Value [spec.Type];

        /// <summary>
        /// Struct fields are matched to properties of the underlying type by field name through
        /// reflection.
        /// </summary>
        static System.Reflection.PropertyInfo Property (StructSignature signature, StructFieldSignature field) =>
            signature.UnderlyingType.GetProperty (field.Name);

        /// <summary>
        /// One undecoded field occurrence: varint and fixed-width values are kept in Number (a
        /// Fixed32 value in its low 32 bits), while length-delimited payloads are kept in Bytes.
        /// </summary>
        readonly struct Raw
        {
            public Raw (WireFormat.WireType wireType, ulong number, ByteString bytes)
            {
                WireType = wireType;
                Number = number;
                Bytes = bytes;
            }

            public WireFormat.WireType WireType { get; }
            public ulong Number { get; }
            public ByteString Bytes { get; }
        }

        /// <summary>
        /// Determine whether a procedure can be represented in protocol buffers, recording
        /// the reason it can not be.
        /// </summary>
        public static bool IsSupported (ProcedureSignature procedure, out string reason)
        {
            // Parameters are checked in order, so reason names the first unsupported one; the
            // return type is checked only after every parameter passes.
            foreach (var parameter in procedure.Parameters) {
                if (!IsSupported (parameter.Spec, topLevel: true)) {
                    reason = $"parameter {parameter.Name} has type {parameter.Spec.Type}";
                    return false;
                }
            }
            if (procedure.HasReturnType && !IsSupported (procedure.ReturnSpec, topLevel: true)) {
                reason = $"returns {procedure.ReturnSpec.Type}";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// topLevel is true for a whole parameter, return value or struct field, where an absent
        /// field can stand for null; elements of tuples, lists and maps have no such absence, so
        /// they must not be nullable.
        /// </summary>
        static bool IsSupported (TypeSpec spec, bool topLevel)
        {
            switch (spec.Kind) {
            case TypeKind.Enum:
            case TypeKind.Double:
            case TypeKind.Float:
            case TypeKind.SInt32:
            case TypeKind.SInt64:
            case TypeKind.UInt32:
            case TypeKind.UInt64:
            case TypeKind.Bool:
            case TypeKind.String:
            case TypeKind.Bytes:
                // A nullable scalar is allowed only at top level, where Decode returns null for a
                // missing field.
                return topLevel || !spec.Nullable;
            case TypeKind.Class:
                // Class values are always sent as an object id message, and id 0 already means
                // null, so nullability needs no check.
                return true;
            case TypeKind.Tuple:
                // Decode never returns null for a tuple, so a nullable tuple is rejected, and its
                // items are checked as nested (topLevel false).
                return !spec.Nullable && spec.Types.All(x => IsSupported(x, false));
            case TypeKind.Struct:
                // Struct fields are checked as top level because each one is a field of its own
                // message and can be absent.
                return (topLevel || !spec.Nullable) && structs.Value.ContainsKey (spec.Type) &&
                       Struct (spec).Fields.All (x => IsSupported (x.Spec, topLevel: true));
            case TypeKind.List:
            case TypeKind.Set:
                // A repeated field cannot directly hold another repeated field or map, so elements
                // must be non-container types.
                return !spec.Nullable && IsElement (spec.Types [0]);
            case TypeKind.Dictionary:
                return !spec.Nullable && IsMapKey (spec.Types [0]) && IsElement (spec.Types [1]);
            default:
                return false;
            }
        }

        /// <summary>
        /// A container element must be a non-container that passes the nested (topLevel false)
        /// check.
        /// </summary>
        static bool IsElement (TypeSpec spec) => !IsContainer (spec) && IsSupported (spec, false);

        static bool IsContainer (TypeSpec spec) =>
            spec.Kind == TypeKind.List || spec.Kind == TypeKind.Set || spec.Kind == TypeKind.Dictionary;

        /// <summary>
        /// Only integral, bool and string kinds may be keys, matching the protocol buffer map
        /// rules; floating point, enum, bytes and message keys are refused.
        /// </summary>
        static bool IsMapKey (TypeSpec spec) {
            switch (spec.Kind) {
            case TypeKind.SInt32:
            case TypeKind.SInt64:
            case TypeKind.UInt32:
            case TypeKind.UInt64:
            case TypeKind.Bool:
            case TypeKind.String:
                return !spec.Nullable;
            default:
                return false;
            }
        }

        /// <summary>
        /// These kinds are written as packed runs by WriteRepeated and accepted in packed form by
        /// DecodeList.
        /// </summary>
        static bool IsPackable (TypeSpec spec)
        {
            switch (spec.Kind) {
            case TypeKind.Double:
            case TypeKind.Float:
            case TypeKind.SInt32:
            case TypeKind.SInt64:
            case TypeKind.UInt32:
            case TypeKind.UInt64:
            case TypeKind.Bool:
            case TypeKind.Enum:
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// Decode a procedure call from a protocol buffer message.
        /// </summary>
        public static Request DecodeRequest (ProcedureSignature procedure, byte [] message)
        {
            // The whole message is split into fields up front, so each parameter can look up its
            // field by number.
            var fields = ReadFields (ByteString.CopyFrom (message));
            // The service name is the qualified name without the trailing "." and procedure name:
            // for "Svc.Proc" with Name "Proc", length 8 - 4 - 1 = 3 gives "Svc".
            var service = procedure.FullyQualifiedName.Substring (0, procedure.FullyQualifiedName.Length - procedure.Name.Length - 1);
            var call = new ProcedureCallMessage (service, procedure.Name);
            call.CachedSignature = procedure;
            for (var i = 0; i < procedure.Parameters.Count; i++) {
                // Parameter i is field i+1; a missing field with a declared default leaves the
                // argument out of the call entirely.
                if (!fields.TryGetValue (i + 1, out var raws)) {
                    if (procedure.Parameters [i].HasDefaultValue)
                        continue;
                    // A missing field without a default still yields an argument: Decode turns
                    // null into null, an empty collection or the zero value.
                    raws = null;
                }
                var spec = procedure.Parameters [i].Spec;
                call.Arguments.Add (new ArgumentMessage ((uint)i, Decode (spec, raws)));
            }
            // Every decoded request carries exactly one call.
            return new Request { Calls = { call } };
        }

        /// <summary>
        /// Encode the result of a procedure call as a protocol buffer message.
        /// </summary>
        public static byte [] EncodeResponse (ProcedureSignature procedure, object value)
        {
            // A procedure with no return type answers with an empty message.
            if (!procedure.HasReturnType)
                return Array.Empty<byte> ();
            // A null return value writes nothing, so the response is empty and reads back as field
            // 1 absent.
            return Message (output => WriteField (output, 1, value, procedure.ReturnSpec));
        }

        /// <summary>
        /// Serializes into memory; the Flush is required because CodedOutputStream buffers, and
        /// without it stream.ToArray would miss the tail.
        /// </summary>
        static byte [] Message (Action<CodedOutputStream> write)
        {
            var stream = new System.IO.MemoryStream ();
            var output = new CodedOutputStream (stream);
            write (output);
            output.Flush ();
            return stream.ToArray ();
        }

        /// <summary>
        /// A nested message is fully serialized first so its byte length is known, then written as
        /// a length-delimited field.
        /// </summary>
        static void WriteMessageField (CodedOutputStream output, int field, Action<CodedOutputStream> write)
        {
            output.WriteTag (field, WireFormat.WireType.LengthDelimited);
            output.WriteBytes (ByteString.CopyFrom (Message (write)));
        }

        static void WriteField (CodedOutputStream output, int field, object value, TypeSpec spec)
        {
            // Null is encoded by leaving the field out, which Decode reads back as null, an empty
            // collection or the zero value.
            if (value == null)
                return;
            switch (spec.Kind) {
            case TypeKind.List:
            case TypeKind.Set:
                WriteRepeated (output, field, (IEnumerable)value, spec.Types [0]);
                break;
            case TypeKind.Dictionary:
                // Each map entry becomes its own length-delimited message with the key in field 1
                // and the value in field 2, all repeated under the same outer field number.
                foreach (DictionaryEntry entry in (IDictionary)value) {
                    WriteMessageField (output, field, message => {
                        WriteField (message, 1, entry.Key, spec.Types [0]);
                        WriteElement (message, 2, entry.Value, spec.Types [1]);
                    });
                }
                break;
            default:
                WriteElement (output, field, value, spec);
                break;
            }
        }

        /// <summary>
        /// Writes a single tagged value; containers never reach here because WriteField and
        /// WriteRepeated handle them first.
        /// </summary>
        static void WriteElement (CodedOutputStream output, int field, object value, TypeSpec spec)
        {
            switch (spec.Kind) {
            case TypeKind.Double:
                output.WriteTag (field, WireFormat.WireType.Fixed64);
                output.WriteDouble ((double)value);
                break;
            case TypeKind.Float:
                output.WriteTag (field, WireFormat.WireType.Fixed32);
                output.WriteFloat ((float)value);
                break;
            case TypeKind.String:
                output.WriteTag (field, WireFormat.WireType.LengthDelimited);
                output.WriteString ((string)value);
                break;
            case TypeKind.Bytes:
                output.WriteTag (field, WireFormat.WireType.LengthDelimited);
                output.WriteBytes (ByteString.CopyFrom ((byte [])value));
                break;
            case TypeKind.Class: {
                // Registers the object and sends its id in field 1 of a nested message; for a null
                // value the message stays empty, and id 0 reads back as null.
                var id = value == null ? 0UL : ObjectStore.Instance.AddInstance (value);
                WriteMessageField (output, field, message => {
                    if (id != 0UL) {
                        message.WriteTag (1, WireFormat.WireType.Varint);
                        message.WriteUInt64 (id);
                    }
                });
                break;
            }
            case TypeKind.Tuple: {
                var tuple = (ITuple)value;
                WriteMessageField (output, field, message => {
                    // Tuple item i goes in field i+1, the same numbering DecodeElement reads back.
                    for (var i = 0; i < spec.Types.Count; i++)
                        WriteField (message, i + 1, tuple [i], spec.Types [i]);
                });
                break;
            }
            case TypeKind.Struct: {
                var signature = Struct (spec);
                WriteMessageField (output, field, message => {
                    for (var i = 0; i < signature.Fields.Count; i++) {
                        var fieldSignature = signature.Fields [i];
                        var property = Property (signature, fieldSignature);
                        // Struct fields are numbered by their position in the signature, so both
                        // directions depend on the same Fields order.
                        WriteField (message, i + 1, property.GetValue (value), fieldSignature.Spec);
                    }
                });
                break;
            }
            default:
                // Every remaining kind (integers, bool, enum) is varint-encoded; WriteVarint
                // throws for anything else.
                output.WriteTag (field, WireFormat.WireType.Varint);
                WriteVarint (output, value, spec);
                break;
            }
        }

        static void WriteVarint (CodedOutputStream output, object value, TypeSpec spec)
        {
            switch (spec.Kind) {
            case TypeKind.SInt32:
                // Zigzag mapping
                output.WriteSInt32 ((int)value);
                break;
            case TypeKind.SInt64:
                output.WriteSInt64 ((long)value);
                break;
            case TypeKind.UInt32:
                output.WriteUInt32 ((uint)value);
                break;
            case TypeKind.UInt64:
                output.WriteUInt64 ((ulong)value);
                break;
            case TypeKind.Bool:
                output.WriteBool ((bool)value);
                break;
            case TypeKind.Enum:
                // The enum value is converted to int before encoding; an enum value outside the
                // int range makes Convert.ToInt32 throw OverflowException.
                output.WriteEnum (Convert.ToInt32 (value, System.Globalization.CultureInfo.InvariantCulture));
                break;
            default:
                throw new ArgumentException ($"{spec.Type} has no typed form");
            }
        }

        static void WriteRepeated (CodedOutputStream output, int field, IEnumerable items, TypeSpec spec)
        {
            // Packable items go in one length-delimited field holding untagged values back to
            // back: doubles and floats at fixed width, the rest as varints. An empty collection
            // still writes a zero-length field here.
            if (IsPackable (spec)) {
                WriteMessageField (output, field, packed => {
                    foreach (var item in items) {
                        switch (spec.Kind) {
                        case TypeKind.Double:
                            packed.WriteDouble ((double)item);
                            break;
                        case TypeKind.Float:
                            packed.WriteFloat ((float)item);
                            break;
                        default:
                            WriteVarint (packed, item, spec);
                            break;
                        }
                    }
                });
            } else {
                // Strings, bytes and message kinds repeat the field once per item; an empty
                // collection writes nothing, which also decodes as empty.
                foreach (var item in items)
                    WriteElement (output, field, item, spec);
            }
        }

        /// <summary>
        /// Groups every field occurrence by field number in arrival order, so repeated fields
        /// collect all their values and singular fields can take the last one.
        /// </summary>
        static Dictionary<int, List<Raw>> ReadFields (ByteString message)
        {
            var fields = new Dictionary<int, List<Raw>> ();
            var input = message.CreateCodedInput ();
            uint tag;
            // ReadTag returns 0 at the end of input, which ends the loop.
            while ((tag = input.ReadTag ()) != 0u) {
                var wireType = WireFormat.GetTagWireType (tag);
                Raw raw;
                switch (wireType) {
                case WireFormat.WireType.Varint:
                    raw = new Raw (wireType, input.ReadUInt64 (), null);
                    break;
                case WireFormat.WireType.Fixed64:
                    raw = new Raw (wireType, input.ReadFixed64 (), null);
                    break;
                case WireFormat.WireType.Fixed32:
                    raw = new Raw (wireType, input.ReadFixed32 (), null);
                    break;
                case WireFormat.WireType.LengthDelimited:
                    raw = new Raw (wireType, 0UL, input.ReadBytes ());
                    break;
                default:
                    // Other wire types (the group markers) are skipped and not recorded.
                    input.SkipLastField ();
                    continue;
                }
                var field = WireFormat.GetTagFieldNumber (tag);
                if (!fields.TryGetValue (field, out var list))
                    fields [field] = list = new List<Raw> ();
                list.Add (raw);
            }
            return fields;
        }

        /// <summary>
        /// Returns null for an absent field, which Decode treats the same as an empty list.
        /// </summary>
        static List<Raw> Field (Dictionary<int, List<Raw>> fields, int field) =>
            fields.TryGetValue (field, out var raws) ? raws : null;

        static object Decode (TypeSpec spec, List<Raw> raws)
        {
            switch (spec.Kind) {
            case TypeKind.List:
                return DecodeList (spec, raws, typeof (List<>));
            case TypeKind.Set:
                return DecodeList (spec, raws, typeof (HashSet<>));
            case TypeKind.Dictionary:
                return DecodeDictionary (spec, raws);
            default:
                // An absent field gives null only for nullable non-tuple kinds; otherwise it
                // decodes the zero-valued Raw from Default, for example 0, "" or a struct with
                // default fields.
                if (raws == null || raws.Count == 0) {
                    if (spec.Nullable && spec.Kind != TypeKind.Tuple)
                        return null;
                    return DecodeElement (spec, Default (spec));
                }
                // When a singular field appears more than once, the last occurrence wins, as
                // protocol buffers specify.
                return DecodeElement (spec, raws [raws.Count - 1]);
            }
        }

        /// <summary>
        /// The value of a field with no presence - e.g. absent from the message.
        /// </summary>
        static Raw Default (TypeSpec spec)
        {
            // Each default carries the wire type DecodeElement expects for that kind, so Expect
            // passes.
            switch (spec.Kind) {
            case TypeKind.Double:
                return new Raw (WireFormat.WireType.Fixed64, 0UL, null);
            case TypeKind.Float:
                return new Raw (WireFormat.WireType.Fixed32, 0UL, null);
            case TypeKind.String:
            case TypeKind.Bytes:
            case TypeKind.Class:
            case TypeKind.Tuple:
            case TypeKind.Struct:
                // An empty payload decodes to "", an empty byte array, a null object (no id), a
                // tuple of defaults or a struct of defaults.
                return new Raw (WireFormat.WireType.LengthDelimited, 0UL, ByteString.Empty);
            default:
                return new Raw (WireFormat.WireType.Varint, 0UL, null);
            }
        }

        static object DecodeElement (TypeSpec spec, Raw raw)
        {
            switch (spec.Kind) {
            case TypeKind.Double:
                Expect (raw, WireFormat.WireType.Fixed64, spec);
                // The fixed 64 bits are reinterpreted directly as the IEEE double.
                return BitConverter.Int64BitsToDouble ((long)raw.Number);
            case TypeKind.Float:
                Expect (raw, WireFormat.WireType.Fixed32, spec);
                return BitConverter.Int32BitsToSingle ((int)raw.Number);
            case TypeKind.SInt32:
                Expect (raw, WireFormat.WireType.Varint, spec);
                // Zigzag decode: 3 gives (3 >> 1) ^ -(3 & 1) = 1 ^ -1 = -2, and 4 gives 2 ^ 0 = 2.
                return (int)((uint)raw.Number >> 1) ^ -(int)(raw.Number & 1);
            case TypeKind.SInt64:
                Expect (raw, WireFormat.WireType.Varint, spec);
                return (long)(raw.Number >> 1) ^ -(long)(raw.Number & 1);
            case TypeKind.UInt32:
                Expect (raw, WireFormat.WireType.Varint, spec);
                // Only the low 32 bits of the varint are kept.
                return (uint)raw.Number;
            case TypeKind.UInt64:
                Expect (raw, WireFormat.WireType.Varint, spec);
                return raw.Number;
            case TypeKind.Bool:
                Expect (raw, WireFormat.WireType.Varint, spec);
                return raw.Number != 0UL;
            case TypeKind.Enum:
                Expect (raw, WireFormat.WireType.Varint, spec);
                // The varint is cast to int before Enum.ToObject builds a value of the declared
                // enum type.
                return Enum.ToObject (spec.Type, (int)raw.Number);
            case TypeKind.String:
                Expect (raw, WireFormat.WireType.LengthDelimited, spec);
                return raw.Bytes.ToStringUtf8 ();
            case TypeKind.Bytes:
                Expect (raw, WireFormat.WireType.LengthDelimited, spec);
                return raw.Bytes.ToByteArray ();
            case TypeKind.Class: {
                Expect (raw, WireFormat.WireType.LengthDelimited, spec);
                var fields = ReadFields (raw.Bytes);
                var field = Field (fields, 1);
                // The last occurrence of field 1 is the object id; an absent field or id 0 decodes
                // as null.
                var id = field == null ? 0UL : field [field.Count - 1].Number;
                return id == 0UL ? null : ObjectStore.Instance.GetInstance (id);
            }
            case TypeKind.Tuple: {
                Expect (raw, WireFormat.WireType.LengthDelimited, spec);
                var fields = ReadFields (raw.Bytes);
                // Item types come from DeclaredType and feed the generic tuple type and its
                // constructor, for example three items select System.Tuple`3.
                var types = spec.Types.Select (x => x.DeclaredType).ToArray ();
                var values = new object [types.Length];
                for (var i = 0; i < types.Length; i++)
                    values [i] = Decode (spec.Types [i], Field (fields, i + 1));
                return Type.GetType ("System.Tuple`" + types.Length.ToString ()).MakeGenericType (types)
                    .GetConstructor (types).Invoke (values);
            }
            case TypeKind.Struct: {
                Expect (raw, WireFormat.WireType.LengthDelimited, spec);
                var fields = ReadFields (raw.Bytes);
                var signature = Struct (spec);
                // The struct is created through its parameterless constructor, and every field is
                // then set, with absent fields getting their decoded defaults.
                var instance = Activator.CreateInstance (signature.UnderlyingType);
                for (var i = 0; i < signature.Fields.Count; i++) {
                    var fieldSignature = signature.Fields [i];
                    Property (signature, fieldSignature).SetValue (instance,
                        Decode (fieldSignature.Spec, Field (fields, i + 1)));
                }
                return instance;
            }
            default:
                throw new ArgumentException ($"{spec.Type} has no typed form");
            }
        }

        static void Expect (Raw raw, WireFormat.WireType wireType, TypeSpec spec)
        {
            // Any mismatch between the received wire type and the kind's expected one fails the
            // whole decode with ArgumentException.
            if (raw.WireType != wireType)
                throw new ArgumentException ($"Wire type {raw.WireType} is not a {spec.Type}");
        }

        static object DecodeList (TypeSpec spec, List<Raw> raws, Type collectionType)
        {
            var element = spec.Types [0];
            // Builds a List<T> or HashSet<T> of the element's declared type; Add is called through
            // reflection, so duplicate items simply collapse in a set.
            var list = Activator.CreateInstance (collectionType.MakeGenericType (element.DeclaredType));
            var add = list.GetType ().GetMethod ("Add");
            // An absent field gives an empty collection, never null, which matches IsSupported
            // refusing nullable containers.
            if (raws == null)
                return list;
            foreach (var raw in raws) {
                // A length-delimited occurrence of a packable element is a packed run and is read
                // value by value to its end; packed and unpacked occurrences may be mixed in one
                // field.
                if (IsPackable (element) && raw.WireType == WireFormat.WireType.LengthDelimited) {
                    var input = raw.Bytes.CreateCodedInput ();
                    while (!input.IsAtEnd) {
                        Raw packed;
                        if (element.Kind == TypeKind.Double)
                            packed = new Raw (WireFormat.WireType.Fixed64, input.ReadFixed64 (), null);
                        else if (element.Kind == TypeKind.Float)
                            packed = new Raw (WireFormat.WireType.Fixed32, input.ReadFixed32 (), null);
                        else
                            packed = new Raw (WireFormat.WireType.Varint, input.ReadUInt64 (), null);
                        add.Invoke (list, new [] { DecodeElement (element, packed) });
                    }
                } else {
                    add.Invoke (list, new [] { DecodeElement (element, raw) });
                }
            }
            return list;
        }

        static object DecodeDictionary (TypeSpec spec, List<Raw> raws)
        {
            var keyType = spec.Types [0];
            var valueType = spec.Types [1];
            var dictionary = (IDictionary)Activator.CreateInstance (
                typeof (Dictionary<,>).MakeGenericType (keyType.DeclaredType, valueType.DeclaredType));
            if (raws == null)
                return dictionary;
            foreach (var raw in raws) {
                Expect (raw, WireFormat.WireType.LengthDelimited, spec);
                var fields = ReadFields (raw.Bytes);
                // Entries are read from fields 1 and 2, each defaulting when absent; a repeated
                // key overwrites the earlier value through the indexer.
                dictionary [Decode (keyType, Field (fields, 1))] = Decode (valueType, Field (fields, 2));
            }
            return dictionary;
        }
    }
}
