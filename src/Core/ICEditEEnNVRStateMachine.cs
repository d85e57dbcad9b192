/*
 * Runs one IC script sequence on the device as a one-step state machine. In the initial state it
 * runs the script's BOOT and INIT functions, then calls the function at the message's FuncLine
 * with a 12-byte request and copies the reply into the message's Content. Every outcome ends in
 * STATE_END: failures carry an exception, and a read carries an ICReadState holding the reply.
 * After a successful read it calls no END function, unlike the lock and read-ID machines.
 */
using System;
using System.Linq;
using Mirorel.Enterprise;
using Mirorel.Enterprise.Localization;
using Mirorel.KC501.Studio.Script;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class ICEditEEnNVRStateMachine:StateMachine<ICProcessParameter>
    {
        /// <summary>
        /// Every device call here uses this timeout, including BOOT and INIT.
        /// </summary>
        public const Int32 TIMEOUT_MILLISECONDS = 60000;

        /// <div class="en">

        /// DeviceProxy

        /// </div>

        /// <div class="zh-cn">

        /// 设备代理实例

        /// </div>

        public DeviceProxy Device { get; private set; }

        /// <div class="en">

        /// constructor

        /// </div>

        /// <div class="zh-cn">

        /// 构造方法

        /// </div>

        public ICEditEEnNVRStateMachine(DeviceProxy device)
        {
            this.Device = device;
        }

        /// <summary>
        /// Only STATE_INITIAL is handled; a message that arrives in any other state is ignored.
        /// </summary>
        protected override void ProcessMessage(ICProcessParameter message)
        {
            switch (this.CurrentState)
            {
                case STATE_INITIAL:
                    //执行INIT函数
                    if (!ExecuteInitFunction(message))
                    {
                        // The English text stays as the message if the localizer callback does not
                        // assign a translation.
                        String readFailedText = "Init ic failed.";
                        Localizer.Localize(m =>
                        {
                            readFailedText = m.Text("InitICFailed");
                        });
                        // No ICReadState is passed on init failure, so the receiver gets null data
                        // instead of a progress object.
                        this.SwitchState(STATE_END, new Exception(readFailedText), null);
                        return;
                    }
                    ICReadState state = new ICReadState { Data = null, Progress = 0, Parameter = message };

                    // Request layout, 12 bytes: byte 0 is the count of bytes after it (11), byte 1
                    // is the function code, then a zero 4-byte value, another zero 4-byte value
                    // and a zero 2-byte value; 1+1+4+4+2 = 12.
                    Byte[] pdu = new byte[12];
                    Int32 index = 0;
                    pdu[index] = (byte)(pdu.Length - 1);
                    index += 1;
                    pdu[index] = 0X01; //Function Code
                    index += 1;
                    Array.Copy(HelperRoutines.UInt2ByteArray(0), 0, pdu, index, 4);
                    index += 4;
                    Array.Copy(HelperRoutines.UInt2ByteArray(0), 0, pdu, index, 4);
                    index += 4;
                    Array.Copy(HelperRoutines.UShort2ByteArray(0), 0, pdu, index, 2);
                    index += 2;
                    // Calls the script function that starts at message.FuncLine and waits up to
                    // 60000 ms; a null result is treated as failure below.
                    StateBuffer stateBuffer = Device.RPCFunc(message.FuncLine,
                        KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, TIMEOUT_MILLISECONDS);
                    // Data is set before the check so that a failing reply still reaches the
                    // STATE_END receiver.
                    state.Data = stateBuffer;
                    // Only a reply of exactly one byte equal to 1 counts as failure; a longer
                    // reply whose first byte is 1 is taken as data.
                    if (stateBuffer == null || (stateBuffer.Available == 1 && stateBuffer.Buffer[stateBuffer.Index] == 1))
                    {
                        String readFailedText = "read id failed.";
                        Localizer.Localize(m =>
                        {
                            readFailedText = m.Text("ReadFailed");
                        });
                        this.SwitchState(STATE_END, new Exception(readFailedText), state);
                        return;
                    }
                    // Content must already be allocated with room for Available bytes, or
                    // Array.Copy throws out of this method before any state switch.
                    Array.Copy(stateBuffer.Buffer, stateBuffer.Index, message.Content, 0, stateBuffer.Available);
                    state.Progress = 100;
                    this.SwitchState(STATE_END, null, state);
                    break;
            }
        }

        /// <summary>
        /// Returns true only when INIT exists and answers 0; BOOT is optional, and only a failing
        /// BOOT call aborts. Both calls send the same request with function code 4.
        /// </summary>
        private bool ExecuteInitFunction(ICProcessParameter message)
        {
            Byte[] pdu = new byte[12];
            Int32 index = 0;
            pdu[index] = (byte)(pdu.Length - 1);
            index += 1;
            pdu[index] = 0X04; //Function Code
            index += 1;
            Array.Copy(HelperRoutines.UInt2ByteArray(0), 0, pdu, index, 4);
            index += 4;
            Array.Copy(HelperRoutines.UInt2ByteArray(0), 0, pdu, index, 4);
            index += 4;
            Array.Copy(HelperRoutines.UShort2ByteArray(0), 0, pdu, index, 2);
            index += 2;
            StateBuffer stateBuffer = null;
            string logText = "";
            // FirstOrDefault takes the first function named BOOT; if none exists, or it sits at
            // start_line 0, it is skipped with an info log and does not fail.
            FunctionInfo bootFunc = message.Context.CurrentICScript.Functions.Where(func => func.name == "BOOT").FirstOrDefault();
            if (bootFunc != null && bootFunc.start_line > 0)
            {
                stateBuffer = Device.RPCFunc(bootFunc.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, TIMEOUT_MILLISECONDS);
                // Unlike the read reply, any BOOT reply whose first byte is 1 counts as failure,
                // whatever its length.
                if (stateBuffer == null || stateBuffer.Buffer[stateBuffer.Index] == 1)
                {
                    Localizer.Localize(m =>
                    {
                        logText = m.Text("CallFuncFailedTip");
                    });
                    message.Context.WriteErrorLog(logText + "boot");
                    return false;
                }
                Localizer.Localize(m =>
                {
                    logText = m.Text("CallFuncSuccessTip");
                });
                message.Context.WriteDebugLog(logText + "boot");
            }
            else
            {
                Localizer.Localize(m =>
                {
                    logText = m.Text("FuncLostTip");
                });
                message.Context.WriteInfoLog(logText + "boot");
            }

            FunctionInfo initFunc = message.Context.CurrentICScript.Functions.Where(func => func.name == "INIT").FirstOrDefault();
            if (initFunc != null)
            {
                stateBuffer = Device.RPCFunc(initFunc.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, TIMEOUT_MILLISECONDS);
                if (stateBuffer == null) return false;
                // Any first byte other than 0 fails here; for example, a reply starting with 2
                // returns false, though BOOT would accept it.
                return stateBuffer.Buffer[stateBuffer.Index] == 0;
            }
            // A script with no INIT function always fails initialization.
            return false;
        }
    }
}
