/*
 * Wraps a serial port and finds usable port names by trial: ScanCOMPorts tries to open COM0
 * through COM49 in turn, keeps each name that opens, holds that port open for 50 ms and closes it.
 * A port already held by another program fails to open and is left out.
 */
using System.Collections.Generic;
using System.IO.Ports;
using Mirorel.Enterprise;

namespace Mirorel.KC501.Studio
{
    public class COMManager
    {
        public SerialPort COMPort { get; private set; }
        public COMManager(SerialPort port)
        {
            this.COMPort = port;
        }

        public static List<string> ScanCOMPorts()
        {
            List<string> ports = new List<string>();
            for (int i = 0; i < 50; i++)
            {
                SerialPort p = new SerialPort();
                string comName = "COM" + i;

                try
                {
                    p.PortName = comName;
                    p.Open();
                    ports.Add(comName);
                    System.Threading.Thread.Sleep(50);
                    p.Close();
                    p.Dispose();
                }
                catch
                {
                    p.Dispose();
                }
            }

            return ports;
        }

    }
}
