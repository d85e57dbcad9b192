/*
 * Holds the application's shared state as one lazily created instance: the main form and dock
 * panels, a name-keyed registry of docked windows, the loaded culture and configs, and the current
 * scripts. Windows and device code talk through it with string-named commands: TriggerCommand
 * raises OnCommand, and events from the connection monitor and the device proxy are forwarded into
 * it as commands. LoadSettings must run before FuncConfig, ImgConfig or Culture are used, and
 * BodyDockPanel must be set before the debug window is shown. Log text goes to the registered
 * debug window and is dropped when none is registered.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using System.IO;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Configs;
using System.Configuration;
using System.Threading;
using Mirorel.KC501.Studio.Properties;
using System.Globalization;
using Mirorel.Enterprise;
using System.Reflection;
using Mirorel.KC501.Studio.Protocols;
using Mirorel.KC501.Studio.Script;

namespace Mirorel.KC501.Studio
{
    public class AppContext
    {
        /// <summary>
        /// Every notification, from windows or from device events, arrives here; CommandName tells
        /// handlers which one it is and CommandData carries its payload.
        /// </summary>
        public event OnCommandEventHandler OnCommand;
        /// <summary>
        /// Handlers run synchronously on the calling thread, which for forwarded device events is
        /// whatever thread raised them, not necessarily the UI thread.
        /// </summary>
        public void TriggerCommand(CommandEventArgs args)
        {
            // The handlers are read once, so a window that unsubscribes meanwhile does not leave a
            // null to call.
            var handlers = OnCommand;
            if (handlers != null)
            {
                handlers(this, args);
            }
        }
        /// <summary>
        /// Keys for the docked-window registry used by AddContent, GetContent and RemoveContent;
        /// "debug" is also the Mode setting value that turns on debug mode.
        /// </summary>
        public const string ID_LEFTMENU_WIN = "leftmenu";
        public const string ID_ICTOPMENU_WIN = "ictopmenu";
        public const string ID_KEYTOPMENU_WIN = "keytopmenu";
        public const string ID_DEBUG_WIN = "debug";
        public const string ID_HEXEDITOR_WIN = "hexeditor";
        public const string ID_KEYWIZARD_WIN = "keywizard";

        /// <summary>
        /// Command names sent as CommandEventArgs.CommandName through TriggerCommand; handlers tell
        /// events apart by these strings, and all the values here are distinct.
        /// </summary>
        public const string EVENT_COMMAND_NEWFILE = "newfile";
        public const string EVENT_COMMAND_OPENFILE = "openfile";
        public const string EVENT_COMMAND_SAVEFILE = "savefile";
        public const string EVENT_COMMAND_ICCHANGED = "icchanged";
        public const string EVENT_COMMAND_KEYCHANGED = "keychanged";
        public const string EVENT_COMMAND_UNLOCKKEY = "unlockkey";
        public const string EVENT_COMMAND_GENERETEKEY = "generatekey";

        /// <summary>
        /// deviceinput and deviceoutput are raised in this class from the device proxy, and the
        /// three connection events from the connection monitor.
        /// </summary>
        public const string EVENT_DEVICE_INPUT = "deviceinput";
        public const string EVENT_DEVICE_OUTPUT = "deviceoutput";
        public const string EVENT_DEVICE_PRECONNECTED = "devicepreconnected";
        public const string EVENT_DEVICE_CONNECTED = "deviceconnected";
        public const string EVENT_DEVICE_DISCONNECTED = "devicedisconnected";
        public const string EVENT_KEYCOMFUNC_DOWNLOADED = "keycomfuncdownloaded";
        public const string EVENT_KEYSCRIPT_DOWNLOADED = "keyscriptdownloaded";
        public const string EVENT_ICSCRIPT_DOWNLOADED = "icscriptdownloaded";
        public const string EVENT_FILE_CHANGED = "filechanged";
        public const string EVENT_FILE_SAVED = "filesaved";

        public const string EVENT_COMMAND_ICREAD = "icread";
        public const string EVENT_COMMAND_ICWRITE = "icwrite";
        public const string EVENT_COMMAND_ICREADID = "icreadid";
        public const string EVENT_COMMAND_ICREADFSEC = "icreadfsec";
        public const string EVENT_COMMAND_ICERASE = "icerase";
        public const string EVENT_COMMAND_ICLOCK = "iclock";
        public const string EVENT_COMMAND_ICUNLOCK = "icunlock";

        public const string EVENT_CULTURE_CHANGED = "culturechanged";
        public const string EVENT_COMMAND_UPGRADE_PROGRESS_CHANGED = "upgradeprogresschanged";

        public const string EVENT_COMMAND_OTA = "appota";
        public const string EVENT_COMMAND_EE1NVR = "ee1nvr";
        public const string EVENT_COMMAND_EE2NVR = "ee2nvr";

        public const string EVENT_COMMAND_ICREADKEY = "icreadkey";
        public const string EVENT_COMMAND_CANSAVE = "cansave";

        public const string EVENT_COMMAND_ICUNLOCKREAD = "icunlockread";
        public const string EVENT_COMMAND_ICUNLOCKWRITE = "icunlockwrite";

        public const string EVENT_COMMAND_ICBACKUPREAD = "icbackupread";
        public const string EVENT_COMMAND_ICFORCEUNLOCK = "icforceunlock";

        #region Singleton
        private static AppContext instance = null;
        private static object syncroot = new object();

        /// <summary>
        /// Creates the single instance on first use; the lock stops two threads asking at once from
        /// building two, and the monitor's scan task does reach this getter alongside the UI.
        /// </summary>
        public static AppContext Default
        {
            get
            {
                lock (syncroot)
                {
                    if (instance == null)
                    {
                        instance = new AppContext();
                    }
                }

                return instance;
            }
        }
        #endregion

        public Form MainForm { get; set; }
        public DockPanel LeftDockPanel { get; set; }
        public DockPanel TopDockPanel { get; set; }
        public DockPanel BodyDockPanel { get; set; }
        /// <summary>
        /// True only when the Mode app setting equals "debug" in any letter case; it switches the
        /// configs to loose JSON files and turns on scan logging in the connection monitor.
        /// </summary>
        public bool IsDebugMode { get; private set; }
        public ConnectionMonitor ConnectionMonitor { get; private set; }
        /// <summary>
        /// Docked windows by name; every access goes through AddContent, RemoveContent or
        /// GetContent under innerSyncroot.
        /// </summary>
        private Dictionary<string,ContextDockContent> contents;
        private object innerSyncroot;
        
        
        public AppContext()
        {
            innerSyncroot = new object();
            contents = new Dictionary<string, ContextDockContent>();
            string mode = ConfigurationManager.AppSettings["Mode"];
            if (string.IsNullOrEmpty(mode))
            {
                IsDebugMode = false;
            }
            else
            {
                IsDebugMode = mode.ToLower() == ID_DEBUG_WIN;
            }
           
            // Creating the monitor does not start scanning; that begins after it is opened, as
            // ConnectionMonitor.AfterOpened shows.
            ConnectionMonitor = new ConnectionMonitor();
            this.ConnectionMonitor.OnConnect += new Protocols.ConnectEventHandler(ConnectionMonitor_OnConnect);
            this.ConnectionMonitor.OnDisconnect += new Protocols.DisconnectEventHandler(ConnectionMonitor_OnDisconnect);
        }

        /// <summary>
        /// Registers a window under a name and points it back at this context. When the name is
        /// already taken, the existing window is returned and the given one is neither registered
        /// nor given the context, so callers should keep using the returned value.
        /// </summary>
        public ContextDockContent AddContent(string name, ContextDockContent content)
        {
            lock (innerSyncroot)
            {
                if (!contents.ContainsKey(name))
                {
                    content.Context = this;
                    contents.Add(name, content);
                    return content;
                }
                else
                {
                    return contents[name];
                }
            }
        }

        /// <summary>
        /// Forgets the window under a name, by default closing and disposing it first; an unknown
        /// name is ignored. Passing false leaves the window alive for the caller to manage.
        /// </summary>
        public void RemoveContent(string name, bool dispose = true)
        {
            lock (innerSyncroot)
            {
                if (contents.ContainsKey(name))
                {
                    DockContent content = contents[name];
                    if (dispose)
                    {
                        content.Close();
                        content.Dispose();
                    }
                    contents.Remove(name);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name, which WriteLog and ShowDebugWinIfNecessary treat as
        /// the window being absent.
        /// </summary>
        public ContextDockContent GetContent(string name)
        {
            lock (innerSyncroot)
            {
                if (contents.ContainsKey(name))
                {
                    return contents[name];
                }
                return null;
            }
        }

        /// <summary>
        /// Appends a line to the debug window, prefixed with the local time, e.g. "[hh:mm:ss] [E]
        /// text" when called through WriteErrorLog. With no debug window registered the text is
        /// dropped. Off the UI thread the method re-enters itself through Invoke, blocking until
        /// the window has written the line.
        /// </summary>
        public void WriteLog(string text)
        {
            frmDebug d = (frmDebug)GetContent(ID_DEBUG_WIN);
            if (d == null)
            {
                return;
            }

            if (d.InvokeRequired)
            {
                try
                {
                    // Any failure of the marshalled call is swallowed, so this path does not throw
                    // to the caller.
                    d.Invoke(new OneStringParamDelegate(WriteLog), text);
                }
                catch
                {
                }
            }
            else
            {
                d.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text);
            }
        }


        public void WriteErrorLog(string text)
        {
            this.WriteLog("[E] " + text);
        }

        public void WriteInfoLog(string text)
        {
            this.WriteLog("[I] " + text);
        }

        public void WriteDebugLog(string text)
        {
            this.WriteLog("[D] " + text);
        }

        /// <summary>
        /// Creates and registers the debug window on first use, then shows it docked to the right
        /// of BodyDockPanel if it is hidden; repeat calls while it is visible change nothing.
        /// </summary>
        public void ShowDebugWinIfNecessary()
        {
            ContextDockContent content = GetContent(ID_DEBUG_WIN);
            if (content == null)
            {
                content = new frmDebug();
                AddContent(ID_DEBUG_WIN, content);
            }

            // The show step must run on the window's UI thread: off it, the method calls itself
            // again through Invoke, and on that second pass GetContent finds the window already
            // registered.
            if (content.InvokeRequired)
            {
                content.Invoke(new ActionDelegate(ShowDebugWinIfNecessary));
            }
            else
            {
                if (!content.Visible)
                {
                    content.Show(this.BodyDockPanel);
                    content.DockTo(this.BodyDockPanel, DockStyle.Right);
                }
            }
        }

        #region function config
        /// <summary>
        /// Null until LoadSettings has run, and replaced on each later call.
        /// </summary>
        public FunctionConfig FuncConfig { get; private set; }

        /// <summary>
        /// Looks for a string resource named after the culture, first the full name, then the part
        /// before the first '-', then the default resource. For Culture "de-AT" the tries are
        /// functions_de-AT, functions_de and then functions.
        /// </summary>
        private string LoadFunctionConfigResource()
        {
            Type type = typeof(Properties.Resources);
            PropertyInfo info = type.GetProperty("functions_"+ this.Culture, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null)
            {
                info = type.GetProperty("functions_" + this.Culture.Split(new char[] { '-' })[0], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (info == null)
                {
                    return Properties.Resources.functions;
                }
            }

            return (string)info.GetValue(null, BindingFlags.Static, null, null, Properties.Resources.Culture);
        }

        /// <summary>
        /// Same fallback order as LoadFunctionConfigResource, but over JSON files in the folder
        /// from Localizer.GetExePath: functions_de-AT.json, functions_de.json, then functions.json
        /// for "de-AT"; returns an empty string when none exists.
        /// </summary>
        private string LoadFunctionConfigFromFile()
        {
            string fileName = "functions_" + this.Culture + ".json";
            string path = Localizer.GetExePath();
            fileName = System.IO.Path.Combine(path, fileName);
            if (System.IO.File.Exists(fileName))
            {
                return System.IO.File.ReadAllText(fileName);
            }

            fileName = "functions_" + this.Culture.Split(new char[] { '-' })[0] + ".json";
            fileName = System.IO.Path.Combine(path, fileName);
            if (System.IO.File.Exists(fileName))
            {
                return System.IO.File.ReadAllText(fileName);
            }

            fileName = "functions.json";
            fileName = System.IO.Path.Combine(path, fileName);
            if (System.IO.File.Exists(fileName))
            {
                return System.IO.File.ReadAllText(fileName);
            }
            return "";
        }
        #endregion

        #region image config
        public ImageConfig[] ImgConfig { get; private set; }

        /// <summary>
        /// Image-config counterpart of LoadFunctionConfigResource, trying imgs_ with the full
        /// culture, then with the language part, then the default imgs resource.
        /// </summary>
        private string LoadImageConfigResource()
        {
            Type type = typeof(Properties.Resources);
            PropertyInfo info = type.GetProperty("imgs_" + this.Culture, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null)
            {
                info = type.GetProperty("imgs_" + this.Culture.Split(new char[] { '-' })[0], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (info == null)
                {
                    return Properties.Resources.imgs;
                }
            }

            return (string)info.GetValue(null, BindingFlags.Static, null, null, Properties.Resources.Culture);
        }

        /// <summary>
        /// Reads imgs_ with the full culture, imgs_ with the language part, or imgs.json from the
        /// exe folder, in that order, and returns an empty string when none exists.
        /// </summary>
        private string LoadImageConfigFromFile()
        {
            string fileName = "imgs_" + this.Culture + ".json";
            string path = Localizer.GetExePath();
            fileName = System.IO.Path.Combine(path, fileName);
            if (System.IO.File.Exists(fileName))
            {
                return System.IO.File.ReadAllText(fileName);
            }

            fileName = "imgs_" + this.Culture.Split(new char[] { '-' })[0] + ".json";
            fileName = System.IO.Path.Combine(path, fileName);
            if (System.IO.File.Exists(fileName))
            {
                return System.IO.File.ReadAllText(fileName);
            }

            fileName = "imgs.json";
            fileName = System.IO.Path.Combine(path, fileName);
            if (System.IO.File.Exists(fileName))
            {
                return System.IO.File.ReadAllText(fileName);
            }
            return "";
        }
        #endregion

        public ImageConfig CurrentImage { get; set; }

        /// <summary>
        /// Culture name such as "en-US"; the config loaders split it at '-' for their language
        /// fallback, so it must be set before they run.
        /// </summary>
        public string Culture { get; set; }
        public bool IsUpgradeAutomatically { get; set; }
        /// <summary>
        /// Restores Culture and the upgrade flag from the saved settings, fills an empty stored
        /// culture from the current UI culture and saves that once, then loads both configs. Normal
        /// mode reads them from embedded resources, and debug mode from loose JSON files.
        /// </summary>
        public void LoadSettings()
        {
            this.Culture = Settings.Default.Culture;
            this.IsUpgradeAutomatically = Settings.Default.IsUpgradeAutomatically;
            bool save = false;
            if (string.IsNullOrEmpty(this.Culture))
            {
                this.Culture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                save = true;
            }

            if (save)
            {
                StoreSettings();
            }

            if (!IsDebugMode)
            {
                FuncConfig = FunctionConfig.LoadFromString(LoadFunctionConfigResource());
                ImgConfig = ImageConfig.LoadImageConfigFromString(LoadImageConfigResource());
            }
            else
            {
                FuncConfig = FunctionConfig.LoadFromString(LoadFunctionConfigFromFile());
                ImgConfig = ImageConfig.LoadImageConfigFromString(LoadImageConfigFromFile());
            }
           
        }

        public void StoreSettings()
        {
            Settings.Default.Culture = this.Culture;
            Settings.Default.IsUpgradeAutomatically = this.IsUpgradeAutomatically;
            Settings.Default.Save();
        }

        /// <summary>
        /// Compares names with plain string equality, so any difference in spelling or letter case
        /// counts as needing a change.
        /// </summary>
        public bool IsNeedChangeCulture
        {
            get
            {
                return this.Culture != System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            }
        }

        /// <summary>
        /// Taken from the connection monitor on first fetch; the monitor creates its proxy only in
        /// its constructor, so later calls return the same object.
        /// </summary>
        private DeviceProxy currentProxy;
        public DeviceProxy FetchDeviceProxy()
        {
            if (currentProxy == null)
            {
                currentProxy = this.ConnectionMonitor.Proxy;
                // Removing before adding keeps each forwarding handler attached once, even if it
                // was already attached to this proxy.
                currentProxy.OnDeviceInput -= new DeviceInputEventHandler(proxy_OnDeviceInput);
                currentProxy.OnDeviceOutput -= new DeviceOutputEventHandler(proxy_OnDeviceOutput);
                currentProxy.OnDownloadProgressChanged -= new SendProgressChangedEventHandler(proxy_OnDownloadProgressChanged);
                currentProxy.OnDeviceInput += new DeviceInputEventHandler(proxy_OnDeviceInput);
                currentProxy.OnDeviceOutput += new DeviceOutputEventHandler(proxy_OnDeviceOutput);
                currentProxy.OnDownloadProgressChanged += new SendProgressChangedEventHandler(proxy_OnDownloadProgressChanged);
            }
            return currentProxy;
        }

        /// <summary>
        /// The proxy handlers below forward proxy events as commands, passing the proxy's event
        /// arguments unchanged as CommandData.
        /// </summary>
        void proxy_OnDownloadProgressChanged(object sender, SendProgressChangedEventArgs args)
        {
            TriggerCommand(new CommandEventArgs(EVENT_COMMAND_UPGRADE_PROGRESS_CHANGED, args));
        }

        void proxy_OnDeviceOutput(object sender, DeviceOutputEventArgs message)
        {
            this.TriggerCommand(new CommandEventArgs(AppContext.EVENT_DEVICE_OUTPUT, message));
        }

        void proxy_OnDeviceInput(object sender, DeviceInputEventArgs message)
        {
            TriggerCommand(new CommandEventArgs(AppContext.EVENT_DEVICE_INPUT, message));
        }

        /// <summary>
        /// Gets the device out of boot mode before use. It queries the mode with a 3000 timeout; in
        /// boot mode it sends Jump and, when that succeeds, sleeps 1200 ms before returning true.
        /// Any other mode returns true at once, and a failed jump returns false. The calling thread
        /// is blocked throughout.
        /// </summary>
        public bool JumpIfNecessary()
        {
            DeviceProxy proxy = this.FetchDeviceProxy();
            if (proxy == null)
            {
                return false;
            }
            int mode = proxy.QueryMode(3000);
            if (mode == KC501Message.MODE_BOOT)
            {
                if (proxy.Jump(0, 3000))
                {
                    Thread.Sleep(1200);
                    return true;
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Raised by the monitor when its device goes away; the command carries no data.
        /// </summary>
        void ConnectionMonitor_OnDisconnect()
        {
            TriggerCommand(new CommandEventArgs(AppContext.EVENT_DEVICE_DISCONNECTED, null));
        }

        /// <summary>
        /// Runs on the thread that raised the monitor's connect event, which for the heartbeat scan
        /// is the monitor's task, and first gives that thread the stored culture so handlers run
        /// under it. Handlers then get devicepreconnected with the proxy's device, followed by
        /// deviceconnected with no data.
        /// </summary>
        void ConnectionMonitor_OnConnect()
        {
            if (Thread.CurrentThread.CurrentCulture.Name != this.Culture)
            {
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(this.Culture);
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
            }
            TriggerCommand(new CommandEventArgs(AppContext.EVENT_DEVICE_PRECONNECTED, this.ConnectionMonitor.Proxy.Device));
            TriggerCommand(new CommandEventArgs(AppContext.EVENT_DEVICE_CONNECTED, null));
        }

        public ScriptFile CurrentKeyScript { get; set; }
        public ScriptFile KeyCommonScript { get; set; }
        public ScriptFile CurrentICScript { get; set; }
    }
}
