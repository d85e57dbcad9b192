/*
 * Finds firmware newer than a connected device's and installs it stage by stage: main firmware,
 * then FPGA, then the encryption chip. On the context's pre-connect command it writes the device
 * info to a cache file and records which firmware files are newer, taking each file's version from
 * its name. StartOTAIfNecessary starts the first pending stage and subscribes to the device
 * proxy's download progress. The progress handler then starts each following stage, tries the next
 * FPGA file when one fails, and reports every step through OTAStateChanged. The stage held in
 * currentOTA is shared between the caller and the download threads.
 */
using System;
using System.IO;
using Mirorel.KC501.Studio.Configs;
using Mirorel.Enterprise;
using System.Collections.Generic;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class OTAManager : Disposable
    {
        /// <summary>
        /// The stage values 0 to 2 are cast to byte as the firmware type in progress and failure
        /// reports, while completion reports use KC501Message's OTA constants; None is 3.
        /// </summary>
        public enum OTAType:byte
        {
            Main=0,
            FPGA = 1,
            EncryptIC =2,
            None
        }
        /// <summary>
        /// Holds the newer FPGA files in order. Setting FirmwarePath makes a new enumerator, which
        /// starts before the first file, so MoveNext must succeed before Current is read.
        /// </summary>
        private class FPGAFirmwareVersion
        {
            private string[] paths;
            public string[] FirmwarePath {
                get { return paths; }
                set { paths = value;Enumerator = paths.GetEnumerator(); }
            }
            public System.Collections.IEnumerator Enumerator { get; private set; }
        }

        /// <summary>
        /// volatile because the handler can change it on a download thread started by DownloadWrap
        /// while other threads read CurrentOTA.
        /// </summary>
        private volatile OTAType currentOTA;

        /// <summary>
        /// 当前OTA类型
        /// </summary>
        public OTAType CurrentOTA
        {
            get { return currentOTA; }
        }

        private string newMainPath;
        private string newEncrytICPath;
        private System.Collections.IEnumerator fpgaFwEnumerator;
        private FPGAFirmwareVersion fpgaVersion;


        public event OTAStateChangedEventHandler OTAStateChanged;

        /// <summary>
        /// Handlers run synchronously on the raising thread, which may be a download thread.
        /// </summary>
        private void PostOTAStateChanged(OTAState args)
        {
            if (OTAStateChanged != null)
                OTAStateChanged(this, args);
        }

        public bool IsDisposed
        {
            get { return base.IsDisposed; }
        }
        /// <summary>
        /// 是否有新的主固件
        /// </summary>
        public bool HasNewMainFirmware { get; private set; }

        /// <summary>
        /// 是否有新的加密芯片固件
        /// </summary>
        public bool HasNewEncrytICFirmware { get; private set; }

        /// <summary>
        /// 是否有新的固件
        /// </summary>
        public bool HasNewFirmware {
            get {
                // A pending FPGA update is marked by a non-null fpgaVersion rather than by a flag.
                return fpgaVersion != null || HasNewMainFirmware || HasNewEncrytICFirmware;
            }
        }

        public AppContext Context { get; private set; }

        /// <summary>
        /// The -= before += keeps a single OnCommand subscription for this instance.
        /// </summary>
        public OTAManager(AppContext context) {
            Context = context;
            Context.OnCommand -= Context_OnCommand;
            Context.OnCommand += Context_OnCommand;
            currentOTA = OTAType.None;
        }
        /// <summary>
        /// 启动OTA，优先依次主固件、fpga固件、加密芯片固件
        /// </summary>
        public void StartOTAIfNecessary() {
            // Only the first pending stage starts here, and the handler chains the rest. The -=
            // before += keeps one progress subscription when this is called again. Nothing starts
            // until a pre-connect command has set the flags.
            if (HasNewMainFirmware) {
                currentOTA = OTAType.Main;
                Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
                Context.FetchDeviceProxy().OnDownloadProgressChanged += OTAManager_OnDownloadProgressChanged;
                StartMainOTA();
                return;
            }
            if (fpgaVersion != null) {
                currentOTA = OTAType.FPGA;
                Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
                Context.FetchDeviceProxy().OnDownloadProgressChanged += OTAManager_OnDownloadProgressChanged;
                StartFPGAOTA();
                return;
            }
            if (HasNewEncrytICFirmware) {
                currentOTA = OTAType.EncryptIC;
                Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
                Context.FetchDeviceProxy().OnDownloadProgressChanged += OTAManager_OnDownloadProgressChanged;
                StartEncryptICOTA();
            }
        }

        private void Context_OnCommand(object sender, CommandEventArgs args)
        {
            // Each pre-connect writes the cache and then recomputes all three stages, so results
            // for an earlier device are replaced; other commands are ignored.
            if (args.CommandName == AppContext.EVENT_DEVICE_PRECONNECTED)
            {
                UpdateDeviceInfoCache(args.CommandData as DeviceInfo);
                newMainPath = CheckNewFirmware(KC501Message.OTA_MAIN);
                newEncrytICPath = CheckNewFirmware(KC501Message.OTA_CRYPT);
                HasNewMainFirmware = !string.IsNullOrEmpty(newMainPath);
                HasNewEncrytICFirmware = !string.IsNullOrEmpty(newEncrytICPath);
                fpgaVersion = CheckFPGAFirmware();
            }
        }

        /// <summary>
        /// There are three cases. A successful report at progress 1.0 or more ends the current
        /// stage. A successful report below that is a progress update. A failed report either
        /// retries FPGA with the next file or stops the run. For example, with main and FPGA
        /// firmware pending, the end of the main download posts OTA_MAIN at 100 and starts FPGA.
        /// The end of the FPGA download then posts OTA_FPGA at 100, sets None and unsubscribes.
        /// </summary>
        private void OTAManager_OnDownloadProgressChanged(object sender, SendProgressChangedEventArgs args) {            
            if (args.IsSuccess && args.Progress>=1.0) {
                if (currentOTA == OTAType.Main) {               
                    if(Context.IsDebugMode)
                        Context.WriteDebugLog("main ota success.");       
                    if (fpgaVersion != null) {
                        currentOTA = OTAType.FPGA;
                    } else
                        currentOTA = OTAType.None;
                        // This post runs after either branch of the if above, so the main stage's
                        // completion is always reported.
                        PostOTAStateChanged(new OTAState(Context.FetchDeviceProxy().Device.Model, KC501Message.OTA_MAIN,100, null));
                    
                    if (fpgaVersion != null) {
                        if(Context.IsDebugMode)                            
                            Context.WriteDebugLog("fpga ota start.");
                        currentOTA = OTAType.FPGA;
                        StartFPGAOTA();
                    } else if (HasNewEncrytICFirmware) {
                        if(Context.IsDebugMode)
                            Context.WriteDebugLog("encrypt ic ota start.");
                        currentOTA = OTAType.EncryptIC;
                        StartEncryptICOTA();
                    } else {
                        currentOTA = OTAType.None;
                        Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
                    }
                } else if (currentOTA == OTAType.FPGA) {
                    if(Context.IsDebugMode)
                        Context.WriteDebugLog("fpga ota success.");
                    if (HasNewEncrytICFirmware) {
                        currentOTA = OTAType.EncryptIC;                        
                    } else {
                        currentOTA = OTAType.None;
                    }
                        // Posted whichever branch ran, so FPGA completion is reported before the
                        // encryption chip stage starts.
                        PostOTAStateChanged(new OTAState(Context.FetchDeviceProxy().Device.Model, KC501Message.OTA_FPGA, 100, null));
                    
                    if (HasNewEncrytICFirmware) {
                        if(Context.IsDebugMode)
                            Context.WriteDebugLog("encrypt ic ota start.");
                        currentOTA = OTAType.EncryptIC;                        
                        StartEncryptICOTA();
                    } else {
                        currentOTA = OTAType.None;
                        Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
                    }
                }else {
                    currentOTA = OTAType.None;
                    if (Context.IsDebugMode)
                        Context.WriteDebugLog("encrypt ic ota success.");
                    Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
                        PostOTAStateChanged(new OTAState(Context.FetchDeviceProxy().Device.Model, KC501Message.OTA_CRYPT,100,null));
                }

                if(currentOTA == OTAType.None && Context.IsDebugMode)
                    Context.WriteDebugLog("ota finished!");
            } else if (args.IsSuccess) {
                if (Context.IsDebugMode)
                    Context.WriteDebugLog("ota progress:" + (args.Progress * 100) + "%");
                    // Progress arrives as a fraction, so 0.25 is reported as 25.
                    PostOTAStateChanged(new OTAState(Context.FetchDeviceProxy().Device.Model,(byte)currentOTA,args.Progress*100.0, null));
                
            } else {
                // With two newer FPGA files, a failure on the first moves the enumerator to the
                // second and retries, and a failure on the last reports the error. A failure in
                // any stage stops the run, so later pending stages are not started.
                if (currentOTA == OTAType.FPGA && fpgaVersion.Enumerator.MoveNext()) {
                    if (Context.IsDebugMode)
                        Context.WriteDebugLog("try next fpga ota file.");
                    currentOTA = OTAType.FPGA;
                    StartFPGAOTA();          
                } else {
                    // The failure is reported with the stage that failed, before currentOTA is reset.
                    OTAType failed = currentOTA;
                    currentOTA = OTAType.None;
                    Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
                    if (Context.IsDebugMode)
                        Context.WriteDebugLog("ota failed.");                    
                        PostOTAStateChanged(new OTAState(Context.FetchDeviceProxy().Device.Model, (byte)failed, args.Progress*100.0, new Exception("OTAFailed")));
                }                
            }
        }
       

        protected override void DisposeNonManagedResource()
        {
            
        }

        protected override void DisposeManagedResource()
        {
            // Removes both subscriptions so neither handler runs after disposal.
            Context.OnCommand -=  Context_OnCommand;  
            Context.FetchDeviceProxy().OnDownloadProgressChanged -= OTAManager_OnDownloadProgressChanged;
        }

        /// <summary>
        /// Runs the download on a new thread so the caller is not blocked. A bad version string or
        /// an unreadable file is reported as a failed download.
        /// </summary>
        private void DownloadWrap(string path,byte fwtype,string ver) {
            new System.Threading.Thread(() => {
                try
                {
                    #region init local thread culture
                    // The context's culture replaces the one copied from the starting thread
                    // whenever they differ.
                    if (System.Threading.Thread.CurrentThread.CurrentCulture.Name != Context.Culture) {
                        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Context.Culture);
                        System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                    }
                    #endregion
                    string[] vers = ver.Split('.');
                    // Packs "major.minor" into 16 bits, each part 0 to 255: "2.5" gives 2 << 8 | 5
                    // = 517, while "2.256" or "2" throws and goes to the catch below.
                    int version = byte.Parse(vers[0]) << 8;
                    version |= byte.Parse(vers[1]);
                
                    byte[] data = System.IO.File.ReadAllBytes(path);
                    // A 0% report goes out before the data is sent.
                    PostOTAStateChanged(new OTAState(Context.FetchDeviceProxy().Device.Model,fwtype,0.0,null));
                    // FPGA downloads pass 180000 where the other types pass 10000.
                    Context.FetchDeviceProxy().Download(fwtype, data, (fwtype==KC501Message.OTA_FPGA? 180000 : 10000),version);      
                    data = null;                
                }
                catch {
                    // A failed report sends the handler down its failure path, which may try the
                    // next FPGA file.
                    OTAManager_OnDownloadProgressChanged(this, new SendProgressChangedEventArgs(SendSource.Download, 0.0, false));
                }
            }){ CurrentCulture= System.Threading.Thread.CurrentThread.CurrentCulture, CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture }.Start();
        }

        private void StartFPGAOTA() {
            // Reads the enumerator's current file, which CheckFPGAFirmware or the handler's
            // MoveNext has positioned.
            string fpgaPath = fpgaVersion.Enumerator.Current.ToString();
            if (string.IsNullOrEmpty(fpgaPath)) return;
            DownloadWrap(fpgaPath,KC501Message.OTA_FPGA, ParseVersion(fpgaPath));            
        }

        private void StartMainOTA() {
            if (string.IsNullOrEmpty(newMainPath)) return;
            DownloadWrap(newMainPath,KC501Message.OTA_MAIN, ParseVersion(newMainPath));
        }

        private void StartEncryptICOTA() {
            if (string.IsNullOrEmpty(newEncrytICPath)) return;
            DownloadWrap(newEncrytICPath,KC501Message.OTA_CRYPT, ParseVersion(newEncrytICPath));
        }

        /// <summary>
        /// Returns a firmware path only when the file's version is above the device's version: the
        /// main firmware, the FPGA or the encryption chip's, which comes with the extra information.
        /// </summary>
        private string CheckNewFirmware(byte fwtype) {            
            string path = FirmwareHelper.FindFirmware(this.Context.FetchDeviceProxy().Device.Model,fwtype, this.Context.FetchDeviceProxy().ExtraInformation);                  
            
            if (string.IsNullOrEmpty(path))
                return null;
            string version = ParseVersion(path);
            // The encryption chip's version comes from ExtraInformation, so without it no chip
            // firmware is offered; any other type also gives null.
            if (fwtype == KC501Message.OTA_MAIN) {
                
                if (IsNewer(version, this.Context.FetchDeviceProxy().Device.FirmwareVersion)) {
                    return path;
                }
                
            } else if (fwtype == KC501Message.OTA_FPGA) {                
                if (IsNewer(version, Context.FetchDeviceProxy().Device.FPGAVersion)) {
                    return path;
                }                
            } else if (fwtype == KC501Message.OTA_CRYPT) {
                var extra = Context.FetchDeviceProxy().ExtraInformation;
                if (extra != null && IsNewer(version, extra.EDogICFirewareVersion)) {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares "major.minor" versions by number, so "10.0" is newer than "9.0"; a version that
        /// does not parse is never newer.
        /// </summary>
        private static bool IsNewer(string version, string current) {
            Version v, c;
            return Version.TryParse(version, out v) && Version.TryParse(current, out c) && v > c;
        }

        private void UpdateDeviceInfoCache(DeviceInfo device) {
            // Writes the device as JSON to devcache/<model>/<DeviceID> beside the executable. Any
            // error, including a null device, is swallowed so the firmware checks still run.
            try {
                string deviceCachePath = Path.Combine(Localizer.GetExePath(), @"devcache", device.Model.ToString());
                if (!Directory.Exists(deviceCachePath))
                    Directory.CreateDirectory(deviceCachePath);
                System.IO.File.WriteAllText(Path.Combine(deviceCachePath, device.DeviceID) ,HelperRoutines.SerializeToJSONEx(device, true, false));                
            }
            catch { }
        }

        private string ParseVersion(string path) {
            string name = Path.GetFileNameWithoutExtension(path);
            // The version is the text after the last '_' of the file name, so "fw_2.5.bin" gives
            // "2.5"; a name without '_' is taken whole.
            int index = name.LastIndexOf('_');
            string version = name.Substring(index + 1);
            return version;
        }

        /// <summary>
        /// Returns null when nothing newer is found. A single firmware path is checked against the
        /// device's FPGA version. When none is found and ExtraInformation is null, every FPGA file
        /// newer than the device's version is kept, in the order FindFPGAFirmwares returns them.
        /// </summary>
        private FPGAFirmwareVersion CheckFPGAFirmware()
        {
            FPGAFirmwareVersion v = new FPGAFirmwareVersion();
            string path = FirmwareHelper.FindFirmware(this.Context.FetchDeviceProxy().Device.Model, KC501Message.OTA_FPGA, this.Context.FetchDeviceProxy().ExtraInformation);                      
            if (string.IsNullOrEmpty(path)) {
                if (this.Context.FetchDeviceProxy().ExtraInformation == null) {
                    //这时可能是k636中的el类型，多个fpga文件                    
                    var paths = FirmwareHelper.FindFPGAFirmwares(this.Context.FetchDeviceProxy().Device.Model);
                    if (paths == null || paths.Length == 0) return null;
                    List<string> fs = new List<string>();
                    foreach (var p in paths) {                        
                        if (IsNewer(ParseVersion(p), this.Context.FetchDeviceProxy().Device.FPGAVersion))                        
                            fs.Add(p);                        
                    }
                    if (fs.Count == 0) return null;
                    v.FirmwarePath = fs.ToArray();
                    // Positions the enumerator on the first file so StartFPGAOTA can read Current.
                    v.Enumerator.MoveNext();
                    return v;
                }                
            } else {
                if (IsNewer(ParseVersion(path), this.Context.FetchDeviceProxy().Device.FPGAVersion)) {
                    v.FirmwarePath = new string[] { path };
                    v.Enumerator.MoveNext();
                    return v;
                }
            }
            return null;
        }
    }
}
