/*
 * Writes message.Content to an IC in 256-byte blocks through IC script functions on the device.
 * When idle, ProcessMessage first runs BOOT, INIT and WRITEINIT; if any required step fails, the
 * machine ends with an exception. Each block is framed with a 12-byte header plus its data and
 * sent to the script function at message.FuncLine. Each accepted block switches to STATE_WRITING
 * with an ICWriteState giving that block's offset, length and progress. A failed answer ends the
 * machine with an exception and a null state. After the last block, the same state object is sent
 * again with progress 100 and the end state.
 */
using System;
using System.Linq;
using Mirorel.Enterprise;
using Mirorel.Enterprise.Localization;
using Mirorel.KC501.Studio.Script;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class ICWriteStateMachine : StateMachine<ICProcessParameter>
    {
        public const int STATE_SENDING = 2;
        /// <summary>
        /// Reported once per block the device accepted.
        /// </summary>
        public const int STATE_WRITING = 3;

        /// <summary>
        /// Timeout used for every call here, including BOOT, INIT and WRITEINIT.
        /// </summary>
        public const int TIMEOUT_MILLISECONDS = 60000;

        public DeviceProxy Device { get; private set; }
        /// <summary>
        /// Address of the next block, reset to message.Address on each run and advanced by each
        /// sent block's length.
        /// </summary>
        private volatile uint currentAddr = 0;
        private volatile int currentProgress = 0;
        public ICWriteStateMachine(DeviceProxy device)
        {
            this.Device = device;
        }
        protected override void ProcessMessage(ICProcessParameter message)
        {

            // Only an idle machine acts on a message; other states ignore it.
            switch (base.CurrentState)
            {
                case StateMachine<ICProcessParameter>.STATE_IDLE:

                    if (!ExecuteInitFunction(message))
                    {
                        var initFailedText = "Init ic failed.";
                        Localizer.Localize((m) =>
                        {
                            initFailedText = m.Text("InitICFailed");
                        });
                        SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(initFailedText));
                        break;
                    }


                    this.currentAddr = message.Address;
                    this.currentProgress = 0;
                    // The block count is Content.Length / 256 rounded up: 700 bytes give 2 full
                    // blocks and one of 700 - 512 = 188 bytes. An empty Content sends nothing and
                    // causes no state switch after init.
                    int funcCount = message.Content.Length / 256;
                    funcCount += message.Content.Length % 256 > 0 ? 1 : 0;
                    int startIndex = 0;
                    var state = new ICWriteState()
                    {
                        Index = 0,
                        Progress = 0,
                        BlockSize = 0
                    };
                    for (int i = 0; i < funcCount; i++)
                    {
                        int sendLen = 256;
                        if (i == funcCount - 1)
                        {
                            sendLen = message.Content.Length - i * 256;
                        }
                        // For writes the frame is the 12-byte header followed by the block. The
                        // first byte reads 11, the rest of the header; the length field gives
                        // the block's size, 256 for a full block.
                        byte[] sendBuffer = new byte[12 + (message.IsRead ? 0 : sendLen)];
                        int index = 0;
                        sendBuffer[index] = 11;
                        index++;
                        sendBuffer[index] = message.IsRead ? (byte)0x01 : (byte)0x02;
                        index++;
                        Array.Copy(HelperRoutines.UInt2ByteArray((uint)sendLen), 0, sendBuffer, index, 4);
                        index += 4;
                        Array.Copy(HelperRoutines.UInt2ByteArray(this.currentAddr), 0, sendBuffer, index, 4);
                        index += 4;
                        Array.Copy(HelperRoutines.UShort2ByteArray(message.BlockSize), 0, sendBuffer, index, 2);
                        index += 2;

                        // The block data follows the header directly, at offset 12; a read
                        // sends the header alone.
                        if (!message.IsRead)
                        {
                            Array.Copy(message.Content, startIndex, sendBuffer, index, sendLen);
                        }
                       
                        var answer = Device.RPCFunc(message.FuncLine, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1, TIMEOUT_MILLISECONDS);
                        // A null answer, or one whose first byte is 0x01, is a write failure; only
                        // that first byte is checked.
                        if (answer == null || answer.Buffer[answer.Index] == 0x01)
                        {
                            var writeFailedText = "write failed.";
                            Localizer.Localize((m) =>
                            {
                                writeFailedText = m.Text("WriteFailed");
                            });
                            SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(writeFailedText), null);
                            // Leaves the for loop, skipping all later blocks; the switch then ends
                            // at the case's break.
                            break;
                        }
                        startIndex += sendLen;
                        this.currentAddr += (uint)sendLen;
                        // For 700 bytes, progress after the second block is 512 / 700 * 100 =
                        // 73.14, stored as 73.
                        this.currentProgress = (int)((double)startIndex / (double)message.Content.Length * 100);
                        // Index is the offset of the block just sent: 256 for the second block,
                        // with BlockSize 256.
                        state.Index = startIndex - sendLen;
                        state.Progress = this.currentProgress;
                        state.BlockSize = sendLen;
                        SwitchState(STATE_WRITING, state: state);
                        // Only the last block reaches Content.Length; the same state then goes out
                        // again with progress 100 and the end state.
                        if (startIndex >= message.Content.Length)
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
        /// Runs BOOT, INIT and WRITEINIT in order, each within TIMEOUT_MILLISECONDS. BOOT is
        /// optional: if it is missing or its start_line is not above 0, it is only logged, but a
        /// null answer or one starting with 0x01 fails. INIT must exist with a positive start_line
        /// and answer 0x00 first. Only then is WRITEINIT looked up, and its own 0x00 answer decides
        /// the result. Any other path returns false.
        /// </summary>
        bool ExecuteInitFunction(ICProcessParameter message)
        {
            byte[] sendBuffer = new byte[12 ];
            int index = 0;
            sendBuffer[index] = (byte)(sendBuffer.Length - 1);
            index++;
            // Op byte 0x06 goes to BOOT and INIT; it is overwritten before WRITEINIT.
            sendBuffer[index] = 0x06;
            index++;
            Array.Copy(HelperRoutines.UInt2ByteArray(0),0,sendBuffer,index,4);
            index += 4;
            Array.Copy(HelperRoutines.UInt2ByteArray(0), 0, sendBuffer, index, 4);
            index += 4;
            Array.Copy(HelperRoutines.UShort2ByteArray(0), 0, sendBuffer, index, 2);
            index += 2;
            StateBuffer answer = null;
            string sendFuncTip = "";
            var func = message.Context.CurrentICScript.Functions.Where(f => f.name == "BOOT")
                .FirstOrDefault();
            if (func !=null&& func.start_line > 0)
            {
              
                answer = Device.RPCFunc(func.start_line,KC501Message.RPC_IC_SCRIPT_FUNC,sendBuffer,-1, TIMEOUT_MILLISECONDS);
                if (answer == null||answer.Buffer[answer.Index] == 0x01)
                {
                    Localizer.Localize((m) => { sendFuncTip = m.Text("CallFuncFailedTip"); });
                    message.Context.WriteErrorLog(sendFuncTip+ "boot");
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

            func = message.Context.CurrentICScript.Functions.Where(f => f.name == "INIT")
                .FirstOrDefault();
            if (func != null && func.start_line > 0)
            {
                answer = Device.RPCFunc(func.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1,  TIMEOUT_MILLISECONDS);
                if (answer == null)
                {
                    return false;
                }

                if (answer.Buffer[answer.Index] == 0x00)
                {
                    func = message.Context.CurrentICScript.Functions.Where(f => f.name == "WRITEINIT")
                    .FirstOrDefault();
                    if (func != null)
                    {
                        // Byte 1 is changed to 0x04 only after INIT has been sent, so only
                        // WRITEINIT receives it.
                        sendBuffer[1] = 0x04;
                        answer = Device.RPCFunc(func.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1, TIMEOUT_MILLISECONDS);
                        return answer == null ? false : answer.Buffer[answer.Index] == 0x00;
                    }
                   
                }
              
            }
            return false;
        }
    }
}
