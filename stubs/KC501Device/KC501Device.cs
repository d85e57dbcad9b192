// Stand-in for the KC501 programmer device (a device is not rebuilt). It serves a pseudo-terminal
// whose slave is linked under a port name (default COM3) in the working directory, frames and
// parses the KC501 bytes itself, and answers from its own state: versions, mode, a 64 KiB chip
// memory, a 256-byte key memory and what was downloaded to it. An answer longer than a 512-byte
// frame is split into numbered blocks.
// Usage: mono KC501Device.exe [port] [firmware major.minor] [fpga major.minor]
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace KC501DeviceStandIn
{
    public class KC501Device : IDisposable
    {
        [DllImport("libc")] private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc")] private static extern IntPtr ttyname(int fd);
        [DllImport("libc")] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int poll(int[] fds, uint count, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);

        public const int ChipMemorySize = 0x10000;
        public const uint ChipId = 0x24C02001;

        public string PortPath { get; private set; }
        public string DeviceId = "KC501-STANDIN-000001";
        public byte[] FirmwareVersion = { 1, 0 };
        public byte[] FpgaVersion = { 1, 0 };
        public byte[] DogVersion = { 1, 0 };
        public byte[] FpgaId = { 0x12, 0x34, 0x56, 0x78 };
        public byte Mode;
        public readonly byte[] ChipMemory = new byte[ChipMemorySize];
        public readonly byte[] KeyMemory = new byte[256];
        /// <summary>The last complete payload downloaded for each type.</summary>
        public readonly Dictionary<byte, byte[]> Downloads = new Dictionary<byte, byte[]>();
        public readonly List<string> LogLines = new List<string>();

        private int master = -1, slave = -1;
        private volatile bool running;
        private Thread reader;
        private readonly List<byte> received = new List<byte>();
        private readonly Dictionary<byte, Queue<byte>> results = new Dictionary<byte, Queue<byte>>();
        private readonly MemoryStream download = new MemoryStream();
        private byte no;

        public KC501Device(string portPath = "COM3")
        {
            PortPath = portPath;
            for (int a = 0; a < ChipMemorySize; a++)
            {
                ChipMemory[a] = (byte)(a & 0xFF);
            }
        }

        public static void Main(string[] args)
        {
            var device = new KC501Device(args.Length > 0 ? args[0] : "COM3");
            if (args.Length > 1) device.FirmwareVersion = ParseVersion(args[1]);
            if (args.Length > 2) device.FpgaVersion = ParseVersion(args[2]);
            device.Start();
            Console.WriteLine("KC501 stand-in on " + device.PortPath);
            Thread.Sleep(Timeout.Infinite);
        }

        private static byte[] ParseVersion(string text)
        {
            string[] parts = text.Split('.');
            return new[] { byte.Parse(parts[0]), byte.Parse(parts[1]) };
        }

        public void Start()
        {
            if (openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed");
            }
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            System.IO.File.Delete(PortPath);
            symlink(Marshal.PtrToStringAnsi(ttyname(slave)), PortPath);
            running = true;
            reader = new Thread(ReadLoop) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// Stops serving and closes both ends, so the program sees the device go.
        /// </summary>
        public void Dispose()
        {
            running = false;
            if (reader != null) reader.Join();
            close(master);
            close(slave);
            System.IO.File.Delete(PortPath);
        }

        private void ReadLoop()
        {
            while (running)
            {
                byte[] frame = ReadFrame();
                if (frame != null)
                {
                    lock (this) Handle(frame);
                }
            }
        }

        /// <summary>
        /// The next whole frame with a good checksum (ID in byte 4, data after the header), or null
        /// when nothing came within a short wait.
        /// </summary>
        private byte[] ReadFrame()
        {
            while (running)
            {
                while (received.Count > 0 && received[0] != 0x80) received.RemoveAt(0);
                if (received.Count >= 3)
                {
                    int length = ((received[1] << 8) | received[2]) & 0xFFF;
                    if (length < 6)
                    {
                        received.RemoveAt(0);
                        continue;
                    }
                    if (received.Count >= length)
                    {
                        byte[] frame = received.GetRange(0, length).ToArray();
                        received.RemoveRange(0, length);
                        byte crc = 0;
                        foreach (byte b in frame) crc ^= b;
                        if (crc == 0) return frame;
                        continue;
                    }
                }
                var fds = new int[] { master, 1 };
                if (poll(fds, 1, 100) <= 0) return null;
                var buffer = new byte[4096];
                int count = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (count <= 0) return null;
                received.AddRange(new ArraySegment<byte>(buffer, 0, count));
            }
            return null;
        }

        private static byte[] Data(byte[] frame)
        {
            int header = (frame[4] & 0x20) != 0 ? 9 : 5;
            var data = new byte[frame.Length - header - 1];
            Array.Copy(frame, header, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// A block count above 0 sends a split frame: the split flag, then block count and index.
        /// </summary>
        private void Send(byte messageNo, byte id, byte[] data, int blockCount = 0, int blockIndex = 0)
        {
            int header = blockCount > 0 ? 9 : 5;
            int length = header + data.Length + 1;
            var frame = new byte[length];
            frame[0] = 0x80;
            frame[1] = (byte)(0x10 | (length >> 8));
            frame[2] = (byte)length;
            frame[3] = messageNo;
            frame[4] = (byte)(blockCount > 0 ? id | 0x20 : id);
            if (blockCount > 0)
            {
                BigEndian((uint)blockCount, 2).CopyTo(frame, 5);
                BigEndian((uint)blockIndex, 2).CopyTo(frame, 7);
            }
            Array.Copy(data, 0, frame, header, data.Length);
            for (int i = 0; i < length - 1; i++) frame[length - 1] ^= frame[i];
            write(master, frame, (IntPtr)frame.Length);
        }

        /// <summary>
        /// An answer whose frame would pass 512 bytes goes as numbered blocks of at most 502 data
        /// bytes, each starting with the request's number.
        /// </summary>
        private void Answer(byte requestNo, params byte[] data)
        {
            const int part = 501;
            int blocks = 5 + 1 + data.Length + 1 > 512 ? (data.Length + part - 1) / part : 0;
            byte answerNo = ++no;
            for (int i = 0; i < Math.Max(blocks, 1); i++)
            {
                int size = blocks > 0 ? Math.Min(part, data.Length - i * part) : data.Length;
                var reply = new byte[size + 1];
                reply[0] = requestNo;
                Array.Copy(data, i * part, reply, 1, size);
                Send(answerNo, 0x1F, reply, blocks, i + 1);
            }
        }

        private static byte[] BigEndian(uint value, int size)
        {
            var bytes = new byte[size];
            for (int i = 0; i < size; i++) bytes[size - 1 - i] = (byte)(value >> (8 * i));
            return bytes;
        }

        private static uint ReadBigEndian(byte[] data, int offset, int size)
        {
            uint value = 0;
            for (int i = 0; i < size; i++) value = (value << 8) | data[offset + i];
            return value;
        }

        private void Handle(byte[] frame)
        {
            byte requestNo = frame[3];
            byte id = (byte)(frame[4] & 0x1F);
            byte[] data = Data(frame);
            switch (id)
            {
                case 0:
                    var handshake = new List<byte> { 1 };
                    handshake.AddRange(Encoding.ASCII.GetBytes(DeviceId.PadRight(20).Substring(0, 20)));
                    handshake.Add(0x10);
                    handshake.AddRange(FirmwareVersion);
                    handshake.AddRange(FpgaVersion);
                    handshake.AddRange(data);
                    Answer(requestNo, handshake.ToArray());
                    break;
                case 6:
                    Answer(requestNo, FpgaId[0], FpgaId[1], FpgaId[2], FpgaId[3], DogVersion[0], DogVersion[1]);
                    break;
                case 4:
                    Answer(requestNo, 0, Mode);
                    break;
                case 3:
                    Mode = 1;
                    Answer(requestNo, 0);
                    break;
                case 1:
                    HandleDownload(frame, data);
                    Answer(requestNo, 0);
                    break;
                case 2:
                    HandleRPC(requestNo, data);
                    break;
            }
        }

        /// <summary>
        /// Each frame carries the type byte, a 2-byte version for firmware types 0-2, then its
        /// part of the payload; the last block completes it.
        /// </summary>
        private void HandleDownload(byte[] frame, byte[] data)
        {
            bool split = (frame[4] & 0x20) != 0;
            int blockCount = split ? (frame[5] << 8) | frame[6] : 1;
            int blockIndex = split ? (frame[7] << 8) | frame[8] : 1;
            byte type = data[0];
            int skip = type <= 2 ? 3 : 1;
            if (blockIndex == 1) download.SetLength(0);
            download.Write(data, skip, data.Length - skip);
            if (blockIndex == blockCount)
            {
                Downloads[type] = download.ToArray();
                var version = new[] { data[1], data[2] };
                if (type == 0) FirmwareVersion = version;
                if (type == 1) FpgaVersion = version;
                if (type == 2) DogVersion = version;
            }
        }

        private void HandleRPC(byte requestNo, byte[] data)
        {
            uint type = ReadBigEndian(data, 0, 2);
            if (type == 0xFFE1)
            {
                Answer(requestNo, BigEndian(ChipMemorySize, 4));
            }
            else if (type == 0xFFE0)
            {
                int count = (int)ReadBigEndian(data, 2, 4);
                Queue<byte> result;
                var chunk = new List<byte>();
                if (results.TryGetValue(requestNo, out result))
                {
                    while (chunk.Count < count && result.Count > 0) chunk.Add(result.Dequeue());
                }
                Answer(requestNo, chunk.ToArray());
            }
            else if (type == 14)
            {
                ChipFunction(requestNo, data);
            }
            else if (type == 12)
            {
                KeyFunction(requestNo, data);
            }
            else if (type != 0)
            {
                Answer(requestNo, 0);
            }
        }

        /// <summary>
        /// The block after the function line: length of the rest of the header, command, count,
        /// address, block size, then the data.
        /// </summary>
        private void ChipFunction(byte requestNo, byte[] data)
        {
            uint line = ReadBigEndian(data, 2, 4);
            if (data.Length < 18)
            {
                Log("I:call line " + line);
                Answer(requestNo, 0);
                return;
            }
            byte command = data[7];
            int start = 7 + data[6];
            int count = (int)ReadBigEndian(data, 8, 4);
            int address = (int)ReadBigEndian(data, 12, 4);
            if ((command == 1 || command == 2) && address + Math.Max(count, data.Length - start) > ChipMemorySize)
            {
                Log(string.Format("E:0x{0:X4} is outside the chip", address));
                Answer(requestNo, 1);
            }
            else if (command == 1 && count == 0)
            {
                Log("I:read id");
                Answer(requestNo, BigEndian(ChipId, 4));
            }
            else if (command == 1)
            {
                Log(string.Format("I:read {0} bytes at 0x{1:X4}", count, address));
                var bytes = new byte[count];
                Array.Copy(ChipMemory, address, bytes, 0, count);
                Answer(requestNo, bytes);
            }
            else if (command == 2)
            {
                Log(string.Format("I:write {0} bytes at 0x{1:X4}", data.Length - start, address));
                Array.Copy(data, start, ChipMemory, address, Math.Max(0, data.Length - start));
                Answer(requestNo, 0);
            }
            else
            {
                Log(string.Format("I:command {0} at line {1}", command, line));
                Answer(requestNo, 0);
            }
        }

        /// <summary>
        /// The first length-prefixed block: a key memory address, then the bytes to write there.
        /// The result left for 0xFFE0 is the key memory from that address on.
        /// </summary>
        private void KeyFunction(byte requestNo, byte[] data)
        {
            byte[] block = new byte[data.Length > 6 ? data[6] : 0];
            if (data.Length > 7) Array.Copy(data, 7, block, 0, Math.Min(block.Length, data.Length - 7));
            if (block.Length == 0)
            {
                block = AskInput("Input the key address");
            }
            int address = block.Length > 0 ? block[0] : 0;
            Array.Copy(block, 1, KeyMemory, address, Math.Max(0, Math.Min(block.Length - 1, KeyMemory.Length - address)));
            Log(string.Format("I:key {0} bytes at 0x{1:X2}", block.Length - 1, address));
            results[requestNo] = new Queue<byte>(new ArraySegment<byte>(KeyMemory, address, KeyMemory.Length - address));
            Answer(requestNo, 0);
        }

        private void Log(string text)
        {
            LogLines.Add(text);
            var line = new List<byte> { 0x00, 0x0D };
            line.AddRange(Encoding.ASCII.GetBytes(text));
            Send(++no, 2, line.ToArray());
        }

        /// <summary>
        /// Sends the prompt and waits for the program's answer: its number, a length and the bytes.
        /// </summary>
        private byte[] AskInput(string prompt)
        {
            byte promptNo = ++no;
            var request = new List<byte> { 0x00, 0x0A };
            request.AddRange(Encoding.ASCII.GetBytes(prompt));
            Send(promptNo, 2, request.ToArray());
            while (running)
            {
                byte[] frame = ReadFrame();
                if (frame == null || (frame[4] & 0x1F) != 0x1F) continue;
                byte[] reply = Data(frame);
                if (reply.Length >= 2 && reply[0] == promptNo)
                {
                    var input = new byte[Math.Min(reply[1], reply.Length - 2)];
                    Array.Copy(reply, 2, input, 0, input.Length);
                    return input;
                }
            }
            return new byte[0];
        }
    }
}
