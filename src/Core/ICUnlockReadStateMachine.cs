/*
 * Reads an IC's memory in 256-byte blocks through IC script functions on the device, after running
 * BOOT and then BACKUPINIT whatever the chip type. ProcessMessage acts only when idle. For each
 * block it builds a 12-byte header, calls the script function at message.FuncLine, checks the
 * answer and copies it into message.Content at the running offset. Each accepted block switches to
 * STATE_READING with the shared ICReadState. A failed or short answer ends the machine with an
 * exception, and the last block ends it with progress set to 100. No END function is called after
 * the last block.
 */
using System;
using System.Linq;
using Mirorel.Enterprise;
using Mirorel.Enterprise.Localization;
using Mirorel.KC501.Studio.Script;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class ICUnlockReadStateMachine : StateMachine<ICProcessParameter>
    {
        public const int STATE_SENDING = 2;
        /// <summary>
        /// Reported once per accepted block, carrying the updated progress.
        /// </summary>
        public const int STATE_READING = 3;

        /// <summary>
        /// Timeout for each block call; BOOT and BACKUPINIT use 60 and 20 seconds.
        /// </summary>
        public const int TIMEOUT_MILLISECONDS = 10000;

        public DeviceProxy Device { get; private set; }
        /// <summary>
        /// Address of the next block, reset to message.Address on each run and advanced by each
        /// accepted block's length.
        /// </summary>
        private volatile uint currentAddr = 0;
        private volatile int currentProgress = 0;
        public ICUnlockReadStateMachine(DeviceProxy device)
        {
            this.Device = device;
        }
        protected override void ProcessMessage(ICProcessParameter message)
        {
            switch (base.CurrentState)
            {
                case StateMachine<ICProcessParameter>.STATE_IDLE:

                    // An init failure ends the run before any block is sent, with an exception and
                    // no state object.
                    if (!ExecuteInitFunction(message))
                    {
                        var readFailedText = "Init ic failed.";
                        Localizer.Localize((m) =>
                        {
                            readFailedText = m.Text("InitICFailed");
                        });
                        SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(readFailedText));
                        break;
                    }

                    this.currentAddr = message.Address;
                    this.currentProgress = 0;
                    // Blocks are Count / 256 rounded up: Count 300 gives 1 + 1 = 2 blocks, the
                    // second of 300 - 256 = 44 bytes.
                    int funcCount = (int)(message.Count / 256);
                    funcCount += message.Count % 256 > 0 ? 1 : 0;
                    var state = new ICReadState()
                    {
                        Data = null,
                        Progress = 0,
                        Parameter = message
                    };
                    int startIndex = 0;
                    for (int i = 0; i < funcCount; i++)
                    {
                        int sendLen = 256;
                        if (i == funcCount - 1)
                        {
                            sendLen = (int)(message.Count) - i * 256;
                        }
                        // A read sends the header alone; otherwise the request also carries
                        // sendLen bytes taken from Content at startIndex.
                        byte[] sendBuffer = new byte[12 + (message.IsRead ? 0 : sendLen)];
                        int index = 0;
                        // The rest of the header is 11 bytes; the length field sizes the data.
                        sendBuffer[index] = 11;
                        index++;
                        // Byte 1 is 0x01 for a read and 0x02 otherwise. It is followed by the
                        // 4-byte length, the 4-byte address and the 2-byte BlockSize.
                        sendBuffer[index] = message.IsRead ? (byte)0x01 : (byte)0x02;
                        index++;
                        Array.Copy(HelperRoutines.UInt2ByteArray((uint)sendLen), 0, sendBuffer, index, 4);
                        index += 4;
                        Array.Copy(HelperRoutines.UInt2ByteArray(this.currentAddr), 0, sendBuffer, index, 4);
                        index += 4;
                        Array.Copy(HelperRoutines.UShort2ByteArray(message.BlockSize), 0, sendBuffer, index, 2);
                        index += 2;
                        if (!message.IsRead)
                        {
                            Array.Copy(message.Content, startIndex, sendBuffer, index, sendLen);
                        }
                        var buffer = Device.RPCFunc(message.FuncLine, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1, TIMEOUT_MILLISECONDS);
                        // The answer is stored on the state first, so failure switches pass it
                        // along.
                        state.Data = buffer;
                        // A missing answer, or a single byte of 0x01, means the script reported
                        // failure.
                        if (buffer == null || (buffer.Available == 1 && buffer.Buffer[buffer.Index] == 0x01))
                        {
                            var readFailedText = "read failed.";
                            Localizer.Localize((m) =>
                            {
                                readFailedText = m.Text("ReadFailed");
                            });
                            SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(readFailedText), state);
                            // Breaks out of the for loop only; the case's break at its end then
                            // leaves the switch.
                            break;
                        }
                        // An answer shorter than the block is rejected, because the copy below
                        // takes sendLen bytes.
                        if (buffer.Available < sendLen)
                        {
                            var readFailedText = "read failed.";
                            Localizer.Localize((m) =>
                            {
                                readFailedText = m.Text("ReadFailed");
                            });
                            SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(readFailedText), state);
                            break;
                        }
                        // message.Content must be at least Count bytes long, or this copy throws.
                        Array.Copy(buffer.Buffer, buffer.Index, message.Content, startIndex, sendLen);
                        startIndex += sendLen;
                        this.currentAddr += (uint)sendLen;
                        // For Count 300, the first block gives 256 / 300 * 100 = 85.33, stored as
                        // 85.
                        this.currentProgress = (int)((double)startIndex / (double)message.Count * 100);
                        state.Progress = this.currentProgress;
                        SwitchState(STATE_READING, state: state);
                        // Only the last block reaches Count, and progress is pinned at 100 before
                        // the end switch.
                        if (startIndex >= message.Count)
                        {
                            state.Progress = 100;
                            SwitchState(StateMachine<ICProcessParameter>.STATE_END, state: state);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs BOOT and then BACKUPINIT with a 12-byte header of op byte 0x05 and zeroed fields. A
        /// missing BOOT, or one whose start_line is not above 0, is only logged. A BOOT answer that
        /// is null or starts with 0x01 fails init. Init succeeds only when BACKUPINIT exists and
        /// its answer starts with 0x00.
        /// </summary>
        bool ExecuteInitFunction(ICProcessParameter message)
        {
            byte[] sendBuffer = new byte[12];
            int index = 0;
            sendBuffer[index] = (byte)(sendBuffer.Length - 1);
            index++;
            sendBuffer[index] = 0x05;
            index++;
            Array.Copy(HelperRoutines.UInt2ByteArray(0), 0, sendBuffer, index, 4);
            index += 4;
            Array.Copy(HelperRoutines.UInt2ByteArray(0), 0, sendBuffer, index, 4);
            index += 4;
            Array.Copy(HelperRoutines.UShort2ByteArray(0), 0, sendBuffer, index, 2);
            index += 2;
            StateBuffer answer = null;
            string sendFuncTip = "";
            var func = message.Context.CurrentICScript.Functions.Where(f => f.name == "BOOT")
              .FirstOrDefault();
            if (func != null && func.start_line > 0)
            {

                answer = Device.RPCFunc(func.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1, 60000);
                // BOOT succeeds on any first byte except 0x01, while BACKUPINIT below needs
                // exactly 0x00.
                if (answer == null || answer.Buffer[answer.Index] == 0x01)
                {
                    Localizer.Localize((m) => { sendFuncTip = m.Text("CallFuncFailedTip"); });
                    message.Context.WriteErrorLog(sendFuncTip + "boot");
                    return false;
                }
                Localizer.Localize((m) => { sendFuncTip = m.Text("CallFuncSuccessTip"); });
                message.Context.WriteDebugLog(sendFuncTip + "boot");
            }
            else
            {
                Localizer.Localize((m) => { sendFuncTip = m.Text("FuncLostTip"); });
                message.Context.WriteInfoLog(sendFuncTip + "boot");
            }


            func = message.Context.CurrentICScript.Functions.Where(f => f.name == "BACKUPINIT")
                 .FirstOrDefault();
            if (func != null)
            {
                answer = Device.RPCFunc(func.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1, 20000);
                if (answer == null)
                {
                    return false;
                }

                if (answer.Buffer[answer.Index] == 0x00)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
