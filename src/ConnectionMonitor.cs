/*
 * Finds and tracks the device on the serial ports. Once the monitor is opened, a long-running task
 * calls DoHeartbeat every second while it stays open; a heartbeat does nothing while a device's
 * port is open and otherwise scans. A scan tries each port at 115200 baud, 8 data bits, no parity
 * and one stop bit, hands an opened port to the shared Proxy, keeps it only if DeviceDetect
 * succeeds, and then raises OnConnect. On the device's disconnect the field is cleared, the proxy
 * gets null and OnDisconnect is raised, so the next heartbeat scans again.
 */
using Mirorel.KC501.Studio;
using System;
using System.Collections.Generic;
using System.Threading;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio
{
	public class ConnectionMonitor : StateObject, IHeartbeatAction
	{
        /// <summary>
        /// The connected device, or null; the scan and disconnect paths change it under syncroot.
        /// </summary>
        private COMDevice device = null;
        private object syncroot;
        /// <summary>
        /// Created once here and kept for the monitor's lifetime; only its connection is swapped.
        /// </summary>
        public DeviceProxy Proxy { get; private set; }

        public ConnectionMonitor()
        {
            device = null;
            syncroot = new object();

            this.Proxy = new DeviceProxy();
        }

        public event ConnectEventHandler OnConnect;
        public event DisconnectEventHandler OnDisconnect;
        /// <summary>
        /// Called from Scan, so subscribers run on the scanning thread, which for the heartbeat
        /// loop is its task.
        /// </summary>
        protected void PostConnectEvent()
        {
            if (OnConnect != null)
            {
                OnConnect();
            }
        }

        protected void PostDisconnectEvent()
        {
            if (OnDisconnect != null)
            {
                OnDisconnect();
            }
        }

     

        /// <summary>
        /// Returns at once when a device is already held. Ports are tried in the order ScanCOMPorts
        /// lists them, and the first that opens and passes DeviceDetect is kept; each failing port
        /// is closed before the next try. If none passes, device stays null and the next heartbeat
        /// tries again.
        /// </summary>
        void Scan()
        {
            if (device != null)
            {
                return;
            }

            List<string> ports = COMManager.ScanCOMPorts();
            lock (syncroot)
            {
                foreach (var p in ports)
                {
                    if (string.IsNullOrEmpty(p))
                    {
                        continue;
                    }
                    device = new COMDevice(new COMProfile()
                    {
                        BaudRate = 115200,
                        ComName = p,
                        DataBits = 8,
                        Parity = SPParity.None,
                        StopBits = SPStopBits.One
                    });

                    device.OnMessageReceived -= new MessageReceivedEventHandler(device_OnMessageReceived);
                    device.OnMessageReceived += new MessageReceivedEventHandler(device_OnMessageReceived);
                    device.OnConnect += new ConnectEventHandler(device_OnConnect);
                    device.OnDisconnect += new DisconnectEventHandler(device_OnDisconnect);

                    device.Open();
                    if (device.IsComOpened)
                    {
                        device.OnMessageReceived -= new MessageReceivedEventHandler(device_OnMessageReceived);

                        this.Proxy.ChangeConnection(device);
                        if (!this.Proxy.DeviceDetect())
                        {
                            device.Close();
                            device = null;
                            continue;
                        }

                        this.PostConnectEvent();
                        break;
                    }
                    else
                    {
                        device.Close();
                        device = null;
                       
                    }
                }
            }
        }

        /// <summary>
        /// Clears the device before switching the proxy, and raises OnDisconnect only while the
        /// monitor is still open.
        /// </summary>
        void device_OnDisconnect()
        {
            lock (syncroot)
            {
                device = null;
            }

            this.Proxy.ChangeConnection(device);

            if (base.IsOpened)
            {
                this.PostDisconnectEvent();
            }
        }

        void device_OnConnect()
        {
           
        }

        void device_OnMessageReceived(COMDevice server, KC501Message message)
        {
            
        }

        /// <summary>
        /// Skips scanning while a device's port is open or while the monitor is closed.
        /// </summary>
        public void DoHeartbeat()
        {
            if (device != null && device.IsComOpened)
            {
                return;
            }
            if (!base.IsOpened)
            {
                return;
            }
            if (AppContext.Default.IsDebugMode)
            {
                AppContext.Default.WriteDebugLog("scan device....");
            }
            Scan();
        }

        
        protected override bool OnOpen()
        {
            return true;
        }

        /// <summary>
        /// A long-running task gets its own thread, so the one-second sleeps of the scan loop do
        /// not occupy a pool thread.
        /// </summary>
        protected override void  AfterOpened()
        {
            System.Threading.Tasks.Task.Factory.StartNew(ScanWork, System.Threading.Tasks.TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Closes the connected device, so the port is released; opening again scans anew.
        /// </summary>
        protected override void OnClose()
        {
            lock (syncroot)
            {
                if (device != null)
                {
                    device.Close();
                }
            }
        }

        /// <summary>
        /// A failed scan is written to the debug log, and the loop still waits 1 s before the next.
        /// </summary>
        private void ScanWork()
        {
            while (base.IsOpened)
            {
                try
                {
                    this.DoHeartbeat();
                }
                catch (Exception e)
                {
                    if (AppContext.Default.IsDebugMode)
                    {
                        AppContext.Default.WriteDebugLog("scan failed: " + e.Message);
                    }
                }
                Thread.Sleep(1000);
            }
        }
	}
}
