/*
 * Tests firmware upgrades. Files written to the fws folder next to the executable are matched by
 * name against the versions the test device reports, and OTAManager downloads the chosen file and
 * reports OTAState changes. Most tests write their files and then reconnect the device through
 * ConnectManager. They then wait on the collected states for completion or an error. The
 * constructor and Dispose empty fws, so files from one test are never offered in another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mirorel.KC501.Studio;
using Mirorel.KC501.Studio.Core;
using Xunit;
using AppContext = Mirorel.KC501.Studio.AppContext;

namespace KC501Studio.Tests
{
    public class FirmwareTests : IDisposable
    {
        private readonly string fws = Path.Combine(Localizer.GetExePath(), "fws");
        private readonly List<OTAState> states = new List<OTAState>();

        public FirmwareTests()
        {
            Directory.CreateDirectory(fws);
            // Called here too, so fws also starts empty when files remain from an earlier run.
            Dispose();
        }

        public void Dispose()
        {
            foreach (var file in Directory.GetFiles(fws)) File.Delete(file);
        }

        private byte[] WriteFirmware(string name, int size)
        {
            // Each byte is i*13 truncated to a byte, so a shifted or reordered download fails the
            // comparison.
            var data = Enumerable.Range(0, size).Select(i => (byte)(i * 13)).ToArray();
            File.WriteAllBytes(Path.Combine(fws, name), data);
            return data;
        }

        private OTAState WaitForState(Func<OTAState, bool> condition)
        {
            OTAState found = null;
            // States are added under the same lock from the manager's event. This returns the
            // first matching state, or null after 30 seconds.
            TestDevice.WaitUntil(() => { lock (states) found = states.FirstOrDefault(condition); return found != null; }, 30000);
            return found;
        }

        /// <summary>
        /// A new stand-in connects after the manager is made, so the manager checks fws/ for it.
        /// </summary>
        private OTAManager ConnectManager(byte[] firmware = null)
        {
            // The handler is attached before Reconnect, so no state of an upgrade started by the
            // connect is missed.
            var ota = new OTAManager(AppContext.Default);
            ota.OTAStateChanged += (s, e) => { lock (states) states.Add(e); };
            TestDevice.Reconnect(firmware);
            return ota;
        }

        [Fact]
        public void MainWindowUpgradesNewerMainFirmwareOnConnect()
        {
            // With automatic upgrade on, reconnecting alone starts the upgrade; this test never
            // calls StartOTAIfNecessary.
            AppContext.Default.IsUpgradeAutomatically = true;
            TestDevice.Connect();
            var form = MainWindowTests.Open();
            try
            {
                // The second field, 0, is the firmware index checked below, and 1.1 is newer than
                // the device's 1.0.
                var data = WriteFirmware("1_0_main_1.1.bin", 1200);
                form.OTA.OTAStateChanged += (s, e) => { lock (states) states.Add(e); };
                var proxy = TestDevice.Reconnect();
                var done = WaitForState(s => s.Progress >= 100 || s.Error != null);
                Assert.Null(done.Error);
                Assert.Equal(0, done.Firmware);
                Assert.Equal(data, TestDevice.Device.Downloads[0]);
                // The device is detected again so the proxy reads the version reported after the
                // upgrade.
                Assert.True(proxy.DeviceDetect());
                Assert.Equal("1.1", proxy.Device.FirmwareVersion);
                var log = (frmDebug)AppContext.Default.GetContent(AppContext.ID_DEBUG_WIN);
                // The log window lives on the UI thread, so its text is read through form.Invoke.
                Assert.True(TestDevice.WaitUntil(() => ((string)form.Invoke(new Func<string>(() => log.LogText))).Contains("Firmware 0 upgrade: 100%"), 5000));
            }
            finally
            {
                MainWindowTests.Close(form);
            }
        }

        [Fact]
        public void FpgaFirmwareIsChosenByIdAndMask()
        {
            // The 1.2 file is newer, but its id and mask do not fit FPGAID 12345678, so it is
            // never chosen.
            var extra = new ExtraDeviceInfo() { FPGAID = "12345678" };
            WriteFirmware("1_1_00000000_FFFFFFFF_1.2.bin", 10);
            Assert.Null(FirmwareHelper.FindFirmware(1, 1, extra));
            var data = WriteFirmware("1_1_78560000_FFFF0000_1.1.bin", 700);
            Assert.EndsWith("1_1_78560000_FFFF0000_1.1.bin", FirmwareHelper.FindFirmware(1, 1, extra));
            // With no ExtraDeviceInfo there is no FPGA id to test, so no file is found.
            Assert.Null(FirmwareHelper.FindFirmware(1, 1, null));

            // Both files stay in fws. The later check that Downloads[1] holds the 700-byte data
            // therefore also proves the 1.2 file was passed over.
            using (var ota = ConnectManager())
            {
                Assert.True(ota.HasNewFirmware);
                ota.StartOTAIfNecessary();
                var done = WaitForState(s => s.Progress >= 100 || s.Error != null);
                Assert.Null(done.Error);
                Assert.Equal(1, done.Firmware);
                Assert.Equal(data, TestDevice.Device.Downloads[1]);
                Assert.Equal(new byte[] { 1, 1 }, TestDevice.Device.FpgaVersion);
            }
        }

        [Fact]
        public void EncryptionChipFirmwareIsUpgraded()
        {
            // This file name has no id or mask. It is sent as firmware 2 and sets the chip version
            // to 1.1.
            var data = WriteFirmware("1_2_dog_1.1.bin", 10);
            using (var ota = ConnectManager())
            {
                Assert.True(ota.HasNewEncrytICFirmware);
                ota.StartOTAIfNecessary();
                var done = WaitForState(s => s.Progress >= 100 || s.Error != null);
                Assert.Null(done.Error);
                Assert.Equal(2, done.Firmware);
                Assert.Equal(data, TestDevice.Device.Downloads[2]);
                Assert.Equal(new byte[] { 1, 1 }, TestDevice.Device.DogVersion);
            }
        }

        [Fact]
        public void VersionsCompareByNumber()
        {
            WriteFirmware("1_0_main_10.0.bin", 10);
            // The device reports 9.0. Compared as text, "10.0" would sort before "9.0", so being
            // offered shows the parts are compared as numbers.
            using (var ota = ConnectManager(new byte[] { 9, 0 }))
            {
                Assert.True(ota.HasNewMainFirmware);
            }
        }

        [Fact]
        public void VersionOutOfRangeFailsTheStage()
        {
            // The device keeps each version part in one byte, as the two-byte version arrays
            // checked elsewhere show. 300 does not fit in a byte, and the stage reports OTAFailed.
            WriteFirmware("1_0_main_300.0.bin", 10);
            using (var ota = ConnectManager())
            {
                ota.StartOTAIfNecessary();
                Assert.Equal("OTAFailed", WaitForState(s => s.Error != null).Error.Message);
            }
        }

        [Fact]
        public void OlderOrEqualFirmwareIsNotOffered()
        {
            WriteFirmware("1_0_main_0.9.bin", 10);
            // 0.9 is older than 1.0 and the FPGA file's 1.0 equals the device's, so an equal
            // version does not count as new.
            WriteFirmware("1_1_78563412_FFFFFFFF_1.0.bin", 10);
            using (var ota = ConnectManager())
            {
                Assert.False(ota.HasNewFirmware);
            }
        }

        [Fact]
        public void LostDeviceDuringUpgradeReportsTheError()
        {
            // 400000 bytes keep the download running long enough to stop the device after the
            // first progress report.
            WriteFirmware("1_0_main_1.1.bin", 400000);
            using (var ota = ConnectManager())
            {
                ota.StartOTAIfNecessary();
                Assert.NotNull(WaitForState(s => s.Progress > 0));
                TestDevice.Stop();
                Assert.Equal("OTAFailed", WaitForState(s => s.Error != null).Error.Message);
            }
            // Stop leaves the device down, so it is connected again for the tests that follow.
            TestDevice.Connect();
        }
    }
}
