/*
 * A byte array with its fill state. COMRequestHandler reads into it at Available and, when
 * compacting, moves unparsed bytes to the front and resets Index to 0.
 */
using System;

namespace Mirorel.KC501.Studio
{
    public class StateBuffer
    {
        /// <summary>
        /// 传输缓冲区
        /// </summary>
        public byte[] Buffer { get; set; }

        /// <summary>
        /// 新数据拷贝位置
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 缓冲区长度
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// 可用数据长度
        /// </summary>
        public int Available { get; set; }

        /// <summary>
        /// Starts empty, with Length equal to the array size.
        /// </summary>
        public static StateBuffer CreateNewBuffer(int size)
        {
            return new StateBuffer() { Available = 0, Buffer = new byte[size], Index = 0, Length = size };
        }
    }
}
