/*
 * Turns a byte array in the .NET Remoting binary format into a map from object id to decoded
 * values: class instances become NrbfObject, arrays become flat object arrays, and strings stay
 * strings. Read loops over top-level records until MessageEnd, and ReadRecord dispatches on each
 * record-type byte, reading member values recursively. Each class record stores its member layout
 * by object id, so a later ClassWithId record can reuse it. MemberReference values stay as
 * NrbfReference placeholders until Resolve looks them up in the finished map. Run-length null
 * records set a shared counter, and the following member or element reads consume it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TordaRo.Erp.Selvitor
{
    /// <summary>
    /// A class instance decoded from NRBF, with its fields keyed by the serializer's field
    /// names (the backing name of an auto-implemented property).
    /// </summary>
    internal sealed class NrbfObject
    {
        /// <summary>
        /// The object id under which this instance is stored in the map returned by
        /// NrbfReader.Read.
        /// </summary>
        public int Id { get; set; }

        public string ClassName { get; set; }

        /// <summary>
        /// Values are boxed primitives, strings, null, object arrays, nested NrbfObject instances
        /// or still-unresolved NrbfReference placeholders.
        /// </summary>
        public Dictionary<string, object> Fields { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
    }

    /// <summary>
    /// A reference to an object by id; dereferenced with <see cref="NrbfReader.Resolve"/> once
    /// its target has been read.
    /// </summary>
    internal sealed class NrbfReference
    {
        public NrbfReference(int id) { Id = id; }

        public int Id { get; }
    }

    /// <summary>
    /// Decoder for the .NET Remoting binary format as produced by BinaryFormatter: enough of it
    /// to read serialized invoices, whose payload is exactly that format.
    /// </summary>
    internal sealed class NrbfReader
    {
        /// <summary>
        /// Every count read from the stream is checked against this before anything is allocated,
        /// including the product of multi-dimensional array lengths.
        /// </summary>
        private const int MaxArrayLength = 1000000;

        private readonly BinaryReader reader;
        /// <summary>
        /// Keyed by the object id of the record that first declared the class, because ClassWithId
        /// records name their layout by that id.
        /// </summary>
        private readonly Dictionary<int, ClassMeta> metadata = new Dictionary<int, ClassMeta>();
        /// <summary>
        /// Filled by every record that carries an object id: class instances, strings and arrays.
        /// </summary>
        private readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        /// <summary>
        /// Number of nulls still owed by the last ObjectNullMultiple record; consumed one per slot
        /// by ReadClassValues and ReadRecordArray before they read another record.
        /// </summary>
        private int pendingNulls;

        private NrbfReader(byte[] data)
        {
            // Length-prefixed strings in the stream are decoded as UTF-8 by
            // BinaryReader.ReadString.
            reader = new BinaryReader(new MemoryStream(data, writable: false), Encoding.UTF8);
        }

        /// <summary>Reads a serialized stream fully and returns the objects it defines, by id.</summary>
        public static Dictionary<int, object> Read(byte[] data)
        {
            var nrbf = new NrbfReader(data);
            nrbf.ReadAll();
            // References inside the returned objects are not dereferenced; callers pass field
            // values through Resolve.
            return nrbf.objects;
        }

        /// <summary>Dereferences a forward reference, once its target has been read.</summary>
        public static object Resolve(Dictionary<int, object> objects, object value)
        {
            // Resolves only one level, and returns the reference object itself when its id was
            // never read; non-reference values pass through unchanged.
            return value is NrbfReference reference && objects.TryGetValue(reference.Id, out var target) ? target : value;
        }

        private void ReadAll()
        {
            try
            {
                while (true)
                {
                    // Top-level record values are discarded here; they are kept only through their
                    // registration in the objects map.
                    var type = reader.ReadByte();
                    if (type == 11) return; // MessageEnd
                    ReadRecord(type);
                }
            }
            catch (EndOfStreamException unexpected)
            {
                // Only a truncated stream is wrapped here; format errors thrown while decoding
                // propagate as they are.
                throw new InvalidDataException("The serialized invoice ends unexpectedly.", unexpected);
            }
        }

        /// <summary>
        /// Reads a value that is itself a record, skipping any library records that precede it.
        /// </summary>
        private object ReadValueRecord()
        {
            byte type;
            // A BinaryLibrary record can precede the record it describes; its id and name are read
            // and dropped so the following record becomes the value.
            for (;;)
            {
                type = reader.ReadByte();
                if (type != 12) break;
                reader.ReadInt32();
                reader.ReadString();
            }

            return ReadRecord(type);
        }

        private object ReadRecord(byte type)
        {
            switch (type)
            {
                case 13: // ObjectNullMultiple256
                    // The record itself stands for the first null, which is returned now, so the
                    // remaining count is one less: a count of 3 returns null and leaves 2 for the
                    // next two slots.
                    pendingNulls = reader.ReadByte() - 1;
                    return null;

                case 14: // ObjectNullMultiple
                    pendingNulls = reader.ReadInt32() - 1;
                    return null;

                case 0: // SerializedStreamHeader
                    // The root id is ignored, so callers locate objects by content, for example
                    // with FindWithField.
                    reader.ReadInt32(); // root id
                    reader.ReadInt32(); // header id
                    reader.ReadInt32(); // major version
                    reader.ReadInt32(); // minor version
                    return null;

                case 6: // BinaryObjectString
                {
                    var id = reader.ReadInt32();
                    var value = reader.ReadString();
                    // Registered so that MemberReference records pointing to this string can be
                    // resolved.
                    objects[id] = value;
                    return value;
                }

                case 8: // MemberPrimitiveTyped
                {
                    var typeCode = reader.ReadByte();
                    return ReadPrimitive(typeCode);
                }

                case 9: // MemberReference
                    // Not looked up here, because the target may appear later in the stream.
                    return new NrbfReference(reader.ReadInt32());

                case 10: // ObjectNull
                    return null;

                case 12: // BinaryLibrary
                    reader.ReadInt32();
                    reader.ReadString();
                    return null;

                case 5: // ClassWithMembersAndTypes
                {
                    // Stream order is class info, member type info, library id, then the member
                    // values; the metadata is stored before the values so that a nested
                    // ClassWithId record for the same class can find it.
                    var meta = ReadClassInfo(out var id);
                    ReadMemberTypes(meta);
                    reader.ReadInt32(); // library id
                    metadata[id] = meta;
                    return ReadClassValues(id, meta);
                }

                case 4: // SystemClassWithMembersAndTypes
                {
                    // System classes carry no library id.
                    var meta = ReadClassInfo(out var id);
                    ReadMemberTypes(meta);
                    metadata[id] = meta;
                    return ReadClassValues(id, meta);
                }

                case 3: // ClassWithMembers
                {
                    // Without member type info, BinaryTypes stays null, so ReadClassValues reads
                    // every member as a full record.
                    var meta = ReadClassInfo(out var id);
                    reader.ReadInt32(); // library id
                    metadata[id] = meta;
                    return ReadClassValues(id, meta);
                }

                case 2: // SystemClassWithMembers
                {
                    var meta = ReadClassInfo(out var id);
                    metadata[id] = meta;
                    return ReadClassValues(id, meta);
                }

                case 1: // ClassWithId
                {
                    var id = reader.ReadInt32();
                    var metaId = reader.ReadInt32();
                    // The metadata id must name a class record read earlier in the stream.
                    if (!metadata.TryGetValue(metaId, out var meta)) throw new InvalidDataException($"Unknown class metadata {metaId}.");
                    return ReadClassValues(id, meta);
                }

                case 7: // BinaryArray
                    return ReadBinaryArray();

                case 15: // ArraySinglePrimitive
                {
                    var id = reader.ReadInt32();
                    // Element values follow directly, as bare primitives of one type code, with no
                    // record header each; they are boxed into an object array.
                    var length = CheckLength(reader.ReadInt32());
                    var elementCode = reader.ReadByte();
                    var array = new object[length];
                    for (var i = 0; i < length; i++) array[i] = ReadPrimitive(elementCode);
                    objects[id] = array;
                    return array;
                }

                case 16: // ArraySingleObject
                case 17: // ArraySingleString
                {
                    var id = reader.ReadInt32();
                    var length = CheckLength(reader.ReadInt32());
                    // Each element is a full record, and null-run records among them fill several
                    // slots.
                    var array = ReadRecordArray(length);
                    objects[id] = array;
                    return array;
                }

                default:
                    throw new InvalidDataException($"Unsupported record type {type}.");
            }
        }

        /// <summary>Class info: object id, class name, member names.</summary>
        private ClassMeta ReadClassInfo(out int id)
        {
            id = reader.ReadInt32();
            var meta = new ClassMeta { Name = reader.ReadString() };
            // Checked before allocation, so a corrupt count fails with InvalidDataException
            // instead of allocating a huge array.
            var memberCount = CheckLength(reader.ReadInt32());
            meta.Members = new string[memberCount];
            for (var i = 0; i < memberCount; i++) meta.Members[i] = reader.ReadString();
            return meta;
        }

        /// <summary>Member type tags: binary types, then per-member extra info.</summary>
        private void ReadMemberTypes(ClassMeta meta)
        {
            var count = meta.Members.Length;
            // One type byte per member, followed by extra info only for types 0, 7, 3 and 4; the
            // other types carry none and leave their Extra slot null.
            meta.BinaryTypes = reader.ReadBytes(count);
            meta.Extra = new object[count];
            for (var i = 0; i < count; i++)
            {
                switch (meta.BinaryTypes[i])
                {
                    case 0: // Primitive
                    case 7: // PrimitiveArray
                        meta.Extra[i] = reader.ReadByte();
                        break;
                    case 3: // SystemClass
                        meta.Extra[i] = reader.ReadString();
                        break;
                    case 4: // Class
                        meta.Extra[i] = reader.ReadString(); // class name
                        reader.ReadInt32();                  // library id
                        break;
                }
            }
        }

        private NrbfObject ReadClassValues(int id, ClassMeta meta)
        {
            var instance = new NrbfObject { Id = id, ClassName = meta.Name };
            objects[id] = instance; // registered before the members so forward references resolve

            for (var i = 0; i < meta.Members.Length; i++)
            {
                object value;
                // Primitive members are written inline without a record header, so they bypass
                // pendingNulls and ReadValueRecord.
                if (meta.BinaryTypes != null && meta.BinaryTypes[i] == 0) // Primitive
                    value = ReadPrimitive((byte) meta.Extra[i]);
                else if (pendingNulls > 0)
                {
                    pendingNulls--;
                    value = null;
                }
                else
                    value = ReadValueRecord();

                // If two members reduce to the same name after FieldName, the later value
                // overwrites the earlier one.
                instance.Fields[FieldName(meta.Members[i])] = value;
            }

            return instance;
        }

        /// <summary>int[], string[], object[] and multi-dimensional arrays.</summary>
        private object ReadBinaryArray()
        {
            var id = reader.ReadInt32();
            var binaryType = reader.ReadByte();
            var rank = reader.ReadInt32();
            // Ranks outside 1 to 32 are rejected before the lengths are read.
            if (rank < 1 || rank > 32) throw new InvalidDataException("Bad array rank.");

            var lengths = new long[rank];
            for (var i = 0; i < rank; i++) lengths[i] = CheckLength(reader.ReadInt32());

            // The element count is the product of the dimension lengths: lengths 3 and 4 give 12
            // elements, read flat in stream order, and the shape is not kept.
            long length = 1;
            foreach (var l in lengths) length *= l;

            // Binary array types 3, 4 and 5 carry one lower bound per dimension, which is read and
            // discarded.
            if (binaryType == 3 || binaryType == 4 || binaryType == 5) // offset arrays carry lower bounds
                for (var i = 0; i < rank; i++) reader.ReadInt32();

            var elementCode = reader.ReadByte();
            byte primitiveCode = 0;
            // Element type info follows the same layout as member type info, but only the
            // primitive code is needed.
            switch (elementCode)
            {
                case 0: // Primitive
                case 7: // PrimitiveArray
                    primitiveCode = reader.ReadByte(); break;
                case 3: reader.ReadString(); break; // SystemClass
                case 4: reader.ReadString(); reader.ReadInt32(); break; // Class
            }

            // The product is checked again, so dimensions 2000 by 1000 are rejected even though
            // each length is under the limit.
            var count = CheckLength(length);
            object[] array;
            if (elementCode == 0) // Primitive
            {
                array = new object[count];
                for (var i = 0; i < count; i++) array[i] = ReadPrimitive(primitiveCode);
            }
            else
                array = ReadRecordArray(count);

            objects[id] = array;
            return array;
        }

        private object[] ReadRecordArray(int length)
        {
            var array = new object[length];
            for (var i = 0; i < length; i++)
            {
                if (pendingNulls > 0) { pendingNulls--; continue; } // null elements are already null
                array[i] = ReadValueRecord();
            }

            return array;
        }

        private object ReadPrimitive(byte type)
        {
            switch (type)
            {
                case 1: return reader.ReadBoolean();   // Boolean
                case 2: return reader.ReadByte();      // Byte
                case 10: return reader.ReadSByte();    // SByte
                case 3: return reader.ReadChar();      // Char
                case 7: return reader.ReadInt16();     // Int16
                case 14: return reader.ReadUInt16();   // UInt16
                case 8: return reader.ReadInt32();     // Int32
                case 15: return reader.ReadUInt32();   // UInt32
                case 9: return reader.ReadInt64();     // Int64
                case 16: return reader.ReadUInt64();   // UInt64
                case 11: return reader.ReadSingle();   // Single
                case 6: return reader.ReadDouble();    // Double
                case 5: // Decimal
                    // Decimals are sent as strings and are parsed with the invariant culture, so
                    // the host culture cannot change the separator.
                    return decimal.Parse(reader.ReadString(), NumberStyles.Number, CultureInfo.InvariantCulture);
                case 13: // DateTime
                    var raw = reader.ReadInt64();
                    // Dropping the kind bits means the resulting DateTime always has
                    // DateTimeKind.Unspecified.
                    var ticks = raw & 0x3FFFFFFFFFFFFFFFL; // two flag bits on top
                    return new DateTime(ticks);
                // The Null type carries no payload bytes.
                case 17: return null;                  // Null
                case 18: return reader.ReadString();   // String
                case 12: return new TimeSpan(reader.ReadInt64()); // TimeSpan
                default: throw new InvalidDataException($"Unsupported primitive type {type}.");
            }
        }

        private static int CheckLength(long length)
        {
            // After this check the value fits in an int, so the cast cannot overflow.
            if (length < 0 || length > MaxArrayLength) throw new InvalidDataException($"Implausible length {length}.");
            return (int) length;
        }

        /// <summary>Auto-property backing fields serialize as "&lt;Name&gt;k__BackingField"; data contracts don't.</summary>
        private static string FieldName(string member)
        {
            // "<Total>k__BackingField" becomes "Total"; a name without '>', or with '>' right
            // after '<' as in "<>x", is returned unchanged.
            if (member.StartsWith("<", StringComparison.Ordinal))
            {
                var end = member.IndexOf('>');
                if (end > 1) return member.Substring(1, end - 1);
            }

            return member;
        }

        public static NrbfObject FindWithField(Dictionary<int, object> objects, string field)
        {
            // Returns whichever matching instance the dictionary enumerates first, or null if none
            // has the field; every decoded class instance is in the map, so nested instances are
            // searched too.
            return objects.Values.OfType<NrbfObject>().FirstOrDefault(o => o.Fields.ContainsKey(field));
        }

        /// <summary>
        /// BinaryTypes and Extra stay null for class records sent without member type info.
        /// </summary>
        private sealed class ClassMeta
        {
            public string Name;
            public string[] Members;
            public byte[] BinaryTypes;
            public object[] Extra;
        }
    }
}
