using System;
using System.Linq;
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
        /// Runs the main window on its own UI thread, calls the test once it is shown, then closes it
        /// and forgets its windows.
        /// </summary>
        private static void WithMainWindow(Action<frmMain> test)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                var form = new frmMain();
                form.Shown += (s, e) => form.BeginInvoke(new Action(() =>
                {
                    try { test(form); } catch (Exception ex) { error = ex; }
                    form.Close();
                }));
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            AppContext.Default.RemoveContent(AppContext.ID_DEBUG_WIN, false);
            AppContext.Default.RemoveContent(AppContext.ID_KEYWIZARD_WIN, false);
            if (error != null) throw error;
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
            });
            Assert.False(AppContext.Default.ConnectionMonitor.IsOpened);
        }

        [Fact]
        public void LanguageMenuRelocalizesKeyWizard()
        {
            WithMainWindow(form =>
            {
                var wizard = AppContext.Default.GetContent(AppContext.ID_KEYWIZARD_WIN);
                var languages = ((ToolStripMenuItem)form.MainMenuStrip.Items[0]).DropDownItems;
                languages[1].PerformClick();
                Assert.Equal("zh-CN", AppContext.Default.Culture);
                Assert.Equal("钥匙向导", wizard.Controls[0].Text);
                languages[0].PerformClick();
                Assert.Equal("Key wizard", wizard.Controls[0].Text);
            });
        }
    }
}
