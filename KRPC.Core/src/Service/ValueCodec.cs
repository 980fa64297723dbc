/*
 * Converts procedure values to and from protobuf bytes, guided by a TypeSpec tree. Encode and
 * Decode switch on the spec's Kind, and containers recurse through EncodeItem and DecodeItem with
 * the spec's Types as the item specs. Class values travel as ObjectStore ids. Struct layouts come
 * from Services.Instance.GetStruct, so structs can only be encoded and decoded after services are
 * scanned. The two directions cover different kinds: only Encode writes Stream and Services
 * messages, and only Decode reads a ProcedureCall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using KRPC.Service.Scanner;

namespace KRPC.Service
{
    /// <summary>
    /// The protobuf encoding of argument and return values. Scalars are written bare (sint32
    /// and sint64 zig-zag, enumerations as sint32, class instances as their uint64 object id);
    /// tuples and structs are a Tuple message, collections a List, Set or Dictionary message.
    /// An item of a container whose type is nullable is prefixed with a presence byte, and a null
    /// item is a single zero byte. A null value that is not an item is left to the is_null flag of
    /// its message.
    /// </summary>
    internal static class ValueCodec
    {
        /// <summary>
        /// A single zero byte, which stands for a null item in a nullable container slot.
        /// DecodeItem reads a first byte of zero back as null.
        /// </summary>
        static readonly ByteString absent = ByteString.CopyFrom (new byte[1]);

        /// <summary>
        /// The encoding of a value; empty for null.
        /// </summary>
        public static ByteString Encode (object value, TypeSpec spec)
        {
            // A top-level null has no bytes; the message's is_null flag carries it.
            if (value == null)
                return ByteString.Empty;
            return Encode (value, spec, false);
        }

        /// <summary>
        /// When present is set, a true bool (byte 1) goes before the value, so the first byte of a
        /// nullable item tells present (1) from absent (0).
        /// </summary>
        static ByteString Encode (object value, TypeSpec spec, bool present)
        {
            var memory = new MemoryStream ();
            var stream = new CodedOutputStream (memory);
            if (present)
                stream.WriteBool (true);
            Write (stream, value, spec);
            // CodedOutputStream buffers internally, so it must be flushed before the MemoryStream
            // holds every byte.
            stream.Flush ();
            // GetBuffer returns the whole backing array, which can be longer than what was
            // written, so only the first Length bytes are copied.
            return ByteString.CopyFrom (memory.GetBuffer (), 0, (int)memory.Length);
        }

        static ByteString EncodeItem (object value, TypeSpec spec)
        {
            if (spec.Nullable)
                return value == null ? absent : Encode (value, spec, true);
            // Outside a nullable slot, null is let through only for Class items; they are written
            // without a presence byte. Every other kind throws here.
            if (value == null && spec.Kind != TypeKind.Class)
                throw new ArgumentException ("A " + spec.Type.Name + " item cannot be null");
            return Encode (value, spec, false);
        }

        static void Write (CodedOutputStream stream, object value, TypeSpec spec)
        {
            // Each cast unboxes, so the boxed value must be exactly the spec's type: a boxed int
            // under a UInt32 spec throws InvalidCastException.
            switch (spec.Kind) {
            case TypeKind.Double:
                stream.WriteDouble ((double)value);
                break;
            case TypeKind.Float:
                stream.WriteFloat ((float)value);
                break;
            case TypeKind.SInt32:
                stream.WriteSInt32 ((int)value);
                break;
            case TypeKind.SInt64:
                stream.WriteSInt64 ((long)value);
                break;
            case TypeKind.UInt32:
                stream.WriteUInt32 ((uint)value);
                break;
            case TypeKind.UInt64:
                stream.WriteUInt64 ((ulong)value);
                break;
            case TypeKind.Bool:
                stream.WriteBool ((bool)value);
                break;
            case TypeKind.String:
                stream.WriteString ((string)value);
                break;
            case TypeKind.Bytes:
                stream.WriteBytes (ByteString.CopyFrom ((byte[])value));
                break;
            case TypeKind.Enum:
                // Convert.ToInt32 accepts any enum underlying type, but throws OverflowException
                // for a value outside the int range.
                stream.WriteSInt32 (Convert.ToInt32 (value, System.Globalization.CultureInfo.InvariantCulture));
                break;
            case TypeKind.Class:
                stream.WriteUInt64 (ObjectStore.Instance.AddInstance (value));
                break;
            case TypeKind.Tuple: {
                // The item count comes from spec.Types, not from the tuple, and each item uses the
                // spec at the same index.
                var items = (ITuple)value;
                var tuple = new Schema.KRPC.Tuple ();
                for (int i = 0; i < spec.Types.Count; i++)
                    tuple.Items.Add (EncodeItem (items [i], spec.Types [i]));
                tuple.WriteTo (stream);
                break;
            }
            case TypeKind.Struct: {
                var tuple = new Schema.KRPC.Tuple ();
                // GetStruct uses a dictionary indexer, so a type that was not scanned as a struct
                // throws KeyNotFoundException.
                foreach (var field in Services.Instance.GetStruct (spec.Type).Fields)
                    tuple.Items.Add (EncodeItem (field.Property.GetValue (value), field.Spec));
                tuple.WriteTo (stream);
                break;
            }
            case TypeKind.List: {
                var list = new Schema.KRPC.List ();
                foreach (var item in (IEnumerable)value)
                    list.Items.Add (EncodeItem (item, spec.Types [0]));
                list.WriteTo (stream);
                break;
            }
            case TypeKind.Set: {
                var set = new Schema.KRPC.Set ();
                foreach (var item in (IEnumerable)value)
                    set.Items.Add (EncodeItem (item, spec.Types [0]));
                set.WriteTo (stream);
                break;
            }
            case TypeKind.Dictionary: {
                var dictionary = new Schema.KRPC.Dictionary ();
                // Key and value are encoded with separate specs, Types[0] and Types[1], so each
                // can have its own nullability.
                foreach (DictionaryEntry entry in (IDictionary)value)
                    dictionary.Entries.Add (new Schema.KRPC.DictionaryEntry {
                        Key = EncodeItem (entry.Key, spec.Types [0]),
                        Value = EncodeItem (entry.Value, spec.Types [1])
                    });
                dictionary.WriteTo (stream);
                break;
            }
            // These values are already protobuf messages and are written as they are. Event,
            // ProcedureCall and any other kind not listed reach the default case and throw.
            case TypeKind.Stream:
            case TypeKind.Services:
                ((IMessage)value).WriteTo (stream);
                break;
            default:
                throw new ArgumentException ("A " + spec.Kind + " value cannot be encoded");
            }
        }

        /// <summary>
        /// The value of an encoding.
        /// </summary>
        public static object Decode (ByteString value, TypeSpec spec)
        {
            var stream = value.CreateCodedInput ();
            switch (spec.Kind) {
            case TypeKind.Double:
                return stream.ReadDouble ();
            case TypeKind.Float:
                return stream.ReadFloat ();
            case TypeKind.SInt32:
                return stream.ReadSInt32 ();
            case TypeKind.SInt64:
                return stream.ReadSInt64 ();
            case TypeKind.UInt32:
                return stream.ReadUInt32 ();
            case TypeKind.UInt64:
                return stream.ReadUInt64 ();
            case TypeKind.Bool:
                return stream.ReadBool ();
            case TypeKind.String:
                return stream.ReadString ();
            case TypeKind.Bytes:
                return stream.ReadBytes ().ToByteArray ();
            case TypeKind.Enum:
                return Enum.ToObject (spec.Type, stream.ReadSInt32 ());
            case TypeKind.Class: {
                // An id that maps to no instance gives null, which passes. An instance of the
                // wrong type is rejected.
                var instance = ObjectStore.Instance.GetInstance (stream.ReadUInt64 ());
                if (instance != null && !spec.Type.IsInstanceOfType (instance))
                    throw new ArgumentException ("The object is a " + instance.GetType ().Name + ", not a " + spec.Type.Name);
                return instance;
            }
            case TypeKind.Tuple: {
                var items = Schema.KRPC.Tuple.Parser.ParseFrom (value).Items;
                CheckCount (items.Count, spec.Types.Count);
                var values = items.Select ((x, i) => DecodeItem (x, spec.Types [i])).ToArray ();
                // The constructor is found by the declared item types, which keep Nullable<T>. For
                // example, a Tuple<int, double?> looks up the constructor (int, Nullable<double>),
                // and the decoded values are passed in order.
                return spec.Type.GetConstructor (spec.Types.Select (x => x.DeclaredType).ToArray ()).Invoke (values);
            }
            case TypeKind.Struct: {
                var items = Schema.KRPC.Tuple.Parser.ParseFrom (value).Items;
                var fields = Services.Instance.GetStruct (spec.Type).Fields;
                CheckCount (items.Count, fields.Count);
                // Activator.CreateInstance needs a parameterless constructor for a class struct
                // type; a value type always has one.
                var instance = Activator.CreateInstance (spec.Type);
                for (int i = 0; i < fields.Count; i++)
                    fields [i].Property.SetValue (instance, DecodeItem (items [i], fields [i].Spec));
                return instance;
            }
            case TypeKind.List: {
                // The list is built over the declared element type, so nullable elements give, for
                // example, a List<int?>.
                var list = (IList)Activator.CreateInstance (typeof (List<>).MakeGenericType (spec.Types [0].DeclaredType));
                foreach (var item in Schema.KRPC.List.Parser.ParseFrom (value).Items)
                    list.Add (DecodeItem (item, spec.Types [0]));
                return list;
            }
            case TypeKind.Set: {
                // A HashSet<T> is built by reflection, and items go in through its Add method. A
                // duplicate item makes Add return false and is dropped.
                var set = Activator.CreateInstance (typeof (HashSet<>).MakeGenericType (spec.Types [0].DeclaredType));
                var add = set.GetType ().GetMethod ("Add");
                foreach (var item in Schema.KRPC.Set.Parser.ParseFrom (value).Items)
                    add.Invoke (set, new [] { DecodeItem (item, spec.Types [0]) });
                return set;
            }
            case TypeKind.Dictionary: {
                var dictionary = (IDictionary)Activator.CreateInstance (typeof (Dictionary<,>).MakeGenericType (spec.Types [0].DeclaredType, spec.Types [1].DeclaredType));
                foreach (var entry in Schema.KRPC.Dictionary.Parser.ParseFrom (value).Entries) {
                    var key = DecodeItem (entry.Key, spec.Types [0]);
                    // Checked first because the Dictionary indexer would throw
                    // ArgumentNullException on a null key. A duplicate key overwrites its earlier
                    // entry, so the last one wins.
                    if (key == null)
                        throw new ArgumentException ("A dictionary key cannot be null");
                    dictionary [key] = DecodeItem (entry.Value, spec.Types [1]);
                }
                return dictionary;
            }
            case TypeKind.ProcedureCall: {
                var message = Schema.KRPC.ProcedureCall.Parser.ParseFrom (value);
                var call = new Messages.ProcedureCall (message.Service, message.Procedure);
                foreach (var argument in message.Arguments)
                    call.Arguments.Add (new Messages.Argument (argument.Position, argument.IsNull ? null : argument.Value));
                return call;
            }
            default:
                throw new ArgumentException ("A " + spec.Kind + " value cannot be decoded");
            }
        }

        static object DecodeItem (ByteString value, TypeSpec spec)
        {
            if (!spec.Nullable)
                return Decode (value, spec);
            // An empty or zero-first-byte item is null. Otherwise the presence byte is dropped.
            // For example, for a nullable UInt32, the bytes 01 2A become 2A, which decodes to 42.
            if (value.Length == 0 || value [0] == 0)
                return null;
            return Decode (ByteString.CopyFrom (value.Span.Slice (1)), spec);
        }

        static void CheckCount (int count, int expected)
        {
            // Tuples and structs must match their spec item for item; extra or missing items
            // throw.
            if (count != expected)
                throw new ArgumentException ("Expected " + expected + " items, got " + count);
        }
    }
}
