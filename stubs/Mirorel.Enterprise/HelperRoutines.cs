// Stand-in for the maker's helper library (Mirorel.Enterprise), which no registry serves:
// byte-order conversions, the XOR checksum, hex text and JSON, written from the program's calls.
using System;
using System.Text;
using Newtonsoft.Json;

namespace Mirorel.Enterprise
{
    public static class HelperRoutines
    {
        /// <summary>
        /// Writes the low <paramref name="size"/> bytes of a value, big-endian when bigEndian is true.
        /// </summary>
        private static byte[] ToBytes(ulong value, int size, bool bigEndian)
        {
            byte[] data = new byte[size];
            for (int i = 0; i < size; i++)
            {
                data[bigEndian ? size - 1 - i : i] = (byte)(value >> (8 * i));
            }
            return data;
        }

        private static ulong FromBytes(byte[] data, int offset, int size, bool bigEndian)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value |= (ulong)data[offset + (bigEndian ? size - 1 - i : i)] << (8 * i);
            }
            return value;
        }

        public static byte[] UShort2ByteArray(this ushort value, bool bigEndian = true)
        {
            return ToBytes(value, 2, bigEndian);
        }

        public static byte[] UInt2ByteArray(this uint value, bool bigEndian = true)
        {
            return ToBytes(value, 4, bigEndian);
        }

        public static byte[] Int2ByteArray(int value, bool bigEndian = true)
        {
            return ToBytes((uint)value, 4, bigEndian);
        }

        public static short ByteArray2Short(byte[] data, bool bigEndian = true)
        {
            return ByteArray2Short(data, 0, bigEndian);
        }

        public static short ByteArray2Short(byte[] data, int offset, bool bigEndian = true)
        {
            return (short)FromBytes(data, offset, 2, bigEndian);
        }

        public static int ByteArray2Int(byte[] data, int offset, bool bigEndian = true)
        {
            return (int)FromBytes(data, offset, 4, bigEndian);
        }

        public static uint ByteArray2UInt(byte[] data, int offset, bool bigEndian = true)
        {
            return (uint)FromBytes(data, offset, 4, bigEndian);
        }

        public static long ByteArray2Int64(byte[] data, int offset, bool bigEndian = true)
        {
            return (long)FromBytes(data, offset, 8, bigEndian);
        }

        /// <summary>
        /// The XOR of size bytes from offset.
        /// </summary>
        public static byte CalculateCRC(byte[] data, int offset, int size)
        {
            byte crc = 0;
            for (int i = offset; i < offset + size; i++)
            {
                crc ^= data[i];
            }
            return crc;
        }

        /// <summary>
        /// Each byte as two hex digits with the prefix before it and the separator between bytes,
        /// e.g. "0x" and " " give "0x01 0xAB"; in reverse the bytes are written last first.
        /// </summary>
        public static string ToHexArrayString(this byte[] data, int offset, int count, string prefix, string separator, bool lowerCase, bool reverse = false)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    text.Append(separator);
                }
                byte b = data[reverse ? offset + count - 1 - i : offset + i];
                text.Append(prefix).Append(b.ToString(lowerCase ? "x2" : "X2"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads text written by ToHexArrayString with the same prefix, separator and order.
        /// </summary>
        public static byte[] HexStringToByteArray(string text, string prefix, string separator, bool reverse)
        {
            if (!string.IsNullOrEmpty(separator))
            {
                text = text.Replace(separator, "");
            }
            if (!string.IsNullOrEmpty(prefix))
            {
                text = text.Replace(prefix, "");
            }
            byte[] data = new byte[text.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[reverse ? data.Length - 1 - i : i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            }
            return data;
        }

        public static string SerializeToJSONEx(object value, bool indented, bool ignoreNull)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings()
                {
                    NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
        }

        public static T DeserializeFromJSONEx<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// The exception and each inner exception, one line each with its type and message.
        /// </summary>
        public static string PrintExceptionMessageGraph(Exception ex)
        {
            StringBuilder text = new StringBuilder();
            for (string indent = ""; ex != null; ex = ex.InnerException, indent += "  ")
            {
                text.AppendLine(indent + ex.GetType().FullName + ": " + ex.Message);
            }
            return text.ToString();
        }
    }
}
