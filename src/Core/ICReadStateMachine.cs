/*
 * Reads an IC's memory in 256-byte blocks by calling IC script functions on the device through
 * DeviceProxy.RPCFunc. When a message arrives in the idle state, ProcessMessage first runs BOOT
 * and then INIT, or BACKUPINIT for ECU chips. It then sends one framed request per block to the
 * function at message.FuncLine and copies each answer into message.Content; when message.IsRead is
 * false, each request also carries that block of Content. After every accepted block it switches
 * to STATE_READING with an ICReadState holding the latest answer and progress. A failed call or a
 * short answer ends the machine with an exception.
 */
using System;
using System.Linq;
using Mirorel.Enterprise;
using Mirorel.Enterprise.Localization;
using Mirorel.KC501.Studio.Script;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class ICReadStateMachine : StateMachine<ICProcessParameter>
    {
        public const int STATE_SENDING = 2;
        /// <summary>
        /// State reported once per block whose answer was accepted, carrying the updated progress.
        /// </summary>
        public const int STATE_READING = 3;

        /// <summary>
        /// Timeout for each block call and for END; BOOT and INIT use their own limits of 60 and 20
        /// seconds.
        /// </summary>
        public const int TIMEOUT_MILLISECONDS = 10000;

        public DeviceProxy Device { get; private set; }
        /// <summary>
        /// Device address of the next block: reset to message.Address on each run and advanced by
        /// every accepted block's length.
        /// </summary>
        private volatile uint currentAddr = 0;
        /// <summary>
        /// Percent of message.Count copied so far, truncated to a whole number.
        /// </summary>
        private volatile int currentProgress = 0;
        public ICReadStateMachine(DeviceProxy device)
        {
            this.Device = device;
        }
        /// <summary>
        /// Acts on a message only while the machine is idle; in any other state the message is
        /// ignored. All blocks are sent one after another inside this single call.
        /// </summary>
        protected override void ProcessMessage(ICProcessParameter message)
        {
            switch (base.CurrentState)
            {
                case StateMachine<ICProcessParameter>.STATE_IDLE:
                  
                    // An init failure ends the run before any block is sent, with an exception but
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
                    // The block count is Count divided by 256, rounded up: Count 600 gives 2 full
                    // blocks plus 88 bytes, so 3 blocks. With Count 0 the loop never runs, and no
                    // state switch follows init.
                    int funcCount = (int)(message.Count / 256);
                    funcCount += message.Count % 256 > 0 ? 1 : 0;
                    var state = new ICReadState()
                    {
                        Data = null,
                        Progress = 0,
                        Parameter = message
                    };
                    // Offset into message.Content where the next block's bytes go; it also drives
                    // progress.
                    int startIndex = 0;
                    for (int i = 0; i < funcCount; i++)
                    {
                        int sendLen = 256;
                        // Only the last block can be short: for Count 600 it is 600 - 2 * 256 = 88
                        // bytes.
                        if (i == funcCount - 1)
                        {
                            sendLen = (int)(message.Count) - i * 256;
                        }
                        // A read request is the 12-byte header alone; otherwise sendLen bytes of
                        // Content are appended after it.
                        byte[] sendBuffer = new byte[12 + (message.IsRead ? 0 : sendLen)];
                        int index = 0;
                        // The first byte holds the length of the rest of the header, 11; the
                        // length field gives the size of any block data after it.
                        sendBuffer[index] = 11;
                        index++;
                        // Byte 1 selects the operation, 0x01 when message.IsRead and 0x02
                        // otherwise; bytes 2-5 carry the block length, 6-9 the current address and
                        // 10-11 BlockSize.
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
                        // Calls the script function at message.FuncLine and waits up to
                        // TIMEOUT_MILLISECONDS for the answer.
                        var buffer = Device.RPCFunc(message.FuncLine, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1, TIMEOUT_MILLISECONDS);
                        // The answer is attached to the state before it is checked, so a failure
                        // switch also carries the raw answer.
                        state.Data = buffer;
                        // A null answer, or a one-byte answer of 0x01, counts as a failure reply
                        // from the script.
                        if (buffer == null || (buffer.Available == 1 && buffer.Buffer[buffer.Index] == 0x01))
                        {
                            var readFailedText = "read failed.";
                            Localizer.Localize((m) =>
                            {
                                readFailedText = m.Text("ReadFailed");
                            });
                            SwitchState(StateMachine<ICProcessParameter>.STATE_END,new Exception(readFailedText), state);
                            // Leaves the for loop, so no later block is sent; the case's break
                            // then ends the switch.
                            break;
                        }
                        // An answer with fewer bytes than requested is also a failure, since the
                        // copy below takes sendLen bytes.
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
                        // Copies exactly sendLen bytes from the answer's read position into
                        // Content at startIndex; Content must hold at least Count bytes or this
                        // throws.
                        Array.Copy(buffer.Buffer, buffer.Index, message.Content, startIndex,  sendLen);
                        startIndex += sendLen;
                        this.currentAddr += (uint)sendLen;
                        // For Count 600, progress after the first block is 256 / 600 * 100 =
                        // 42.67, truncated to 42.
                        this.currentProgress = (int)((double)startIndex / (double)message.Count * 100);
                        state.Progress = this.currentProgress;
                        // The same ICReadState instance is updated and passed on every switch.
                        SwitchState(STATE_READING, state: state);
                        // Only the last block reaches Count: END runs for ECU chips, and the machine
                        // moves to the end state with progress pinned at 100.
                        if (startIndex >= message.Count)
                        {
                            ExecuteEndFunction(message);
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
        /// Runs BOOT, then INIT (BACKUPINIT for ECU chips), both with the same 12-byte header: op
        /// byte 0x05 and zeroed length, address and block size. A missing BOOT, or one whose
        /// start_line is not above 0, is only logged and skipped. A BOOT answer that is null or
        /// starts with 0x01 makes init fail. Returns true only when the INIT function exists and
        /// its answer starts with 0x00.
        /// </summary>
        bool ExecuteInitFunction(ICProcessParameter message)
        {
            byte[] sendBuffer = new byte[12];
            int index = 0;
            // Byte 0 becomes 11, the header length after itself.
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
            if (func !=null&& func.start_line > 0)
            {

                answer = Device.RPCFunc(func.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, sendBuffer, -1,60000);
                // Any first byte other than 0x01 is taken as BOOT success.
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


            func = message.Context.CurrentICScript.Functions.Where(f => f.name == ( message.IcType == ICType.ECU ? "BACKUPINIT":"INIT"))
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
            // If the script has no INIT function, init fails.
            return false;
        }
        /// <summary>
        /// Only ECU chips call END; other chip types and a missing END both return true. It returns
        /// false only when END answers null or with a first byte of 0x01. END is sent with no
        /// payload.
        /// </summary>
        bool ExecuteEndFunction(ICProcessParameter message)
        {
            if (message.IcType != ICType.ECU)
                return true;

            StateBuffer answer = null;
            string sendFuncTip = "";
            var func = message.Context.CurrentICScript.Functions.Where(f => f.name == "END")
                .FirstOrDefault();
            if (func !=null&& func.start_line > 0)
            {

                answer = Device.RPCFunc( func.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, null, -1,TIMEOUT_MILLISECONDS);
                if (answer == null || answer.Buffer[answer.Index] == 0x01)
                {
                    Localizer.Localize((m) => { sendFuncTip = m.Text("CallFuncFailedTip"); });
                    message.Context.WriteErrorLog(sendFuncTip + "end");
                    return false;
                }
                Localizer.Localize((m) => { sendFuncTip = m.Text("CallFuncSuccessTip"); });
                message.Context.WriteDebugLog(sendFuncTip + "end");
                return true;
            }
            else
            {
                Localizer.Localize((m) => { sendFuncTip = m.Text("FuncLostTip"); });
                message.Context.WriteInfoLog(sendFuncTip + "end");
                return true;
            }
        }
    }
}
