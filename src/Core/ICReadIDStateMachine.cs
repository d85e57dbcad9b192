/*
 * Drives one script-based read on the device by running the current IC script's functions in a
 * fixed order: BOOT if present, then INIT, then the function at the message's FuncLine, then END
 * for ECU chips. ProcessMessage does all the work for a message in STATE_INITIAL. The helpers look
 * functions up by name in message.Context.CurrentICScript, and the init helper sends a 12-byte
 * request with function code 4. On success the machine reports STATE_READING and then STATE_END
 * with an ICReadState at progress 100; an init or read failure goes straight to STATE_END with a
 * localized exception. BOOT and the read wait up to 60000 ms, INIT 20000 ms and END 10000 ms.
 */
using System;
using System.Linq;
using Mirorel.Enterprise;
using Mirorel.Enterprise.Localization;
using Mirorel.KC501.Studio.Script;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class ICReadIDStateMachine : StateMachine<ICProcessParameter>
    {
        public const Int32 STATE_SENDING = 2;
        /// <summary>
        /// Entered after a successful read, before END runs.
        /// </summary>
        public const Int32 STATE_READING = 3;
        /// <summary>
        /// Applies to BOOT and the FuncLine read; INIT and END use their own shorter timeouts.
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

        public ICReadIDStateMachine(DeviceProxy device)
        {
            this.Device = device;
        }

        protected override void ProcessMessage(ICProcessParameter message)
        {
            // Only STATE_INITIAL does work; a message in any other state falls through the switch
            // untouched.
            switch (this.CurrentState)
            {
                case StateMachine<ICProcessParameter>.STATE_INITIAL:
                    //执行INIT函数
                    if (!ExecuteInitFunction(message))
                    {
                        String readFailedText = "Init ic failed.";
                        Localizer.Localize(m =>
                        {
                            readFailedText = m.Text("InitICFailed");
                        });
                        // Init failure passes null data, so no ICReadState reaches the receiver.
                        this.SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(readFailedText), null);
                        return;
                    }
                    ICReadState state = new ICReadState { Data = null, Progress = 0, Parameter = message };

                    // 12-byte request: byte 0 = 11 (the bytes after it), byte 1 = function code 1,
                    // then 4 + 4 + 2 zero bytes from the helper conversions of 0.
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
                    // Calls the script function that starts at message.FuncLine; a null return is
                    // treated as failure.
                    StateBuffer stateBuffer = Device.RPCFunc(message.FuncLine,
                        KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, TIMEOUT_MILLISECONDS);
                    // Stored before the check so that the failing reply, if any, is visible in the
                    // state sent with the exception.
                    state.Data = stateBuffer;
                    // Example: a reply with Available 1 and byte value 1 fails; a reply with
                    // Available 1 and byte 0, or with Available 8 starting with 1, is copied as
                    // data.
                    if (stateBuffer == null || (stateBuffer.Available == 1 && stateBuffer.Buffer[stateBuffer.Index] == 1))
                    {
                        String readFailedText = "read id failed.";
                        Localizer.Localize(m =>
                        {
                            readFailedText = m.Text("ReadFailed");
                        });
                        this.SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(readFailedText), state);
                        return;
                    }
                    // Copies Available bytes from Buffer at Index into the start of Content. The
                    // caller must allocate Content with enough room, or Array.Copy throws before
                    // any state switch.
                    Array.Copy(stateBuffer.Buffer, stateBuffer.Index, message.Content, 0, stateBuffer.Available);
                    state.Progress = 100;
                    // Progress is set to 100 before STATE_READING, so observers see a complete
                    // result.
                    this.SwitchState(STATE_READING, null, state);

                    // 执行结束函数
                    this.ExecuteEndFunction(message);
                    // END's result is not checked; the machine ends without an exception even when
                    // END fails.
                    this.SwitchState(StateMachine<ICProcessParameter>.STATE_END, null, state);
                    break;
            }
        }

        /// <summary>
        /// Sends the same function-code-4 request to BOOT and INIT; returns true only if INIT
        /// exists and its reply starts with 0.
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
            // The first entry named BOOT wins. BOOT is optional and is skipped with an info log
            // when it is absent or at start_line 0.
            FunctionInfo bootFunc = message.Context.CurrentICScript.Functions.Where(func => func.name == "BOOT").FirstOrDefault();
            if (bootFunc != null && bootFunc.start_line > 0)
            {
                stateBuffer = Device.RPCFunc(bootFunc.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, TIMEOUT_MILLISECONDS);
                // BOOT fails on a first byte of 1 at any reply length, unlike the one-byte rule
                // for the read.
                if (stateBuffer == null || stateBuffer.Buffer[stateBuffer.Index] == 1)
                {
                    Localizer.Localize(m =>
                    {
                        logText = m.Text("CallFuncFailedTip");
                    });
                    // The localized tip is joined directly to the function name, with no
                    // separator.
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
                // INIT waits only 20000 ms, a third of the BOOT timeout, and is called even when
                // its start_line is 0.
                stateBuffer = Device.RPCFunc(initFunc.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, 20000);
                if (stateBuffer == null) return false;
                // Any first byte other than 0 fails INIT, so a reply starting with 2 returns
                // false.
                return stateBuffer.Buffer[stateBuffer.Index] == 0;
            }
            // Without an INIT function, initialization fails.
            return false;
        }

        private bool ExecuteEndFunction(ICProcessParameter message)
        {
            // Only ECU chips run END; every other type returns true at once.
            if (message.IcType != ICType.ECU) return true;
            StateBuffer stateBuffer = null;
            string logText = "";
            FunctionInfo endFunc = message.Context.CurrentICScript.Functions.Where(func => func.name == "END").FirstOrDefault();
            if (endFunc != null && endFunc.start_line > 0)
            {
                // END gets a null request and a 10000 ms timeout.
                stateBuffer = Device.RPCFunc(endFunc.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, null, -1, 10000);
                if (stateBuffer == null || stateBuffer.Buffer[stateBuffer.Index] == 1)
                {
                    Localizer.Localize(m =>
                    {
                        logText = m.Text("CallFuncFailedTip");
                    });
                    message.Context.WriteErrorLog(logText + "end");
                    // ProcessMessage does not use this false result, so the failure shows only in
                    // the error log.
                    return false;
                }
                Localizer.Localize(m =>
                {
                    logText = m.Text("CallFuncSuccessTip");
                });
                message.Context.WriteDebugLog(logText + "end");
                return true;
            }
            Localizer.Localize(m =>
            {
                logText = m.Text("FuncLostTip");
            });
            // A missing END, or one at start_line 0, is logged at info level and counts as
            // success.
            message.Context.WriteInfoLog(logText + "end");
            return true;
        }
    }
}
