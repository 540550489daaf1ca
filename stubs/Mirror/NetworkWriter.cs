// Stand-in for Mirror's NetworkWriter, NetworkWriterPooled, NetworkWriterPool and NetworkReader: a
// growable byte buffer with Mirror's varint and string calls, plus the reflection encoding the
// stand-in uses for messages, remote call arguments and SyncVars (Serializer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Mirror
{
    public class NetworkWriter
    {
        private byte[] _buffer = new byte[256];

        internal int Position;

        internal void Reset() => Position = 0;

        internal ArraySegment<byte> ToArraySegment() => new ArraySegment<byte>(_buffer, 0, Position);

        internal byte[] ToArray() => ToArraySegment().ToArray();

        private void Ensure(int count)
        {
            if (Position + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Position + count));
        }

        internal void WriteByte(byte value)
        {
            Ensure(1);
            _buffer[Position++] = value;
        }

        internal void WriteBytes(ArraySegment<byte> bytes)
        {
            Ensure(bytes.Count);
            bytes.CopyTo(_buffer, Position);
            Position += bytes.Count;
        }

        internal void WriteUInt64(ulong value, int size)
        {
            for (int i = 0; i < size; i++) WriteByte((byte)(value >> (8 * i)));
        }

        public void WriteVarULong(ulong value)
        {
            for (; value >= 0x80; value >>= 7) WriteByte((byte)(value | 0x80));
            WriteByte((byte)value);
        }

        public void WriteVarLong(long value) => WriteVarULong((ulong)((value << 1) ^ (value >> 63)));

        public void WriteVarInt(int value) => WriteVarLong(value);

        /// <summary>
        /// Unlike Mirror, which prefixes a string with a two-byte ushort holding its byte length
        /// plus one and throws on strings over its maximum length, this stub writes that length
        /// plus one as a varint and has no length limit. In both, 0 stands for null.
        /// </summary>
        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteVarULong(0);
                return;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteVarULong((ulong)bytes.Length + 1);
            WriteBytes(bytes);
        }

        /// <summary>A byte blob with its length, null allowed.</summary>
        internal void WriteBlob(ArraySegment<byte> bytes)
        {
            WriteVarULong((ulong)bytes.Count + 1);
            WriteBytes(bytes);
        }
    }

    /// <summary>
    /// Empty in this stub: Mirror's NetworkWriterPooled is IDisposable and returns itself to the
    /// pool on Dispose, so a using block over it does not compile here, and a writer goes back to
    /// the pool only through NetworkWriterPool.Return.
    /// </summary>
    public sealed class NetworkWriterPooled : NetworkWriter
    {
    }

    public static class NetworkWriterPool
    {
        private static readonly Stack<NetworkWriterPooled> Pool = new Stack<NetworkWriterPooled>();

        public static NetworkWriterPooled Get()
        {
            NetworkWriterPooled writer = Pool.Count > 0 ? Pool.Pop() : new NetworkWriterPooled();
            writer.Reset();
            return writer;
        }

        public static void Return(NetworkWriterPooled writer)
        {
            if (writer != null && !Pool.Contains(writer)) Pool.Push(writer);
        }
    }

    public class NetworkReader
    {
        private readonly byte[] _buffer;
        private readonly int _end;

        internal int Position;

        internal NetworkReader(ArraySegment<byte> segment)
        {
            _buffer = segment.Array ?? Array.Empty<byte>();
            Position = segment.Offset;
            _end = segment.Offset + segment.Count;
        }

        internal int Remaining => _end - Position;

        internal byte ReadByte()
        {
            if (Position >= _end) throw new EndOfStreamException("NetworkReader: read past the end of the message.");
            return _buffer[Position++];
        }

        internal ArraySegment<byte> ReadBytes(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("NetworkReader: read past the end of the message.");
            var segment = new ArraySegment<byte>(_buffer, Position, count);
            Position += count;
            return segment;
        }

        internal ulong ReadUInt64(int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++) value |= (ulong)ReadByte() << (8 * i);
            return value;
        }

        public ulong ReadVarULong()
        {
            ulong value = 0;
            for (int shift = 0; shift < 70; shift += 7)
            {
                byte part = ReadByte();
                value |= (ulong)(part & 0x7F) << shift;
                if (part < 0x80) return value;
            }

            throw new InvalidDataException("NetworkReader: malformed varint.");
        }

        public long ReadVarLong()
        {
            ulong raw = ReadVarULong();
            return (long)(raw >> 1) ^ -(long)(raw & 1);
        }

        public int ReadVarInt() => checked((int)ReadVarLong());

        public string ReadString()
        {
            ulong length = ReadVarULong();
            if (length == 0) return null;
            ArraySegment<byte> bytes = ReadBytes(checked((int)(length - 1)));
            return Encoding.UTF8.GetString(bytes.Array, bytes.Offset, bytes.Count);
        }

        internal byte[] ReadBlob()
        {
            ulong length = ReadVarULong();
            return length == 0 ? null : ReadBytes(checked((int)(length - 1))).ToArray();
        }
    }

    /// <summary>
    /// Writes and reads values by their type, as the weaver's generated readers and writers would:
    /// primitives, strings, enums, arrays and lists, and structs or classes by their public fields
    /// (which covers Vector2/3, Vector3Int, Quaternion and the game's message structs).
    /// </summary>
    internal static class Serializer
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        internal static void Write(NetworkWriter writer, Type type, object value)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: writer.WriteByte((bool)value ? (byte)1 : (byte)0); return;
                case TypeCode.Byte: writer.WriteByte(Convert.ToByte(value)); return;
                case TypeCode.SByte: writer.WriteByte(unchecked((byte)Convert.ToSByte(value))); return;
                case TypeCode.Char: writer.WriteVarULong((char)value); return;
                // Unlike Mirror's built-in writers, which write short, int and long at a fixed 2,
                // 4 or 8 bytes, this stub writes every whole number as a zigzag varint, so its
                // payload bytes and sizes differ from Mirror's.
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64: writer.WriteVarLong(Convert.ToInt64(value)); return;
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64: writer.WriteVarULong(Convert.ToUInt64(value)); return;
                case TypeCode.Single: writer.WriteUInt64(BitConverter.SingleToUInt32Bits((float)value), 4); return;
                case TypeCode.Double: writer.WriteUInt64(BitConverter.DoubleToUInt64Bits((double)value), 8); return;
                case TypeCode.String: writer.WriteString((string)value); return;
            }

            if (type.IsArray || IsList(type))
            {
                var list = (IList)value;
                writer.WriteVarULong(list == null ? 0 : (ulong)list.Count + 1);
                if (list is byte[] bytes) writer.WriteBytes(bytes);
                else if (list != null) foreach (object item in list) Write(writer, ElementType(type), item);
                return;
            }

            CheckComposite(type);
            if (!type.IsValueType)
            {
                writer.WriteByte(value == null ? (byte)0 : (byte)1);
                if (value == null) return;
            }

            foreach (FieldInfo field in FieldsOf(type)) Write(writer, field.FieldType, field.GetValue(value));
        }

        internal static object Read(NetworkReader reader, Type type)
        {
            object primitive = ReadPrimitive(reader, type);
            if (primitive != null) return type.IsEnum ? Enum.ToObject(type, primitive) : primitive;
            if (type == typeof(string)) return reader.ReadString();
            if (type.IsArray || IsList(type))
            {
                ulong length = reader.ReadVarULong();
                if (length == 0) return null;
                int count = checked((int)(length - 1));
                if (type == typeof(byte[])) return reader.ReadBytes(count).ToArray();
                if (count > reader.Remaining) throw new EndOfStreamException("NetworkReader: collection longer than the message.");
                IList list = type.IsArray ? Array.CreateInstance(ElementType(type), count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++)
                {
                    object item = Read(reader, ElementType(type));
                    if (type.IsArray) list[i] = item;
                    else list.Add(item);
                }

                return list;
            }

            CheckComposite(type);
            if (!type.IsValueType && reader.ReadByte() == 0) return null;
            object value;
            try
            {
                value = Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                value = RuntimeHelpers.GetUninitializedObject(type);
            }

            foreach (FieldInfo field in FieldsOf(type)) field.SetValue(value, Read(reader, field.FieldType));
            return value;
        }

        private static object ReadPrimitive(NetworkReader reader, Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return reader.ReadByte() != 0;
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.SByte: return unchecked((sbyte)reader.ReadByte());
                case TypeCode.Char: return checked((char)reader.ReadVarULong());
                case TypeCode.Int16: return checked((short)reader.ReadVarLong());
                case TypeCode.Int32: return checked((int)reader.ReadVarLong());
                case TypeCode.Int64: return reader.ReadVarLong();
                case TypeCode.UInt16: return checked((ushort)reader.ReadVarULong());
                case TypeCode.UInt32: return checked((uint)reader.ReadVarULong());
                case TypeCode.UInt64: return reader.ReadVarULong();
                case TypeCode.Single: return BitConverter.UInt32BitsToSingle((uint)reader.ReadUInt64(4));
                case TypeCode.Double: return BitConverter.UInt64BitsToDouble(reader.ReadUInt64(8));
                default: return null;
            }
        }

        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        private static Type ElementType(Type type) => type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        private static void CheckComposite(Type type)
        {
            if (typeof(UnityEngine.Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract)
            {
                throw new NotSupportedException($"Mirror stand-in: no network encoding for {type.FullName}.");
            }
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (!Fields.TryGetValue(type, out FieldInfo[] fields))
            {
                fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.MetadataToken).ToArray();
                Fields[type] = fields;
            }

            return fields;
        }
    }

    /// <summary>FNV-1a: the same number for the same name in every process.</summary>
    internal static class StableHash
    {
        /// <summary>
        /// This stub hashes with FNV-1a, while Mirror's GetStableHashCode starts at 23 and
        /// multiplies by 31 for each character. Function hashes made here therefore never match
        /// Mirror's.
        /// </summary>
        internal static int Of(string text) => unchecked((int)Of64(text));

        internal static ulong Of64(string text)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in text) hash = unchecked((hash ^ c) * 1099511628211UL);
            return hash;
        }
    }
}
