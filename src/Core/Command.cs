using System;
using System.Linq;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio.Script;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    /// <summary>
    /// Operation codes a command sends as the command byte of its script calls.
    /// </summary>
    public class CommandOperationSetting
    {
        public enum BackupCommand
        {
            Read = 0x05
        }
    }

    /// <summary>
    /// Base of the chip commands: the caller sets Device and Parameter, subscribes CommandEvent
    /// and calls Execute(). The script functions are called through DeviceProxy.RPCFunc as the IC
    /// state machines call them.
    /// </summary>
    public abstract class Command : ICommand
    {
        public const int TIMEOUT_MILLISECONDS = 10000;

        public event CommandEventHandler CommandEvent;

        public DeviceProxy Device { get; set; }

        public ICProcessParameter Parameter { get; set; }

        private Exception readError;

        public void Execute()
        {
            this.readError = null;
            this.OnExecute();
        }

        protected abstract void OnExecute();

        /// <summary>
        /// BOOT when the script has it with a positive start line (a missing answer or 0x01 fails),
        /// then INIT, which must exist and answer 0x00.
        /// </summary>
        protected bool CallInitSet()
        {
            byte command = (byte)CommandOperationSetting.BackupCommand.Read;
            var boot = FindFunction("BOOT");
            if (boot != null && boot.start_line > 0)
            {
                var answer = Device.RPCFunc(boot.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, CreateBlock(command, 0, 0, 0), -1, 60000);
                if (answer == null || answer.Buffer[answer.Index] == 0x01)
                {
                    return false;
                }
            }
            return CallAndCheck("INIT", command, 20000);
        }

        protected bool CallBackupInit(int op)
        {
            return CallAndCheck("BACKUPINIT", (byte)op, 20000);
        }

        /// <summary>
        /// Reads Parameter.Count bytes from Parameter.Address into Parameter.Content in blocks of
        /// at most 256 bytes; a missing, failed or short answer stops the read and is kept for
        /// CallEnd.
        /// </summary>
        protected void CallRead()
        {
            uint done = 0;
            while (done < Parameter.Count)
            {
                uint size = Math.Min(256, Parameter.Count - done);
                var answer = Device.RPCFunc(Parameter.FuncLine, KC501Message.RPC_IC_SCRIPT_FUNC, CreateBlock(0x01, size, Parameter.Address + done, Parameter.BlockSize), -1, TIMEOUT_MILLISECONDS);
                if (answer == null || answer.Available < size)
                {
                    string readFailedText = "read failed.";
                    Localizer.Localize(m => readFailedText = m.Text("ReadFailed"));
                    this.readError = new Exception(readFailedText);
                    return;
                }
                Array.Copy(answer.Buffer, answer.Index, Parameter.Content, done, size);
                done += size;
            }
        }

        /// <summary>
        /// Runs END when the script has it, then posts the kept read failure, or the content.
        /// </summary>
        protected void CallEnd(int op)
        {
            var end = FindFunction("END");
            if (end != null && end.start_line > 0)
            {
                Device.RPCFunc(end.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, CreateBlock((byte)op, 0, 0, 0), -1, TIMEOUT_MILLISECONDS);
            }
            this.PostEnd(this.readError, this.readError == null ? Parameter.Content : null);
        }

        protected void PostEnd(Exception error, object data)
        {
            if (CommandEvent != null)
            {
                CommandEvent(this, new CommandEventArguments(new CommandResult(error, data)));
            }
        }

        private bool CallAndCheck(string name, byte command, int timeout)
        {
            var func = FindFunction(name);
            if (func == null)
            {
                return false;
            }
            var answer = Device.RPCFunc(func.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, CreateBlock(command, 0, 0, 0), -1, timeout);
            return answer != null && answer.Buffer[answer.Index] == 0x00;
        }

        private FunctionInfo FindFunction(string name)
        {
            return Parameter.Context.CurrentICScript.Functions.Where(f => f.name == name).FirstOrDefault();
        }

        /// <summary>
        /// The 12-byte block of a chip script call: length of the rest, command, count, address and
        /// block size.
        /// </summary>
        private static byte[] CreateBlock(byte command, uint count, uint address, ushort blockSize)
        {
            byte[] block = new byte[12];
            block[0] = (byte)(block.Length - 1);
            block[1] = command;
            Array.Copy(HelperRoutines.UInt2ByteArray(count), 0, block, 2, 4);
            Array.Copy(HelperRoutines.UInt2ByteArray(address), 0, block, 6, 4);
            Array.Copy(HelperRoutines.UShort2ByteArray(blockSize), 0, block, 10, 2);
            return block;
        }
    }
}
