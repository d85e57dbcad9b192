/*
 * Pairs a serial port with the bytes to send; GetResponse creates one COMResponse on first call
 * and returns that same object afterwards, so every send through a request shares its wait event
 * and handler.
 */
using Mirorel.Enterprise;

namespace Mirorel.KC501.Studio
{
    public class COMRequest
    {
        public System.IO.Ports.SerialPort Port { get; private set; }
        public StateBuffer Data { get; set; }

        public COMRequest(System.IO.Ports.SerialPort port)
        {
            this.Port = port;
        }

        public COMRequest(System.IO.Ports.SerialPort port, StateBuffer data)
            : this(port)
        {
            this.Data = data;
        }

        private COMResponse response;
        public COMResponse GetResponse()
        {
            if (response == null)
            {
                response = new COMResponse(this);
            }
            return response;
        }
       
    }
}
