/*
 * Event arguments carrying a model byte, a firmware byte, a progress value and an error. Each is
 * set once by the constructor, and the setters are private.
 */
using System;

namespace Mirorel.KC501.Studio.Core
{
    public class OTAState : EventArgs
    {
        public byte Model { get; private set; }
        public byte Firmware { get; private set; }
        public double Progress { get; private set; }
        public Exception Error { get; private set; }
        public OTAState(byte model, byte fw, double progress, Exception error)
        {
            this.Model = model;
            this.Firmware = fw;
            this.Progress = progress;
            this.Error = error;
        }
    }
}
