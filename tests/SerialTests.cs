/*
 * Tests the serial layer against libc pseudo-terminals whose slave ends are linked under COM
 * names, so SerialPort can open them. The tests cover the COMProtocol and KC501Message frame
 * formats, resync after bad or partial input, a request and reply over a real port, port scanning,
 * and the heartbeat timer. Pty plays the device. What the code under test writes to the port is
 * read from the master end, and replies are written there.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Mirorel.KC501.Studio;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Protocols;
using Xunit;

namespace KC501Studio.Tests
{
    public class SerialTests
    {
        /// <summary>
        /// The far end of a port: a pseudo-terminal whose slave is linked as a COM name in the
        /// test folder.
        /// </summary>
        private class Pty : IDisposable
        {
            [DllImport("libc")] private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
            [DllImport("libc")] private static extern IntPtr ttyname(int fd);
            [DllImport("libc")] private static extern int symlink(string target, string link);
            [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc")] private static extern int close(int fd);
            private readonly int master, slave;
            private readonly string link;

            public Pty(string link)
            {
                this.link = link;
                // Any earlier link of the same name is deleted first, because symlink does not
                // replace an existing file.
                openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                File.Delete(link);
                symlink(Marshal.PtrToStringAnsi(ttyname(slave)), link);
            }

            public byte[] Read(int count)
            {
                var data = new byte[count];
                // read may return fewer bytes than asked, so this loops until count bytes have
                // arrived, each time asking only for what is still missing.
                for (int done = 0; done < count; )
                {
                    var part = new byte[count - done];
                    int n = (int)read(master, part, (IntPtr)part.Length);
                    Array.Copy(part, 0, data, done, n);
                    done += n;
                }
                return data;
            }

            public void Write(byte[] data)
            {
                write(master, data, (IntPtr)data.Length);
            }

            public void Dispose()
            {
                // Both ends and the link are removed so the next test can reuse the same COM name.
                close(master);
                close(slave);
                File.Delete(link);
            }
        }

        /// <summary>
        /// Traced from the Serialize asserts: 0x80, then 5 (the command's two bytes plus three data
        /// bytes), command 0x0102, data 1 2 3, and the XOR of every earlier byte as checksum.
        /// </summary>
        private static readonly byte[] Frame = { 0x80, 0x00, 0x05, 0x01, 0x02, 1, 2, 3, 0x80 ^ 0x05 ^ 0x01 ^ 0x02 ^ 1 ^ 2 ^ 3 };

        private static COMRequest Request(SerialPort port)
        {
            // Index, Length and Available all cover the whole frame, so all nine bytes are sent.
            return new COMRequest(port, new StateBuffer() { Buffer = Frame, Index = 0, Length = Frame.Length, Available = Frame.Length });
        }

        [Fact]
        public void FramesRoundTripWithXorChecksum()
        {
            Assert.Equal(Frame, new COMProtocol() { cmd = 0x0102, data = new byte[] { 1, 2, 3 } }.Serialize());
            int next;
            var proto = COMProtocol.Deserialize(Frame, 0, Frame.Length, out next);
            Assert.Equal(0x0102, proto.cmd);
            Assert.Equal(new byte[] { 1, 2, 3 }, proto.data);
            // next is the offset just past the frame.
            Assert.Equal(9, next);
            // A frame with no data has 2 where 5 stood, and its checksum is 0x80 ^ 0 ^ 2 ^ 0 ^ 7 =
            // 0x85.
            Assert.Equal(new byte[] { 0x80, 0, 2, 0, 7, 0x85 }, new COMProtocol() { cmd = 7 }.Serialize());
        }

        [Fact]
        public void BadFramesResyncOrWait()
        {
            int next;
            var bad = (byte[])Frame.Clone();
            // The checksum is flipped, so the frame has the right length but fails the check, and
            // next skips all 9 bytes.
            bad[8] ^= 0xFF;
            Assert.Null(COMProtocol.Deserialize(bad, 0, bad.Length, out next));
            Assert.Equal(9, next);
            var shifted = new byte[] { 0x11 }.Concat(Frame).ToArray();
            // With a stray byte first, next is 1, the 0x80 where the caller should try again.
            Assert.Null(COMProtocol.Deserialize(shifted, 0, shifted.Length, out next));
            Assert.Equal(1, next);
            // Only 6 of 9 bytes are present, so next stays 0 and the caller waits for more data
            // instead of skipping.
            Assert.Null(COMProtocol.Deserialize(Frame, 0, 6, out next));
            Assert.Equal(0, next);

            // With two frames back to back, the first is returned, Continue is set, and the next
            // frame starts at 9.
            var args = new FormatArgs() { Data = Frame.Concat(Frame).ToArray(), Offset = 0, Available = 18 };
            Assert.NotNull(COMProtocolFormatter.Deserialize(args));
            Assert.True(args.Continue);
            Assert.Equal(9, args.NextPackageOffset);
            // 9 bad bytes, a stray byte and a good frame make 19. A frame is still returned and
            // the offset reaches 19, so the formatter passed over both bad parts by itself.
            args = new FormatArgs() { Data = bad.Concat(shifted).ToArray(), Offset = 0, Available = 19 };
            Assert.NotNull(COMProtocolFormatter.Deserialize(args));
            Assert.Equal(19, args.NextPackageOffset);

            // KC501 frames: a split header still arriving waits, a size too small for a frame
            // resyncs, and a frame behind a stray byte is found.
            var split = new KC501Message() { Header = new KC501MessageHeader() { ID = 0x1F, Splited = true, BlockCount = 2, BlockIndex = 1 }, data = new byte[] { 7 } }.Serialize();
            Assert.Null(KC501Message.Deserialize(split.Take(7).ToArray(), 0, 7, out next));
            Assert.Equal(0, next);
            Assert.Null(KC501Message.Deserialize(new byte[] { 0x80, 0x10, 0x02, 1, 0x1F, 0, 0 }, 0, 7, out next));
            Assert.Equal(1, next);
            args = new FormatArgs() { Data = new byte[] { 0x11 }.Concat(split).ToArray(), Offset = 0, Available = split.Length + 1 };
            // The formatter skips the leading 0x11, and the BlockCount of 2 set above survives the
            // round trip.
            Assert.Equal(2, KC501MessageFormater.Deserialize(args).Header.BlockCount);
        }

        [Fact]
        public void RequestWritesFrameAndReturnsFirstReply()
        {
            using (var pty = new Pty("COM7"))
            using (var port = new SerialPort("COM7", 115200))
            {
                port.Open();
                // A stray byte before the reply is skipped.
                var reply = new byte[] { 0x11 }.Concat(new COMProtocol() { cmd = 0x0201, data = new byte[] { 9 } }.Serialize()).ToArray();
                // The far end reads the full request before replying, so the reply cannot arrive
                // ahead of it.
                var far = Task.Run(() => { var got = pty.Read(Frame.Length); pty.Write(reply); return got; });
                var response = Request(port).GetResponse();
                var result = response.SendRequestForResult(3000);
                Assert.Equal(Frame, far.Result);
                Assert.Null(result.Error);
                Assert.Equal(0x0201, result.Data.cmd);
                Assert.Equal(new byte[] { 9 }, result.Data.data);

                // The same response sends again, and with no reply times out.
                var sent = Task.Run(() => pty.Read(Frame.Length));
                // The same response sends again. With no reply, the 300 ms wait ends with a
                // TimeoutException in Error and null Data, while the far end still receives the
                // frame.
                var silent = response.SendRequestForResult(300);
                Assert.IsType<TimeoutException>(silent.Error);
                Assert.Null(silent.Data);
                Assert.True(sent.Wait(1000));

                // SendRequest does not wait for a reply, so the frame is read straight from the
                // far end.
                Request(port).GetResponse().SendRequest();
                Assert.Equal(Frame, pty.Read(Frame.Length));
            }
        }

        [Fact]
        public void ScanListsPortsThatOpen()
        {
            using (new Pty("COM7"))
            {
                // COM8 is deleted so a leftover link cannot make it openable; only ports that open
                // are listed.
                File.Delete("COM8");
                var ports = COMManager.ScanCOMPorts();
                Assert.Contains("COM7", ports);
                Assert.DoesNotContain("COM8", ports);
            }
        }

        private class CountingAction : IHeartbeatAction
        {
            public int Count;
            /// <summary>
            /// Interlocked because DoHeartbeat runs on another thread while the test reads Count.
            /// </summary>
            public void DoHeartbeat() { Interlocked.Increment(ref Count); }
        }

        [Fact]
        public void HeartbeatRunsOnlyAfterAQuietInterval()
        {
            var action = new CountingAction();
            using (var heartbeat = new HeartbeatProvider(1000, action))
            {
                // Eight resets 200 ms apart span 1.6 s but never leave 1000 ms of quiet, so no
                // heartbeat fires. Once the resets stop, one must come within 3 s.
                for (int i = 0; i < 8; i++)
                {
                    heartbeat.Reset();
                    Thread.Sleep(200);
                }
                Assert.Equal(0, action.Count);
                Assert.True(TestDevice.WaitUntil(() => action.Count > 0, 3000));
                // After Stop, waiting 1.6 s is longer than one interval, so any further heartbeat
                // would change the count.
                heartbeat.Stop();
                int count = action.Count;
                Thread.Sleep(1600);
                Assert.Equal(count, action.Count);
            }
        }
    }
}
