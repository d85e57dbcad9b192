/*
 * Builds and parses one frame of the serial protocol: a 0x80 marker, a two-byte length, a two-byte
 * command, the data and a one-byte check value. The length counts the command and data, so a whole
 * frame is length + 4 bytes. Serialize sets len itself, and Deserialize reports where the next
 * parse should start even when it returns null.
 */
using System;
using Mirorel.Enterprise;

namespace Mirorel.KC501.Studio
{
    public class COMProtocol
    {
        public ushort len { get; set; }
        public ushort cmd { get; set; }
        public byte[] data { get; set; }

        /// <summary>
        /// Recomputes len from data before writing, so any len set beforehand is ignored. For 3
        /// data bytes len is 5 and the frame is 9 bytes, with the check value taken over the first
        /// 8.
        /// </summary>
        public byte[] Serialize(bool addFlags=true)
        {
            int size = 6;
            if (data != null && data.Length>0)
            {
                size += data.Length;
                this.len = (ushort)(data.Length + 2);
            }
            else
            {
                this.len = 2;
            }
            byte[] ret = new byte[size];

            int offset = 0;
            ret[offset] = 0x80;
            offset += 1;

            Array.Copy(Mirorel.Enterprise.HelperRoutines.UShort2ByteArray(this.len), 0, ret, offset, 2);
            offset += 2;

            Array.Copy(Mirorel.Enterprise.HelperRoutines.UShort2ByteArray(this.cmd), 0, ret, offset, 2);
            offset += 2;

            if (len > 2)
            {
                Array.Copy(this.data, 0, ret, offset, data.Length);
                offset += data.Length;
            }

            // The check value is the XOR of every byte from the marker through the last data byte.
            ret[offset] = CalculateCRC(ret, 0, ret.Length - 1);

            return ret;
        }

        /// <summary>
        /// Returns null in three ways that set nextParseIndex differently: a missing marker skips
        /// one byte, a frame not yet complete leaves it at offset so the caller can wait for more
        /// bytes, and a complete frame with a wrong check value moves past the whole frame.
        /// </summary>
        public static COMProtocol Deserialize(byte[] data, int offset, int size, out int nextParseIndex)
        {
            nextParseIndex = offset;

            if (data[offset] != 0x80)
            {
                nextParseIndex = offset + 1;
                return null;
            }

            if (size < 3)
            {
                return null;
            }

            ushort len = (ushort)Mirorel.Enterprise.HelperRoutines.ByteArray2Short(data, offset + 1, true);
            int idx = offset + 3;
            // Marker, length field, the len bytes of command and data, and the check byte must all
            // lie within size.
            if (len + 1 + 2 + 1 <= size)
            {
                nextParseIndex = offset + 1 + 2 + len + 1;
                COMProtocol proto = new COMProtocol();
                proto.len = len;
                proto.cmd = (ushort)Mirorel.Enterprise.HelperRoutines.ByteArray2Short(data, idx, true);
                idx += 2;

                proto.data = new byte[len - 2];
                if (proto.data.Length > 0)
                {
                    Array.Copy(data, idx, proto.data, 0, proto.data.Length);
                    idx += proto.data.Length;
                }

                if (data[idx] != Mirorel.Enterprise.HelperRoutines.CalculateCRC(data, offset, 3 + len))
                {
                    return null;
                }

                return proto;
            }
            else
            {
                return null;
            }
        }

        private byte CalculateCRC(byte[] data,int offset, int size)
        {
            byte crc = data[offset];
            for (int i = offset + 1; i < size + offset; i++)
            {
                crc = (byte)(crc ^ data[i]);
            }

            return crc;
        }
    }
}
