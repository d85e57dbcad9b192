/*
 * Runs the main window on its own STA thread and checks it from the test thread through Invoke.
 * The tests cover the windows docked at start, the wait box, the language menu, and answering
 * device input through a modal box. Open and Close are also used by other test classes. Each Open
 * must be followed by Close before the next Open, because one static field holds the UI thread and
 * the closed window's monitor needs time to stop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Mirorel.KC501.Studio;
using Mirorel.KC501.Studio.KeyForms;
using Xunit;
using AppContext = Mirorel.KC501.Studio.AppContext;

namespace KC501Studio.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Holds only the latest window's thread, so Open and Close must be paired and never
        /// nested.
        /// </summary>
        private static Thread uiThread;

        /// <summary>
        /// Starts the main window on its own UI thread and returns it once it is shown.
        /// </summary>
        internal static frmMain Open()
        {
            frmMain form = null;
            // Set in Shown, so Open returns only once the window is displayed. Otherwise the
            // 20-second wait fails the test.
            var shown = new ManualResetEvent(false);
            uiThread = new Thread(() =>
            {
                form = new frmMain();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment on its UI thread, and that must be
            // set before Start.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            Assert.True(shown.WaitOne(20000));
            return form;
        }

        /// <summary>
        /// Closes the main window and forgets its windows.
        /// </summary>
        internal static void Close(frmMain form)
        {
            // Closing on the window's own thread lets Application.Run return, and Join then waits
            // for that thread to end.
            form.Invoke(new Action(form.Close));
            uiThread.Join();
            // The closed monitor's scan loop ends within its one-second sleep; reopened before
            // that, it would keep scanning beside the new loop.
            Thread.Sleep(1500);
            // The debug and key wizard windows are removed from the shared AppContext, which
            // outlives this window.
            AppContext.Default.RemoveContent(AppContext.ID_DEBUG_WIN, false);
            AppContext.Default.RemoveContent(AppContext.ID_KEYWIZARD_WIN, false);
        }

        private static void WithMainWindow(Action<frmMain> test)
        {
            var form = Open();
            try
            {
                // The body runs on the UI thread and may touch controls directly. Invoke passes a
                // failing assert back to the test thread.
                form.Invoke(new Action(() => test(form)));
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void StartShowsLogWindowAndKeyWizard()
        {
            WithMainWindow(form =>
            {
                Assert.Same(form, AppContext.Default.MainForm);
                var log = Assert.IsType<frmDebug>(AppContext.Default.GetContent(AppContext.ID_DEBUG_WIN));
                var wizard = Assert.IsType<frmKeyWizard>(AppContext.Default.GetContent(AppContext.ID_KEYWIZARD_WIN));
                Assert.True(log.Visible && wizard.Visible);
                Assert.Equal(WeifenLuo.WinFormsUI.Docking.DockState.DockRight, log.DockState);
                Assert.True(AppContext.Default.ConnectionMonitor.IsOpened);
                frmMain.ShowWait("Please wait...");
                // The wait box is a form owned by the main window whose first control shows the
                // text, and CloseWait must remove it from OwnedForms.
                Assert.Contains(form.OwnedForms, f => f.Visible && f.Controls[0].Text == "Please wait...");
                frmMain.CloseWait();
                Assert.Empty(form.OwnedForms);
            });
            // Checked after Close: closing the window must also close the connection monitor.
            Assert.False(AppContext.Default.ConnectionMonitor.IsOpened);
        }

        [Fact]
        public void LanguageMenuRelocalizesKeyWizard()
        {
            WithMainWindow(form =>
            {
                var wizard = AppContext.Default.GetContent(AppContext.ID_KEYWIZARD_WIN);
                var languages = ((ToolStripMenuItem)form.MainMenuStrip.Items[0]).DropDownItems;
                // Item 1 switches to zh-CN and item 0 back to English. The wizard's first control
                // is relabelled each time.
                languages[1].PerformClick();
                Assert.Equal("zh-CN", AppContext.Default.Culture);
                Assert.Equal("钥匙向导", wizard.Controls[0].Text);
                languages[0].PerformClick();
                Assert.Equal("Key wizard", wizard.Controls[0].Text);
            });
        }

        [Fact]
        public void DeviceRequestsAreLoggedAndAnsweredFromAnInputBox()
        {
            var proxy = TestDevice.Connect();
            var form = Open();
            try
            {
                TestDevice.Device.KeyMemory[0x50] = 0x3C;
                // The call waits until its input request is answered, which needs the window's
                // modal box, so it runs on a task and the test thread stays free.
                var call = Task.Run(() => proxy.RPCFunc(1, 12, new byte[] { 0 }, 1, 10000));
                Form box = null;
                // OpenForms belongs to the UI thread, so this lookup is run through form.Invoke.
                Func<Form> findBox = () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                Assert.True(TestDevice.WaitUntil(() => (box = (Form)form.Invoke(findBox)) != null, 5000));
                form.Invoke(new Action(() =>
                {
                    Assert.Contains(box.Controls.Cast<Control>(), c => c.Text == "Input the key address");
                    // "P" is the character 0x50, so the device reads key address 0x50, where 0x3C
                    // was set, and the log shows a request at 0x50.
                    box.Controls.OfType<TextBox>().Single().Text = "P";
                    ((IButtonControl)box.AcceptButton).PerformClick();
                }));
                Assert.Equal(0x3C, call.Result.Buffer[0]);
                var log = (frmDebug)AppContext.Default.GetContent(AppContext.ID_DEBUG_WIN);
                Assert.True(TestDevice.WaitUntil(() => ((string)form.Invoke(new Func<string>(() => log.LogText))).Contains("] key 0 bytes at 0x50"), 5000));
            }
            finally
            {
                Close(form);
            }
        }
    }
}
