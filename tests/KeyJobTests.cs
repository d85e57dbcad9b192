/*
 * Tests KeyFormManager's key jobs against the test device: reading and writing key memory through
 * a text box, reading and writing pages, unlocking, generating, downloading a key script, and
 * translating device texts. The constructor places a text box tagged 3 in a group box on a context
 * form and builds a one-function script for socket 2. That script becomes the current key script.
 * Each job's outcome is then checked through key memory, the device's downloads or the last log
 * line.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Mirorel.KC501.Studio;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.KeyForms;
using Mirorel.KC501.Studio.Script;
using Xunit;
using AppContext = Mirorel.KC501.Studio.AppContext;

namespace KC501Studio.Tests
{
    public class KeyJobTests
    {
        private readonly KeyFormManager manager;
        /// <summary>
        /// The Tag 3 on this box is what the "rd_3" and "wr_3" jobs below fill and read.
        /// </summary>
        private readonly TextBox box = new TextBox() { Tag = 3 };
        private readonly ScriptFile script;

        public KeyJobTests()
        {
            TestDevice.Connect();
            var form = new ContextDockContent() { Context = AppContext.Default };
            var group = new GroupBox();
            group.Controls.Add(box);
            form.Controls.Add(group);
            manager = new KeyFormManager(form);
            script = new ScriptFile(ScriptBuilder.Write("key.bin", new[] { "KEYFUNC" }, sock: 2));
            AppContext.Default.CurrentKeyScript = script;
            TestDevice.Log().WriteLine("");
        }

        private FunctionInfo Function
        {
            get { return script.Functions[0]; }
        }

        private static string LastLogLine()
        {
            // TrimEnd removes the trailing line break, so Last returns the final written line
            // instead of an empty one. Trim then drops any leftover '\r'.
            return TestDevice.Log().LogText.TrimEnd().Split('\n').Last().Trim();
        }

        [Fact]
        public void ReadToTextBoxShowsKeyMemoryAsHex()
        {
            TestDevice.Device.KeyMemory[0x10] = 0xAB;
            manager.ReadToTextBox("rd_3", Function, new byte[] { 0x10 }, 4);
            // Reading 4 bytes at 0x10 gives the 0xAB set above, then three bytes straight from key
            // memory. Each byte is shown as two uppercase hex digits with no separator.
            Assert.Equal("AB" + string.Concat(TestDevice.Device.KeyMemory.Skip(0x11).Take(3).Select(b => b.ToString("X2"))), box.Text);
        }

        [Fact]
        public void WrittenPageReadsBack()
        {
            // The first byte is the address and the rest are data, so 1, 2, 3 go to 0x20. ReadPage
            // takes only the address and a count of 3.
            Assert.NotNull(manager.WritePage(Function, new byte[] { 0x20, 1, 2, 3 }));
            var page = manager.ReadPage(Function, new byte[] { 0x20 }, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, page.Buffer);
        }

        [Fact]
        public void WriteFromTextBoxLogsTheAnswerAndSkipsOddHex()
        {
            box.Text = "A1B2";
            manager.WriteFromTextBox("wr_3", Function, new byte[] { 0x30 });
            // The line ends with the device's answer byte, 00.
            Assert.EndsWith("] 00", LastLogLine());
            Assert.Equal(new byte[] { 0xA1, 0xB2 }, TestDevice.Device.KeyMemory.Skip(0x30).Take(2));

            // "A1B" has an odd number of hex digits, so nothing is sent and the device's log line
            // count must not change.
            int calls = TestDevice.Device.LogLines.Count;
            box.Text = "A1B";
            manager.WriteFromTextBox("wr_3", Function, new byte[] { 0x30 });
            Assert.Equal(calls, TestDevice.Device.LogLines.Count);
        }

        [Fact]
        public void UnlockAndGenerateLogSuccess()
        {
            manager.Unlock(Function, new byte[] { 0x40 });
            Assert.EndsWith("Unlocked.", LastLogLine());

            // Generate asks for input, and this handler answers with 0x50 and 0x77. The last
            // assert expects 0x77 at key address 0x50. The handler is removed in finally so no
            // other test gets this answer.
            OnCommandEventHandler answer = (s, e) =>
            {
                if (e.CommandName == AppContext.EVENT_DEVICE_INPUT)
                    AppContext.Default.FetchDeviceProxy().ResponseInputRequestion(((DeviceInputEventArgs)e.CommandData).Message, new byte[] { 0x50, 0x77 });
            };
            AppContext.Default.OnCommand += answer;
            try
            {
                manager.Generate(Function);
            }
            finally
            {
                AppContext.Default.OnCommand -= answer;
            }
            Assert.EndsWith("Key generated.", LastLogLine());
            Assert.Equal(0x77, TestDevice.Device.KeyMemory[0x50]);
        }

        [Fact]
        public void DownloadScriptSendsConfigCodeAndPinMap()
        {
            // Config and code go to download slots 16 and 18, and the socket-2 pin map goes to
            // slot 20.
            Assert.True(manager.DownloadScript(script, true));
            Assert.Equal(script.ConfigData, TestDevice.Device.Downloads[16]);
            Assert.Equal(script.Code, TestDevice.Device.Downloads[18]);
            Assert.Equal(new byte[] { 1, 3, 0, 5, 6, 3, 8, 8, 1, 2, 0, 5, 6, 3, 8, 8 }, TestDevice.Device.Downloads[20]);
        }

        [Fact]
        public void NoAnswerLogsFailureTexts()
        {
            // With the device stopped, each job gets no answer and writes its own failure text to
            // the log. Connect in finally brings the device back.
            TestDevice.Stop();
            try
            {
                manager.ReadToTextBox("rd_3", Function, new byte[] { 0 }, 4);
                Assert.EndsWith("read failed.", LastLogLine());
                // Even-length hex is set so the write reaches the device and fails there, unlike
                // the odd-hex case, which sends nothing.
                box.Text = "00";
                manager.WriteFromTextBox("wr_3", Function, new byte[] { 0 });
                Assert.EndsWith("write failed.", LastLogLine());
                manager.Unlock(Function, new byte[] { 0 });
                Assert.EndsWith("Unlocking failed.", LastLogLine());
                manager.Generate(Function, new byte[] { 0 });
                Assert.EndsWith("Generating the key failed.", LastLogLine());
            }
            finally
            {
                TestDevice.Connect();
            }
        }

        [Fact]
        public void DeviceStringTranslatesFromKeyScriptTexts()
        {
            // Texts come from the xths folder next to the executable. key.json goes with the
            // current script key.bin, and key_zh.json holds the Chinese texts.
            string xths = Path.Combine(Localizer.GetExePath(), "xths");
            Directory.CreateDirectory(xths);
            File.WriteAllText(Path.Combine(xths, "key.json"), "{\"KEY_OK\": \"Key %d at %02X\"}");
            File.WriteAllText(Path.Combine(xths, "key_zh.json"), "{\"KEY_OK\": \"钥匙 %d 于 %02X\"}");
            // After "I:", "#KEY_OK" names a JSON text, and the comma-separated values after the
            // double quote fill its sequences: %d takes 5 and %02X takes 1F as written, giving
            // "Key 5 at 1F".
            Assert.Equal("Key 5 at 1F", DeviceString.Parse("I:#KEY_OK\"5,1F", AppContext.Default).ToFormatString());
            Assert.Equal("plain text", DeviceString.Parse("I:plain text", AppContext.Default).ToFormatString());
            // An unsupported sequence uses up one index; a '%' at the end stays.
            Assert.Equal("Rate %s: 1F 5", DeviceString.Parse("I:Rate %s: %02X %d\"x,1F,5", AppContext.Default).ToFormatString());
            Assert.Equal("done 100%", DeviceString.Parse("I:done 100%", AppContext.Default).ToFormatString());
            var culture = Thread.CurrentThread.CurrentUICulture;
            // The zh file is used while the UI culture is zh-CN. The culture is restored in
            // finally so later tests get English texts again.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            try
            {
                Assert.Equal("钥匙 7 于 0A", DeviceString.Parse("I:#KEY_OK\"7,0A", AppContext.Default).ToFormatString());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }
    }
}
