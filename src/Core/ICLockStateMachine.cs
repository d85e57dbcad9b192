/*
 * Runs the same BOOT, INIT and FuncLine read sequence as the read-ID machine, then calls the
 * script's END function for ECU chips only before finishing. On success it passes through
 * STATE_READING to STATE_END with an ICReadState at progress 100. On any init or read failure it
 * goes straight to STATE_END with an exception. The main call waits 50000 ms, the BOOT and INIT
 * calls wait 60000 ms, and END waits 10000 ms.
 */
using System;
using System.Linq;
using Mirorel.Enterprise;
using Mirorel.Enterprise.Localization;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Script;
using Mirorel.KC501.Studio.Protocols;
namespace Mirorel.KC501.Studio.Core
{
	public class ICLockStateMachine : StateMachine<ICProcessParameter>
	{
		public const Int32 STATE_SENDING = 2;
		public const Int32 STATE_READING = 3;
		/// <summary>
		/// Used only for the FuncLine call in ProcessMessage.
		/// </summary>
		public const Int32 TIMEOUT_MILLISECONDS = 50000;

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

		public ICLockStateMachine(DeviceProxy device)
		{
			Device = device;
		}

		protected override void ProcessMessage(ICProcessParameter message)
		{
			// Any state other than STATE_INITIAL leaves the message unhandled.
			if (CurrentState == STATE_INITIAL)
			{
				if (!ExecuteInitFunction(message))
				{
					string readFailedText = "Init ic failed.";
					Localizer.Localize(delegate(ILocalizationManager m)
					{
						readFailedText = m.Text("InitICFailed");
					});
					// The exception carries the localized text, or the English default if the
					// callback does not set it; no state object is passed.
					SwitchState(STATE_END, new Exception(readFailedText), null);
					return;
				}
				ICReadState state = new ICReadState
				{
					Data = null,
					Progress = 0,
					Parameter = message
				};
				// Same 12-byte request as the init calls except for byte 1, which is 1 here
				// instead of 4: length byte 11, function code, then ten zero bytes.
				byte[] pdu = new byte[12];
				int index = 0;
				pdu[index] = (byte)(pdu.Length - 1);
				index++;
				pdu[index] = 1;
				index++;
				Array.Copy(HelperRoutines.UInt2ByteArray(0u), 0, pdu, index, 4);
				index += 4;
				Array.Copy(HelperRoutines.UInt2ByteArray(0u), 0, pdu, index, 4);
				index += 4;
				Array.Copy(HelperRoutines.UShort2ByteArray(0), 0, pdu, index, 2);
				index += 2;
				StateBuffer stateBuffer = Device.RPCFunc(message.FuncLine, KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, TIMEOUT_MILLISECONDS);
				state.Data = stateBuffer;
				// Only a one-byte reply of 1 fails. That failure sends an exception with no
				// message text, together with the state at Progress 0.
				if (stateBuffer == null || (stateBuffer.Available == 1 && stateBuffer.Buffer[stateBuffer.Index] == 1))
				{
					SwitchState(STATE_END, new Exception(), state);
					return;
				}
				// message.Content must be non-null and hold at least Available bytes, or
				// Array.Copy throws out of ProcessMessage before any state switch.
				Array.Copy(stateBuffer.Buffer, stateBuffer.Index, message.Content, 0, stateBuffer.Available);
				state.Progress = 100;
				// STATE_READING is raised before END runs, so observers see the read result first.
				SwitchState(STATE_READING, null, state);
				// The result is ignored: a failing END is only logged, and the machine still ends
				// without an exception.
				ExecuteEndFunction(message);
				SwitchState(STATE_END, null, state);
			}
		}

		private bool ExecuteInitFunction(ICProcessParameter message)
		{
			byte[] pdu = new byte[12];
			int index = 0;
			pdu[index] = (byte)(pdu.Length - 1);
			index++;
			pdu[index] = 4;
			index++;
			Array.Copy(HelperRoutines.UInt2ByteArray(0u), 0, pdu, index, 4);
			index += 4;
			Array.Copy(HelperRoutines.UInt2ByteArray(0u), 0, pdu, index, 4);
			index += 4;
			Array.Copy(HelperRoutines.UShort2ByteArray(0), 0, pdu, index, 2);
			index += 2;
			StateBuffer stateBuffer = null;
			string text = "";
			// A missing BOOT, or a BOOT at start_line 0, is logged at info level and is not
			// treated as failure.
			FunctionInfo functionInfo = message.Context.CurrentICScript.Functions.Where((FunctionInfo func) => func.name == "BOOT").FirstOrDefault();
			if (functionInfo != null && functionInfo.start_line > 0)
			{
				// These calls use 60000 ms directly, not TIMEOUT_MILLISECONDS (50000), which goes
				// unused in this method.
				stateBuffer = Device.RPCFunc(functionInfo.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, 60000);
				if (stateBuffer == null || stateBuffer.Buffer[stateBuffer.Index] == 1)
				{
					Localizer.Localize(delegate(ILocalizationManager m)
					{
						text = m.Text("CallFuncFailedTip");
					});
					message.Context.WriteErrorLog(text + "boot");
					return false;
				}
				Localizer.Localize(delegate(ILocalizationManager m)
				{
					text = m.Text("CallFuncSuccessTip");
				});
				message.Context.WriteDebugLog(text + "boot");
			}
			else
			{
				Localizer.Localize(delegate(ILocalizationManager m)
				{
					text = m.Text("FuncLostTip");
				});
				message.Context.WriteInfoLog(text + "boot");
			}
			// INIT is required: with no INIT entry the method returns false, and its reply must
			// start with 0.
			functionInfo = message.Context.CurrentICScript.Functions.Where((FunctionInfo func) => func.name == "INIT").FirstOrDefault();
			if (functionInfo != null)
			{
				stateBuffer = Device.RPCFunc(functionInfo.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, pdu, -1, 60000);
				if (stateBuffer == null)
				{
					return false;
				}
				return stateBuffer.Buffer[stateBuffer.Index] == 0;
			}
			return false;
		}

		/// <summary>
		/// Returns true for every non-ECU chip and when END is absent; only a null reply or a first
		/// byte of 1 returns false.
		/// </summary>
		private bool ExecuteEndFunction(ICProcessParameter message)
		{
			if (message.IcType != ICType.ECU)
			{
				return true;
			}
			StateBuffer stateBuffer = null;
			string text = "";
			FunctionInfo functionInfo = message.Context.CurrentICScript.Functions.Where((FunctionInfo func) => func.name == "END").FirstOrDefault();
			if (functionInfo != null && functionInfo.start_line > 0)
			{
				// END is called with a null request, not the 12-byte one, and with a 10000 ms
				// timeout.
				stateBuffer = Device.RPCFunc(functionInfo.start_line, KC501Message.RPC_IC_SCRIPT_FUNC, null, -1, 10000);
				if (stateBuffer == null || stateBuffer.Buffer[stateBuffer.Index] == 1)
				{
					Localizer.Localize(delegate(ILocalizationManager m)
					{
						text = m.Text("CallFuncFailedTip");
					});
					message.Context.WriteErrorLog(text + "end");
					return false;
				}
				Localizer.Localize(delegate(ILocalizationManager m)
				{
					text = m.Text("CallFuncSuccessTip");
				});
				message.Context.WriteDebugLog(text + "end");
				return true;
			}
			Localizer.Localize(delegate(ILocalizationManager m)
			{
				text = m.Text("FuncLostTip");
			});
			message.Context.WriteInfoLog(text + "end");
			return true;
		}
	}
}
