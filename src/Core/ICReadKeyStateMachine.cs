/*
 * Performs one IC read as a state machine. The first input in STATE_INITIALIZED calls the IC
 * script's BOOT function, then sends a read RPC at the message's FuncLine, copies the reply into
 * message.Content and ends in STATE_END, with an exception attached on failure. Both RPCs send the
 * same 12-byte argument block: a length byte, a subfunction byte (1 for the read, 4 for the init),
 * a 4-byte count, a 4-byte address and a 2-byte block size.
 */
using System;
using System.Linq;
using Mirorel.KC501.Studio.Script;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio.Protocols;

namespace Mirorel.KC501.Studio.Core
{
    public class ICReadKeyStateMachine: StateMachine<ICProcessParameter>
    {
        /// <summary>
        /// 15 × 60 × 1000 = 900,000 ms, or 15 minutes, for the read RPC; the BOOT call uses 60,000
        /// ms.
        /// </summary>
        public const int TIMEOUT_MILLISECONDS = 15 * 60 * 1000;
        public DeviceProxy Device
        {
            get;
            private set;
        }
        public ICReadKeyStateMachine(DeviceProxy device)
            : base()
        {
            this.Device = device;
        }

        protected override void ProcessMessage(ICProcessParameter message)
        {
            
            // Only STATE_INITIALIZED is handled, so Start must be called before Input, and since
            // every path here ends in STATE_END, later inputs are ignored.
            switch (CurrentState)
            { 
                case StateMachine<ICProcessParameter>.STATE_INITIALIZED: //启动信号
                    {
                        //读key前先执行BOOT函数
                        if (!ExecuteInitFunction(message))
                        {
                            string readFailedText = "Init ic failed.";
                            Localizer.Localize((m) =>
                            {
                                readFailedText = m.Text("InitICFailed");
                            });
                            SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(readFailedText),null);
                            return;
                        }

                        ICReadState state = new ICReadState()
                        {
                            Data = null,
                            Progress = 0,
                            Parameter = message
                        };
                        
                        // 1 + 1 + 4 + 4 + 2 = 12 bytes; the first byte holds 11, the count of
                        // bytes after it.
                        byte[] dwArgs = new byte[1 + 1 + 4 + 4 + 2];                        
                        int index = 0;
                        dwArgs[index] = (byte)(dwArgs.Length - 1);
                        index++;
                        dwArgs[index] = 1;
                        index++;
                        Array.Copy(message.Count.UInt2ByteArray(true), 0, dwArgs, index, 4);
                        index += 4;

                        Array.Copy(message.Address.UInt2ByteArray(true), 0, dwArgs, index, 4);
                        index += 4;

                        Array.Copy(message.BlockSize.UShort2ByteArray(), 0, dwArgs, index, 2);
                        index += 2;

                        StateBuffer rpcResult = Device.RPCFunc(message.FuncLine, KC501Message.RPC_IC_SCRIPT_FUNC, dwArgs, -1, TIMEOUT_MILLISECONDS);
                        state.Data = rpcResult;
                        
                        // A missing reply, or a reply of exactly one byte equal to 1, counts as
                        // failure; a one-byte reply of 0, or any longer reply, is treated as data.
                        if (rpcResult == null || (rpcResult.Available == 1 && rpcResult.Buffer[rpcResult.Index] == 1))
                        {
                            string readFailedText = "read key failed.";
                            Localizer.Localize((m) =>
                            {
                                readFailedText = m.Text("ReadFailed");
                            });
                            // state reaches listeners as UserState1, next to the message as
                            // UserState, so they get the failed reply too.
                            SwitchState(StateMachine<ICProcessParameter>.STATE_END, new Exception(readFailedText),state);
                            return;
                        }
                        // message.Content must hold at least Available bytes; if the copy throws,
                        // Input catches the exception and ends the machine with it.
                        Array.Copy(rpcResult.Buffer, rpcResult.Index, message.Content, 0, rpcResult.Available);

                        state.Progress = 100;

                        SwitchState(StateMachine<ICProcessParameter>.STATE_END, null,state);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true unless BOOT exists and fails: a script without BOOT, or with a start_line
        /// of 0 or less, only logs an info line. Here count, address and block size are all zero.
        /// The failure test reads the reply's first byte whatever the reply's length.
        /// </summary>
        private bool ExecuteInitFunction(ICProcessParameter message)
        {
            byte[] dwArgs = new byte[1 + 1 + 4 + 4 + 2];
            int index = 0;
            dwArgs[index] = (byte)(dwArgs.Length - 1);
            index++;
            dwArgs[index] = 4;//read init subfunction
            index++;
            Array.Copy(((uint)0).UInt2ByteArray(true), 0, dwArgs, index, 4);
            index += 4;

            Array.Copy(((uint)0).UInt2ByteArray(true), 0, dwArgs, index, 4);
            index += 4;

            Array.Copy(((ushort)0).UShort2ByteArray(), 0, dwArgs, index, 2);
            index += 2;

            string message_str="";
            StateBuffer result = null;
            // message.Context.CurrentICScript must be set; the first function named exactly BOOT
            // is used.
            var bootFunc = message.Context.CurrentICScript.Functions.Where(func => func.name == "BOOT").FirstOrDefault();

            if (bootFunc != null && bootFunc.start_line > 0)
            {
                result = Device.RPCFunc(bootFunc.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, dwArgs, -1, 60 * 1000);
                if (result == null || result.Buffer[result.Index] == 1)
                {
                    Localizer.Localize((m) =>
                    {
                        message_str = m.Text("CallFuncFailedTip");
                    });
                    message.Context.WriteErrorLog(message_str + "boot");
                    return false;
                }
                else
                {
                    Localizer.Localize((m) =>
                    {
                        message_str = m.Text("CallFuncSuccessTip");
                    });
                    message.Context.WriteDebugLog(message_str + "boot");
                }
            }
            else
            {
                Localizer.Localize((m) =>
                {
                    message_str = m.Text("FuncLostTip");
                });
                message.Context.WriteInfoLog(message_str + "boot");
            }

            return true;
        }
    }
}
