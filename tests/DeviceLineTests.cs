/*
 * Exercises the device proxy against the test device that TestDevice connects. The tests cover
 * losing and regaining the link, mode queries and jumps, RPC reads that arrive in several blocks,
 * downloads with progress events, and device log and input requests passed through AppContext.
 * Each test starts from TestDevice.Connect. Where a test waits for an event, the event list is
 * first cleared under its lock, so an event left by an earlier connection cannot satisfy the wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio;
using Mirorel.KC501.Studio.Core;
using Xunit;
using AppContext = Mirorel.KC501.Studio.AppContext;

namespace KC501Studio.Tests
{
    public class DeviceLineTests
    {
        [Fact]
        public void MonitorReportsLossOfStandInAndConnectsAgain()
        {
            var proxy = TestDevice.Connect();
            // Without this clear, WaitForEvent could return a disconnect event from an earlier
            // test instead of the one caused by Stop.
            lock (TestDevice.Events) TestDevice.Events.Clear();
            TestDevice.Stop();
            Assert.NotNull(TestDevice.WaitForEvent(AppContext.EVENT_DEVICE_DISCONNECTED));
            // After the link is lost the proxy object still exists, but its calls fail within the
            // 1000 ms timeout. RPCFunc returns null and Jump returns false, and neither throws.
            Assert.Null(proxy.RPCFunc(1, 14, null, -1, 1000));
            Assert.False(proxy.Jump(0, 1000));

            // Reconnecting reuses the same proxy. The pre-connect event carries proxy.Device, and
            // the version fields and FPGA id are read again from the test device.
            TestDevice.Connect();
            var device = TestDevice.Device;
            Assert.Same(proxy.Device, TestDevice.WaitForEvent(AppContext.EVENT_DEVICE_PRECONNECTED).CommandData);
            Assert.Equal(device.DeviceId, proxy.Device.DeviceID);
            Assert.Equal("1.0", proxy.Device.FirmwareVersion);
            Assert.Equal("1.0", proxy.Device.FPGAVersion);
            Assert.Equal("1.0", proxy.Device.HardwareVersion);
            Assert.Equal("12345678", proxy.ExtraInformation.FPGAID);
            Assert.Equal("1.0", proxy.Device.ExtraInformation.EDogICFirewareVersion);
        }

        [Fact]
        public void ProxyQueriesJumpsAndFetchesResults()
        {
            var proxy = TestDevice.Connect();
            // With the device in mode 0, JumpIfNecessary has work to do and returns true, and
            // QueryMode then reports 1.
            TestDevice.Device.Mode = 0;
            Assert.Equal(0, proxy.QueryMode());
            Assert.True(AppContext.Default.JumpIfNecessary());
            Assert.Equal(1, proxy.QueryMode());
            Assert.True(proxy.ValidateDevice());
            Assert.Equal(0x10000, proxy.RPCFetchStorageSize());
            // This raw call must report the same size as RPCFetchStorageSize. The payload is read
            // from size.Index, not from 0.
            var size = proxy.RPCNotFunc(0xFFE1, HelperRoutines.Int2ByteArray(4), 0);
            Assert.Equal(0x10000, HelperRoutines.ByteArray2Int(size.Buffer, size.Index, true));

            // A 600-byte chip read is answered in two blocks.
            var chip = proxy.RPCFunc(1, 14, new byte[] { 11, 1, 0, 0, 2, 0x58, 0, 0, 1, 0, 1, 0 }, -1);
            Assert.Equal(600, chip.Available);
            // The expected bytes run 0x100, 0x101 and so on, cast to byte, so they wrap every 256.
            // The two blocks only match this sequence if they are joined in order.
            Assert.Equal(Enumerable.Range(0x100, 600).Select(a => (byte)a), chip.Buffer.Skip(chip.Index).Take(600));

            // 600 bytes take two follow-up fetches; the key memory fills the first 256 of them.
            TestDevice.Device.KeyMemory[0] = 0x5A;
            // Setting KeyMemory[0] to a distinct value first means the comparison of the first 256
            // bytes fails if the result did not come from key memory.
            var result = proxy.RPCFunc(1, 12, new byte[] { 1, 0 }, 600);
            Assert.Equal(600, result.Available);
            Assert.Equal(TestDevice.Device.KeyMemory, result.Buffer.Take(256));
        }

        [Fact]
        public void DownloadSendsOneFrameOrNumberedBlocks()
        {
            var proxy = TestDevice.Connect();
            var progress = new List<SendProgressChangedEventArgs>();
            SendProgressChangedEventHandler handler = (s, e) => progress.Add(e);
            proxy.OnDownloadProgressChanged += handler;
            try
            {
                var small = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
                // 100 bytes go as a single frame, so Single requires exactly one progress event,
                // and it is already at 1.0.
                Assert.NotNull(proxy.Download(16, small, 3000));
                Assert.Equal(small, TestDevice.Device.Downloads[16]);
                Assert.True(progress.Single().IsSuccess && progress.Single().Progress == 1.0);

                progress.Clear();
                var large = Enumerable.Range(0, 1500).Select(i => (byte)(i * 7)).ToArray();
                // 1500 bytes are sent as numbered blocks and raise four progress events. The extra
                // 0x0203 becomes the device's firmware version bytes 2 and 3.
                Assert.NotNull(proxy.Download(0, large, 3000, 0x0203));
                Assert.Equal(large, TestDevice.Device.Downloads[0]);
                Assert.Equal(new byte[] { 2, 3 }, TestDevice.Device.FirmwareVersion);
                Assert.Equal(4, progress.Count);
                Assert.True(progress.All(p => p.IsSuccess) && progress.Last().Progress == 1.0);
            }
            finally
            {
                // The proxy is reused by later tests, so the handler must come off, or their
                // downloads would keep adding to this list.
                proxy.OnDownloadProgressChanged -= handler;
            }
        }

        [Fact]
        public void DeviceLogLinesAndInputRequestsReachTheContext()
        {
            var proxy = TestDevice.Connect();
            lock (TestDevice.Events) TestDevice.Events.Clear();
            // The handler answers the device's input request with 0x08 and 0xA5. The asserts below
            // expect 0xA5 both in the result and at key address 8.
            OnCommandEventHandler answer = (s, e) =>
            {
                if (e.CommandName == AppContext.EVENT_DEVICE_INPUT)
                    proxy.ResponseInputRequestion(((DeviceInputEventArgs)e.CommandData).Message, new byte[] { 0x08, 0xA5 });
            };
            AppContext.Default.OnCommand += answer;
            try
            {
                // The 5000 ms timeout has to cover the round trip through the input event and the
                // handler's answer.
                var result = proxy.RPCFunc(1, 12, new byte[] { 0 }, 1, 5000);
                Assert.Equal(0xA5, result.Buffer[0]);
                Assert.Equal(0xA5, TestDevice.Device.KeyMemory[8]);
                var input = (DeviceInputEventArgs)TestDevice.WaitForEvent(AppContext.EVENT_DEVICE_INPUT).CommandData;
                Assert.Equal("Input the key address", input.Text);
                var output = (DeviceOutputEventArgs)TestDevice.WaitForEvent(AppContext.EVENT_DEVICE_OUTPUT).CommandData;
                Assert.Equal("I:key 1 bytes at 0x08", output.Text);
            }
            finally
            {
                AppContext.Default.OnCommand -= answer;
            }
        }
    }
}
