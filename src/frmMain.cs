/*
 * Builds the main window and registers it and its dock panel with the shared AppContext. Load
 * shows the key wizard, starts the OTA manager, subscribes to context commands and opens the
 * connection monitor. FormClosed closes the monitor, unsubscribes, disposes OTA and unregisters
 * the form. Context commands are replayed on the UI thread, where they become log lines, an
 * automatic upgrade or an input box. ShowWait and CloseWait work from any thread through the
 * registered MainForm.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using WeifenLuo.WinFormsUI.Docking;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.KeyForms;
using Mirorel.KC501.Studio.UI;

namespace Mirorel.KC501.Studio
{
    /// <summary>
    /// The main window: the body dock panel with the log window and the key wizard, the language
    /// menu, the connection monitor and the firmware upgrade.
    /// </summary>
    public class frmMain : Form
    {
        public AppContext Context { get; private set; }
        public OTAManager OTA { get; private set; }
        private Form waitBox;

        public frmMain()
        {
            this.Context = AppContext.Default;
            this.Text = "KC501 Studio";
            this.Size = new Size(1000, 700);

            var body = new DockPanel() { Dock = DockStyle.Fill, Theme = new PlainTheme(), DocumentStyle = DocumentStyle.DockingWindow };
            this.Controls.Add(body);
            var menu = new MenuStrip();
            var language = new ToolStripMenuItem("Language");
            language.DropDownItems.Add("English", null, (s, e) => ChangeCulture("en-US"));
            language.DropDownItems.Add("中文", null, (s, e) => ChangeCulture("zh-CN"));
            menu.Items.Add(language);
            // The menu is added after the fill-docked panel. WinForms docks from the last control
            // in the collection, so the menu takes the top and the panel fills the rest.
            this.Controls.Add(menu);
            this.MainMenuStrip = menu;

            // Static ShowWait and CloseWait find the form through MainForm. Clearing it on close
            // makes them drop further requests.
            Context.MainForm = this;
            Context.BodyDockPanel = body;
            this.Load += frmMain_Load;
            this.FormClosed += frmMain_FormClosed;
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            Context.ShowDebugWinIfNecessary();
            Context.AddContent(AppContext.ID_KEYWIZARD_WIN, new frmKeyWizard()).Show(Context.BodyDockPanel, DockState.Document);
            // OTA exists before the command subscription because the connected-event branch reads
            // OTA.HasNewFirmware.
            this.OTA = new OTAManager(Context);
            this.OTA.OTAStateChanged += OTA_OTAStateChanged;
            // Subscribing in Load means the window handle already exists when BeginInvoke posts.
            // The subscription is in place before the monitor opens.
            Context.OnCommand += Context_OnCommand;
            Context.ConnectionMonitor.Open();
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            Context.ConnectionMonitor.Close();
            Context.OnCommand -= Context_OnCommand;
            this.OTA.Dispose();
            Context.MainForm = null;
        }

        private void ChangeCulture(string culture)
        {
            Context.Culture = culture;
            Context.StoreSettings();
            // The thread cultures are set before the broadcast, so handlers that run directly on
            // this thread already read the new culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
            Context.TriggerCommand(new CommandEventArgs(AppContext.EVENT_CULTURE_CHANGED, culture));
        }

        private void OTA_OTAStateChanged(OTAManager sender, OTAState args)
        {
            // When Error is null the reason is empty. Otherwise the error's Message is used as a
            // text key and localized.
            Localizer.Localize(m => Context.WriteInfoLog(string.Format(m.Text("OTAStateMessage"), args.Firmware, args.Progress,
                args.Error == null ? "" : m.Text(args.Error.Message))));
        }

        /// <summary>
        /// Device events arrive on background threads; they are handled on the UI thread without
        /// holding up the thread that reads the device.
        /// </summary>
        private void Context_OnCommand(object sender, CommandEventArgs args)
        {
            // A disposed form cannot take BeginInvoke, so events that arrive after closing are
            // dropped.
            if (this.IsDisposed)
            {
                return;
            }
            this.BeginInvoke(new Action(() =>
            {
                // The sending thread's culture comes along with BeginInvoke; texts follow the
                // chosen one.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Context.Culture);
                var proxy = Context.FetchDeviceProxy();
                switch (args.CommandName)
                {
                    case AppContext.EVENT_DEVICE_CONNECTED:
                        Localizer.Localize(m => Context.WriteInfoLog(string.Format(m.Text("DeviceConnectedMessage"), proxy.Device.DeviceID, proxy.Device.FirmwareVersion)));
                        if (Context.IsUpgradeAutomatically && OTA.HasNewFirmware)
                        {
                            OTA.StartOTAIfNecessary();
                        }
                        break;
                    case AppContext.EVENT_DEVICE_DISCONNECTED:
                        Localizer.Localize(m => Context.WriteInfoLog(m.Text("DeviceDisconnectedMessage")));
                        break;
                    case AppContext.EVENT_DEVICE_OUTPUT:
                        Context.WriteLog(DeviceString.Parse(((DeviceOutputEventArgs)args.CommandData).Text, Context).ToFormatString());
                        break;
                    case AppContext.EVENT_DEVICE_INPUT:
                        var input = (DeviceInputEventArgs)args.CommandData;
                        // InputBox blocks the UI thread until the user answers. Cancel gives an
                        // empty string, which sends zero bytes, and ASCII encoding turns non-ASCII
                        // characters into '?'.
                        proxy.ResponseInputRequestion(input.Message, Encoding.ASCII.GetBytes(Interaction.InputBox(input.Text, this.Text, "")));
                        break;
                }
            }));
        }

        public static void ShowWait(string text)
        {
            PostWaitBoxMessage(new WaitBoxMessage() { Type = WaitBoxMessageType.Show, Text = text });
        }

        public static void CloseWait()
        {
            PostWaitBoxMessage(new WaitBoxMessage() { Type = WaitBoxMessageType.Close });
        }

        private static void PostWaitBoxMessage(WaitBoxMessage message)
        {
            var main = AppContext.Default.MainForm as frmMain;
            if (main == null || main.IsDisposed)
            {
                return;
            }
            // From another thread the work is queued and the caller returns at once. On the UI
            // thread it runs directly.
            var work = new WaitBoxMessageQueueWorkDelegate(main.WaitBoxWork);
            if (main.InvokeRequired)
            {
                main.BeginInvoke(work, message);
            }
            else
            {
                work(message);
            }
        }

        private void WaitBoxWork(WaitBoxMessage message)
        {
            // An open box is always closed first, so at most one exists. Show replaces it with a
            // new box, and Close leaves none.
            if (waitBox != null)
            {
                waitBox.Close();
                waitBox = null;
            }
            if (message.Type == WaitBoxMessageType.Show)
            {
                waitBox = new Form() { Text = this.Text, Size = new Size(300, 100), FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
                waitBox.Controls.Add(new Label() { Text = message.Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                // Show with an owner keeps the box above the main window without blocking it,
                // unlike ShowDialog.
                waitBox.Show(this);
            }
        }
    }
}
