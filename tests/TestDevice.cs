/*
 * Test helpers for two jobs. TestDevice runs a device on COM3 through AppContext.Default's
 * ConnectionMonitor and records every command event the context raises in one shared list. It also
 * keeps a connected flag from those events, so tests call Connect, optionally Stop or Reconnect,
 * and poll with WaitUntil or WaitForEvent. ScriptBuilder assembles script files section by section
 * and patches the section offsets into a header reserved at the start. All of this state is
 * static, and the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using KC501DeviceStandIn;
using Mirorel.KC501.Studio;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Script;
using Xunit;
using AppContext = Mirorel.KC501.Studio.AppContext;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KC501Studio.Tests
{
    /// <summary>
    /// The device stand-in on COM3 in the test folder, connected through AppContext.Default's own
    /// ConnectionMonitor, and the events the context raises.
    /// </summary>
    public static class TestDevice
    {
        /// <summary>
        /// Null until Connect creates it. Stop disposes and clears it, so the next Connect starts a
        /// fresh device.
        /// </summary>
        public static KC501Device Device;
        /// <summary>
        /// Filled by the context's event handler, possibly on another thread, so every read and
        /// write locks the list.
        /// </summary>
        public static readonly List<CommandEventArgs> Events = new List<CommandEventArgs>();
        /// <summary>
        /// Volatile because the event handler writes it while WaitUntil polls it from the test
        /// thread.
        /// </summary>
        private static volatile bool connected;

        /// <summary>
        /// Runs once, before first use, so the handler is subscribed only once and no event is
        /// recorded twice.
        /// </summary>
        static TestDevice()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            AppContext.Default.Culture = "en-US";
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            // Disposes a still-running device when the test domain unloads.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { if (Device != null) Device.Dispose(); };
            AppContext.Default.OnCommand += (s, e) =>
            {
                lock (Events) Events.Add(e);
                if (e.CommandName == AppContext.EVENT_DEVICE_CONNECTED) connected = true;
                if (e.CommandName == AppContext.EVENT_DEVICE_DISCONNECTED) connected = false;
            };
        }

        /// <summary>
        /// The firmware argument only takes effect when a new device is created and is ignored
        /// while one is already running. Fails the test if no connect event arrives within 20
        /// seconds.
        /// </summary>
        public static DeviceProxy Connect(byte[] firmware = null)
        {
            if (Device == null)
            {
                Device = new KC501Device("COM3");
                if (firmware != null) Device.FirmwareVersion = firmware;
                Device.Start();
            }
            // A closed monitor has let its device go without a disconnect event.
            if (!AppContext.Default.FetchDeviceProxy().IsAvailable) connected = false;
            AppContext.Default.ConnectionMonitor.Open();
            Assert.True(WaitUntil(() => connected, 20000), "the stand-in did not connect");
            return AppContext.Default.FetchDeviceProxy();
        }

        /// <summary>
        /// Stops the stand-in and connects a new one, with the given firmware version, so the context
        /// raises its connect events again.
        /// </summary>
        public static DeviceProxy Reconnect(byte[] firmware = null)
        {
            // Connect first guarantees a device for Stop to dispose. Clearing Events before Stop
            // means the wait below can only find the new disconnect.
            Connect();
            lock (Events) Events.Clear();
            Stop();
            Assert.NotNull(WaitForEvent(AppContext.EVENT_DEVICE_DISCONNECTED));
            return Connect(firmware);
        }

        public static void Stop()
        {
            // Needs a running Device, so call it only after Connect.
            Device.Dispose();
            Device = null;
        }

        /// <summary>
        /// Checks the condition before any wait, so a condition that is already true returns at
        /// once. Otherwise it polls every 20 ms and returns false once the time limit is exceeded.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public static CommandEventArgs WaitForEvent(string name, int milliseconds = 10000)
        {
            CommandEventArgs found = null;
            // Find returns the earliest matching event, and found stays null on timeout.
            WaitUntil(() => { lock (Events) found = Events.Find(e => e.CommandName == name); return found != null; }, milliseconds);
            return found;
        }

        /// <summary>
        /// The log window registered in the context, created when missing.
        /// </summary>
        public static frmDebug Log()
        {
            var log = AppContext.Default.GetContent(AppContext.ID_DEBUG_WIN) as frmDebug;
            // Covers a window that was never registered and one that was closed. In both cases the
            // old entry is removed and a new frmDebug is registered.
            if (log == null || log.IsDisposed)
            {
                AppContext.Default.RemoveContent(AppContext.ID_DEBUG_WIN, false);
                log = (frmDebug)AppContext.Default.AddContent(AppContext.ID_DEBUG_WIN, new frmDebug());
            }
            return log;
        }
    }

    /// <summary>
    /// Writes script files in the format ScriptFile reads: a 22-byte header, then the function
    /// table, the config with its ports and the registers, each zlib-compressed, then the code.
    /// </summary>
    public static class ScriptBuilder
    {
        public static readonly string[] ChipFunctions = { "BOOT", "INIT", "BACKUPINIT", "WRITEINIT", "END" };

        /// <summary>
        /// Writes into the base directory and returns the full path. For example, the five
        /// ChipFunctions give a table of 2 + 5 × 36 = 182 bytes before compression.
        /// </summary>
        public static string Write(string name, string[] functions, uint sock = 0, bool inOrder = true)
        {
            var table = new MemoryStream();
            table.Write(BitConverter.GetBytes((short)functions.Length), 0, 2);
            for (int i = 0; i < functions.Length; i++)
            {
                // Name in ASCII at offset 0, zero-padded, and a 1-based index at offset 32.
                var entry = new byte[36];
                Encoding.ASCII.GetBytes(functions[i]).CopyTo(entry, 0);
                BitConverter.GetBytes((uint)(i + 1)).CopyTo(entry, 32);
                table.Write(entry, 0, entry.Length);
            }
            // 86 bytes: sock at offset 8, a port count of 1 at offset 64, then a 20-byte port name
            // field.
            var config = new byte[64 + 2 + 20];
            BitConverter.GetBytes(sock).CopyTo(config, 8);
            BitConverter.GetBytes((short)1).CopyTo(config, 64);
            Encoding.ASCII.GetBytes("Port").CopyTo(config, 66);
            var register = new byte[531];
            Encoding.ASCII.GetBytes("Register").CopyTo(register, 0);
            // The code section stays uncompressed.
            byte[][] sections = { Zlib(table.ToArray()), Zlib(config), Zlib(register), new byte[] { 0xC0, 0xDE } };
            var file = new MemoryStream();
            // Header placeholder, filled in once every section offset is known.
            file.Write(new byte[22], 0, 22);
            var offsets = new List<int>();
            foreach (var section in sections)
            {
                offsets.Add((int)file.Length);
                file.Write(section, 0, section.Length);
            }
            var bytes = file.ToArray();
            Encoding.ASCII.GetBytes("KCS1").CopyTo(bytes, 0);
            // The code offset is stored as an int. The config and register offsets are 16-bit, and
            // setting inOrder to false swaps them.
            BitConverter.GetBytes(offsets[3]).CopyTo(bytes, 14);
            BitConverter.GetBytes((ushort)(inOrder ? offsets[1] : offsets[2])).CopyTo(bytes, 18);
            BitConverter.GetBytes((ushort)(inOrder ? offsets[2] : offsets[1])).CopyTo(bytes, 20);
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Builds a zlib stream: a 2-byte header, raw deflate data, then the Adler-32 of the input.
        /// leaveOpen keeps output usable after the deflater's disposal flushes.
        /// </summary>
        public static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflater = new DeflateStream(output, CompressionMode.Compress, true))
            {
                deflater.Write(data, 0, data.Length);
            }
            // Adler-32 modulo 65521. For input {1, 2}: a=2, b=2, then a=4, b=6, so adler is
            // 0x00060004.
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            // Big-endian, as zlib stores the checksum.
            for (int shift = 24; shift >= 0; shift -= 8) output.WriteByte((byte)(adler >> shift));
            return output.ToArray();
        }
    }
}
