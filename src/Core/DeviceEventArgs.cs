/*
 * Holds the payloads of device and command events. Each value is set once by its constructor,
 * except HasResponsed, which any handler may set.
 */
using System;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    /// <summary>
    /// A device's request for input: the message to answer and its prompt.
    /// </summary>
    public class DeviceInputEventArgs : EventArgs
    {
        /// <summary>
        /// The request that the typed answer goes back to: frmMain passes it to
        /// ResponseInputRequestion together with the entered bytes.
        /// </summary>
        public KC501Message Message { get; private set; }
        public string Text { get; private set; }
        public DeviceInputEventArgs(KC501Message message, string text)
        {
            this.Message = message;
            this.Text = text;
        }
    }

    /// <summary>
    /// A device's log line; a handler that answers the message itself sets HasResponsed.
    /// </summary>
    public class DeviceOutputEventArgs : EventArgs
    {
        public KC501Message Message { get; private set; }
        public string Text { get; private set; }
        public bool HasResponsed { get; set; }
        public DeviceOutputEventArgs(KC501Message message, string text)
        {
            this.Message = message;
            this.Text = text;
        }
    }

    public class SendProgressChangedEventArgs : EventArgs
    {
        public SendSource Source { get; private set; }
        public double Progress { get; private set; }
        public bool IsSuccess { get; private set; }
        public SendProgressChangedEventArgs(SendSource source, double progress, bool isSuccess)
        {
            this.Source = source;
            this.Progress = progress;
            this.IsSuccess = isSuccess;
        }
    }

    /// <summary>
    /// Command.CallEnd posts this with the read error and null data, or with no error and
    /// Parameter.Content.
    /// </summary>
    public class CommandEventArguments : EventArgs
    {
        public CommandResult Result { get; private set; }
        public CommandEventArguments(CommandResult result)
        {
            this.Result = result;
        }
    }
}
