// Stand-in for the OSC plug-in (outside code): reads and writes OSC 1.0 packets (messages and bundles).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace Osc
{
    /// <summary>
    /// OSC 1.0: an address and a type tag string (",ifs…") as strings padded with zeros to a
    /// multiple of 4 bytes, then the arguments, numbers big-endian. Read: i int32, f float32,
    /// s string, b blob, and of the common extensions that the property types take d double,
    /// T/F true/false, r RGBA colour (as Color). A bundle ("#bundle", time tag, sized elements) gives its messages
    /// at once. Written: int, float, double, bool, string.
    /// </summary>
    public static class OscPacket
    {
        public static List<KeyValuePair<string, object[]>> Read(byte[] packet)
        {
            var messages = new List<KeyValuePair<string, object[]>>();
            Read(packet, 0, packet.Length, messages);
            return messages;
        }

        private static void Read(byte[] packet, int pos, int end, List<KeyValuePair<string, object[]>> messages)
        {
            string address = ReadString(packet, ref pos, end);
            if (address == "#bundle")
            {
                pos += 8; // time tag
                while (pos < end)
                {
                    int size = (int)ReadNumber(packet, ref pos, 4);
                    Read(packet, pos, pos + size, messages);
                    pos += size;
                }
                return;
            }
            // Senders older than OSC 1.0 may leave out the type tag string.
            string tags = pos < end ? ReadString(packet, ref pos, end) : ",";
            var args = new List<object>();
            foreach (char tag in tags.Substring(1))
            {
                switch (tag)
                {
                    case 'i': args.Add((int)ReadNumber(packet, ref pos, 4)); break;
                    case 'f': args.Add(BitConverter.ToSingle(BitConverter.GetBytes((int)ReadNumber(packet, ref pos, 4)), 0)); break;
                    case 'd': args.Add(BitConverter.Int64BitsToDouble(ReadNumber(packet, ref pos, 8))); break;
                    case 's': args.Add(ReadString(packet, ref pos, end)); break;
                    case 'b':
                        int length = (int)ReadNumber(packet, ref pos, 4);
                        var blob = new byte[length];
                        Array.Copy(packet, pos, blob, 0, length);
                        pos += (length + 3) & ~3;
                        args.Add(blob);
                        break;
                    case 'T': args.Add(true); break;
                    case 'F': args.Add(false); break;
                    case 'r':
                        long rgba = ReadNumber(packet, ref pos, 4);
                        args.Add(Color.FromArgb((int)(rgba & 0xFF), (int)(rgba >> 24 & 0xFF), (int)(rgba >> 16 & 0xFF), (int)(rgba >> 8 & 0xFF)));
                        break;
                    default: throw new FormatException("OSC type tag not supported: " + tag);
                }
            }
            messages.Add(new KeyValuePair<string, object[]>(address, args.ToArray()));
        }

        private static string ReadString(byte[] packet, ref int pos, int end)
        {
            int zero = Array.IndexOf(packet, (byte)0, pos, end - pos);
            if (zero < 0) throw new FormatException("OSC string without end");
            string s = Encoding.UTF8.GetString(packet, pos, zero - pos);
            pos = (zero + 4) & ~3;
            return s;
        }

        private static long ReadNumber(byte[] packet, ref int pos, int size)
        {
            if (pos + size > packet.Length) throw new FormatException("OSC packet too short");
            long value = 0;
            for (int i = 0; i < size; i++) value = value << 8 | packet[pos++];
            return size == 4 ? (int)value : value;
        }

        public static byte[] Write(string address, object[] args)
        {
            var tags = new StringBuilder(",");
            var data = new MemoryStream();
            foreach (object arg in args)
            {
                switch (arg)
                {
                    case int i: tags.Append('i'); WriteNumber(data, i, 4); break;
                    case float f: tags.Append('f'); WriteNumber(data, BitConverter.ToInt32(BitConverter.GetBytes(f), 0), 4); break;
                    case double d: tags.Append('d'); WriteNumber(data, BitConverter.DoubleToInt64Bits(d), 8); break;
                    case bool b: tags.Append(b ? 'T' : 'F'); break;
                    case string s: tags.Append('s'); WriteString(data, s); break;
                    default: throw new ArgumentException("No OSC type for " + (arg == null ? "null" : arg.GetType().Name));
                }
            }
            var packet = new MemoryStream();
            WriteString(packet, address);
            WriteString(packet, tags.ToString());
            data.WriteTo(packet);
            return packet.ToArray();
        }

        private static void WriteString(MemoryStream stream, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(new byte[4 - bytes.Length % 4], 0, 4 - bytes.Length % 4);
        }

        private static void WriteNumber(MemoryStream stream, long value, int size)
        {
            for (int i = size - 1; i >= 0; i--) stream.WriteByte((byte)(value >> (8 * i)));
        }
    }
}
