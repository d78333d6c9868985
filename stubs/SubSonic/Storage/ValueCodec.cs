// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.IO;

namespace SubSonic
{
    /// <summary>
    /// Writes and reads stored column values, each with a one-byte type code.
    /// </summary>
    internal static class ValueCodec
    {
        private enum Code : byte
        {
            Null = 0,
            Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64,
            Single, Double, Decimal, Char, String, Guid, DateTime, TimeSpan, DateTimeOffset, Bytes, List
        }

        public static void Write(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.Write((byte)Code.Null); break;
                case bool v: writer.Write((byte)Code.Boolean); writer.Write(v); break;
                case byte v: writer.Write((byte)Code.Byte); writer.Write(v); break;
                case sbyte v: writer.Write((byte)Code.SByte); writer.Write(v); break;
                case short v: writer.Write((byte)Code.Int16); writer.Write(v); break;
                case ushort v: writer.Write((byte)Code.UInt16); writer.Write(v); break;
                case int v: writer.Write((byte)Code.Int32); writer.Write(v); break;
                case uint v: writer.Write((byte)Code.UInt32); writer.Write(v); break;
                case long v: writer.Write((byte)Code.Int64); writer.Write(v); break;
                case ulong v: writer.Write((byte)Code.UInt64); writer.Write(v); break;
                case float v: writer.Write((byte)Code.Single); writer.Write(v); break;
                case double v: writer.Write((byte)Code.Double); writer.Write(v); break;
                case decimal v: writer.Write((byte)Code.Decimal); writer.Write(v); break;
                case char v: writer.Write((byte)Code.Char); writer.Write((ushort)v); break;
                case string v: writer.Write((byte)Code.String); writer.Write(v); break;
                case Guid v: writer.Write((byte)Code.Guid); writer.Write(v.ToByteArray()); break;
                case DateTime v: writer.Write((byte)Code.DateTime); writer.Write(v.ToBinary()); break;
                case TimeSpan v: writer.Write((byte)Code.TimeSpan); writer.Write(v.Ticks); break;
                case DateTimeOffset v:
                    writer.Write((byte)Code.DateTimeOffset);
                    writer.Write(v.Ticks);
                    writer.Write(v.Offset.Ticks);
                    break;
                case byte[] v:
                    writer.Write((byte)Code.Bytes);
                    writer.Write(v.Length);
                    writer.Write(v);
                    break;
                case object[] v:
                    writer.Write((byte)Code.List);
                    writer.Write(v.Length);
                    foreach (var item in v)
                    {
                        Write(writer, item);
                    }
                    break;
                default:
                    throw new NotSupportedException("Cannot store a value of type " + value.GetType().FullName + ".");
            }
        }

        public static object Read(BinaryReader reader)
        {
            var code = (Code)reader.ReadByte();
            switch (code)
            {
                case Code.Null: return null;
                case Code.Boolean: return reader.ReadBoolean();
                case Code.Byte: return reader.ReadByte();
                case Code.SByte: return reader.ReadSByte();
                case Code.Int16: return reader.ReadInt16();
                case Code.UInt16: return reader.ReadUInt16();
                case Code.Int32: return reader.ReadInt32();
                case Code.UInt32: return reader.ReadUInt32();
                case Code.Int64: return reader.ReadInt64();
                case Code.UInt64: return reader.ReadUInt64();
                case Code.Single: return reader.ReadSingle();
                case Code.Double: return reader.ReadDouble();
                case Code.Decimal: return reader.ReadDecimal();
                case Code.Char: return (char)reader.ReadUInt16();
                case Code.String: return reader.ReadString();
                case Code.Guid: return new Guid(reader.ReadBytes(16));
                case Code.DateTime: return DateTime.FromBinary(reader.ReadInt64());
                case Code.TimeSpan: return new TimeSpan(reader.ReadInt64());
                case Code.DateTimeOffset:
                    var ticks = reader.ReadInt64();
                    return new DateTimeOffset(ticks, new TimeSpan(reader.ReadInt64()));
                case Code.Bytes: return reader.ReadBytes(reader.ReadInt32());
                case Code.List:
                    var items = new object[reader.ReadInt32()];
                    for (var i = 0; i < items.Length; i++)
                    {
                        items[i] = Read(reader);
                    }
                    return items;
                default:
                    throw new InvalidDataException("Unknown value code " + (byte)code + " in the store file.");
            }
        }
    }
}
