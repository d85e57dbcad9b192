/*
 * Runs device calls for a docked key form. Each call shows a wait indicator, packs byte parameters
 * into length-prefixed blocks, checks for a device proxy and calls RPCFunc with Entry.LOADDATA at
 * the function's start line. It then closes the wait and logs or shows the outcome. Text-box
 * helpers find boxes by Tag inside nested GroupBoxes and move work to the UI thread when needed.
 * DownloadScript sends the config, then the code, then optionally a pin map, and stops at the
 * first failed step.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Mirorel.Enterprise;
using Mirorel.Enterprise.Localization;
using Mirorel.KC501.Studio.Script;

namespace Mirorel.KC501.Studio.KeyForms
{
	class KeyFormManager
	{
		public ContextDockContent Form { get; private set; }

		/// <summary>
		/// Indexed by script.Config.sock in DownloadScript; only sock values 0 to 9 are looked up,
		/// one per row.
		/// </summary>
		byte[][] pinmaps = new byte[][] //10个内建PIN位转换表
			{ 
				new byte[]{0,1,2,3,4,5,6,7,0,1,2,3,4,5,6,7}, //MCU
				new byte[]{5,4,6,0,1,2,8,7,5,4,6,0,1,2,8,7}, //三翼片20PIN
				new byte[]{1,3,0,5,6,3,8,8,1,2,0,5,6,3,8,8}, //SOT23-6
				new byte[]{4,3,1,8,8,8,8,8,4,3,1,8,8,8,8,8}, //SOT23-3
				new byte[]{5,1,0,2,6,8,8,8,5,4,0,2,6,8,8,8}, //1L8-2
				new byte[]{3,6,4,5,6,8,8,8,3,6,4,5,8,8,8,8}, //1L8-1
				new byte[]{0,1,2,3,4,5,6,7,0,1,2,3,4,5,6,7}, //SP08
				new byte[]{0,1,2,3,4,5,6,7,0,1,2,3,4,5,6,7}, //MSOP08
				new byte[]{0,1,2,3,4,5,6,7,0,1,2,3,4,5,6,7}, //PDIP18
				new byte[]{0,1,2,3,4,5,6,7,0,1,2,3,4,5,6,7}, //32P-2
			};

		public KeyFormManager(ContextDockContent form)
		{
			this.Form = form;
		}

		public void ReadToTextBox(string tag, FunctionInfo finfo, byte[] param, int resultSize)
		{
			if (finfo == null) return;

			// The text after the first underscore must parse as a byte, so "key_3" targets the box
			// tagged "3". A tag without "_" or with a non-numeric suffix throws before any wait is
			// shown.
			byte cns = byte.Parse(tag.Split('_')[1]);

			Localizer.Localize(l =>
			{
				frmMain.ShowWait(l.Text("WaitMessage"));
			});

			// One length byte followed by the parameters, e.g. param {0x10,0x20} becomes
			// {2,0x10,0x20}.
			byte[] pbuf = new byte[1 + param.Length];
			pbuf[0] = (byte)param.Length;
			Array.Copy(param, 0, pbuf, 1, param.Length);
			// This early return skips the CloseWait after the call, so the wait must be closed
			// here.
			if (Form.Context.FetchDeviceProxy() == null)
			{
				frmMain.CloseWait();
				Localizer.Localize(l =>
				{
					MessageBox.Show(l.Text("ConnectDeviceFailedMessage"));
				});
				return;
			}
			// resultSize is the reply size expected for the read; the call times out after 3000
			// ms.
			var result = Form.Context.FetchDeviceProxy().RPCFunc(finfo.start_line, (byte)Entry.LOADDATA, pbuf, resultSize, 3000);
			frmMain.CloseWait();

			if (result == null)
			{
				Localizer.Localize(l =>
				{
					Form.Context.WriteLog(l.Text("ReadFailed"));
				});
				return;
			}

			// The box is looked up only after a successful read; if none matches, the result is
			// dropped without a message. The bytes are written as hex with no separators.
			TextBox textBox = FindTextBoxByTag(Form, cns.ToString());
			if (textBox != null)
				SetControlText(textBox, result.Buffer.ToHexArrayString(result.Index, result.Available, "", "", false));
		}

		/// <summary>
		/// Same request as ReadToTextBox, but the raw reply goes back to the caller. It returns
		/// null for a null finfo, a missing proxy or a failed call.
		/// </summary>
		public StateBuffer ReadPage(FunctionInfo finfo, byte[] param, int resultSize)
		{
			if (finfo == null) return null;

			Localizer.Localize(l =>
			{
				frmMain.ShowWait(l.Text("WaitMessage"));
			});

			byte[] pbuf = new byte[1 + param.Length];
			pbuf[0] = (byte)param.Length;
			Array.Copy(param, 0, pbuf, 1, param.Length);
			if (Form.Context.FetchDeviceProxy() == null)
			{
				frmMain.CloseWait();
				Localizer.Localize(l =>
				{
					MessageBox.Show(l.Text("ConnectDeviceFailedMessage"));
				});
				return null;
			}
			var result = Form.Context.FetchDeviceProxy().RPCFunc(finfo.start_line, (byte)Entry.LOADDATA, pbuf, resultSize, 3000);
			frmMain.CloseWait();

			return result;
		}

		public void WriteFromTextBox(string tag, FunctionInfo finfo, byte[] param)
		{
			if (finfo == null) return;

			byte cns = byte.Parse(tag.Split('_')[1]);
			TextBox textBox = FindTextBoxByTag(Form, cns.ToString());

			// Odd-length text cannot form whole hex bytes, so the write is skipped with no
			// message. Empty text passes and sends no data bytes.
			if (textBox == null || textBox.Text.Length % 2 > 0) return;

			Localizer.Localize(l =>
			{
				frmMain.ShowWait(l.Text("WaitMessage"));
			});

			// The box's bytes follow param in the same length-prefixed block.
			byte[] data = HelperRoutines.HexStringToByteArray(textBox.Text, "", "", false);
			byte[] pbuf = new byte[1 + param.Length + data.Length];
			// E.g. a 2-byte param and text "AABB" give {4, p0, p1, 0xAA, 0xBB}.
			pbuf[0] = (byte)(param.Length + data.Length);
			Array.Copy(param, 0, pbuf, 1, param.Length);
			Array.Copy(data, 0, pbuf, 1 + param.Length, data.Length);
			if (Form.Context.FetchDeviceProxy() == null)
			{
				frmMain.CloseWait();
				Localizer.Localize(l =>
				{
					MessageBox.Show(l.Text("ConnectDeviceFailedMessage"));
				});
				return;
			}
			var result = Form.Context.FetchDeviceProxy().RPCFunc(finfo.start_line, (byte)Entry.LOADDATA, pbuf, -1, 3000);
			frmMain.CloseWait();

			if (result == null)
			{
				Localizer.Localize(l =>
				{
					Form.Context.WriteLog(l.Text("WriteFailed"));
				});
				return;
			}
			// On success the reply bytes are logged as hex.
			Form.Context.WriteLog(result.Buffer.ToHexArrayString(result.Index, result.Available, "", "", false));
		}

		/// <summary>
		/// Sends only param, with no text-box data, and returns the reply or null, like ReadPage.
		/// </summary>
		public StateBuffer WritePage(FunctionInfo finfo, byte[] param)
		{
			if (finfo == null) return null;

			Localizer.Localize(l =>
			{
				frmMain.ShowWait(l.Text("WaitMessage"));
			});

			byte[] pbuf = new byte[1 + param.Length];
			pbuf[0] = (byte)param.Length;
			Array.Copy(param, 0, pbuf, 1, param.Length);
			if (Form.Context.FetchDeviceProxy() == null)
			{
				frmMain.CloseWait();
				Localizer.Localize(l =>
				{
					MessageBox.Show(l.Text("ConnectDeviceFailedMessage"));
				});
				return null;
			}
			var result = Form.Context.FetchDeviceProxy().RPCFunc(finfo.start_line, (byte)Entry.LOADDATA, pbuf, -1, 3000);
			frmMain.CloseWait();

			return result;
		}

		/// <summary>
		/// Reports only success or failure in the log; the reply contents are not used.
		/// </summary>
		public void Unlock(FunctionInfo finfo, byte[] param)
		{
			if (finfo == null) return;

			Localizer.Localize(l =>
			{
				frmMain.ShowWait(l.Text("WaitMessage"));
			});

			byte[] pbuf = new byte[1 + param.Length];
			pbuf[0] = (byte)param.Length;
			Array.Copy(param, 0, pbuf, 1, param.Length);
			if (Form.Context.FetchDeviceProxy() == null)
			{
				frmMain.CloseWait();
				Localizer.Localize(l =>
				{
					MessageBox.Show(l.Text("ConnectDeviceFailedMessage"));
				});
				return;
			}
			var result = Form.Context.FetchDeviceProxy().RPCFunc(finfo.start_line, (byte)Entry.LOADDATA, pbuf, -1, 3000);
			frmMain.CloseWait();

			if (result == null)
			{
				Localizer.Localize(l =>
				{
					Form.Context.WriteLog(l.Text("UnlockFailed"));
				});
				return;
			}
			Localizer.Localize(l =>
			{
				Form.Context.WriteLog(l.Text("UnlockSuccess"));
			});
		}

		public void Generate(FunctionInfo finfo, params byte[][] parameters)
		{
			if (finfo == null) return;

			Localizer.Localize(l =>
			{
				frmMain.ShowWait(l.Text("WaitMessage"));
			});

			int length = 0;
			// Every parameter adds one length byte plus its bytes. E.g. {A0,A1} and {B0} give
			// length 5 and the layout {2,A0,A1,1,B0}.
			foreach (var item in parameters) length += 1 + item.Length;
			byte[] pbuf = new byte[length];
			int index = 0;
			for (int i = 0; i < parameters.Length; i++)
			{
				pbuf[index] = (byte)parameters[i].Length;
				Array.Copy(parameters[i], 0, pbuf, index + 1, parameters[i].Length);
				index += 1 + parameters[i].Length;
			}

			if (Form.Context.FetchDeviceProxy() == null)
			{
				frmMain.CloseWait();
				Localizer.Localize(l =>
				{
					MessageBox.Show(l.Text("ConnectDeviceFailedMessage"));
				});
				return;
			}
			// Uses a 20000 ms timeout, longer than the 3000 ms of the other calls.
			var result = Form.Context.FetchDeviceProxy().RPCFunc(finfo.start_line, (byte)Entry.LOADDATA, pbuf, -1, 20000);
			frmMain.CloseWait();

			if (result == null)
			{
				Localizer.Localize(l =>
				{
					Form.Context.WriteLog(l.Text("GenerateFailed"));
				});
				return;
			}
			Localizer.Localize(l =>
			{
				Form.Context.WriteLog(l.Text("GenerateSuccess"));
			});
		}

		public static TextBox FindTextBoxByTag(Control container, string tag)
		{
			// From a worker thread the search re-runs itself on the UI thread through Invoke.
			if (container.InvokeRequired)
				return container.Invoke(new FindTextBoxByTagDelegate(FindTextBoxByTag), container, tag) as TextBox;

			Control control = null;
			foreach (Control item in container.Controls)
			{
				// Only GroupBox children are searched recursively, so a TextBox inside any other
				// container is not found. The first match in control order wins.
				if (item is GroupBox)
				{
					control = FindTextBoxByTag(item, tag);
					if (control != null)
						break;
				}
				else if (item is TextBox && item.Tag != null && item.Tag.ToString() == tag)
				{
					control = item;
					break;
				}
			}
			return control as TextBox;
		}

		private delegate TextBox FindTextBoxByTagDelegate(Control container, string tag);

		public static void SetControlText(Control control, string text)
		{
			// Marshals to the owning thread so workers can set text without cross-thread errors.
			if (control.InvokeRequired)
			{
				control.Invoke(new SetTextDelegate(SetControlText), control, text);
				return;
			}
			control.Text = text;
		}

		private delegate void SetTextDelegate(Control control, string text);

		public bool DownloadScript(ScriptFile script, bool usepinmap = false)
		{
			// Unlike the other calls, this shows no wait and does not check the proxy for null
			// first. Each step times out after 10 seconds.
			var result = Form.Context.FetchDeviceProxy().Download((int)Entry.LOADCONFIG, script.ConfigData, 10 * 1000);
			if (result != null)
			{
				result = Form.Context.FetchDeviceProxy().Download((int)Entry.LOADSCRIPT, script.Code, 10 * 1000);
				// The pin map is sent only when asked for and sock is below 10; otherwise the
				// script download's result decides the return value.
				if (result != null && usepinmap && script.Config.sock < 10)
					result = Form.Context.FetchDeviceProxy().Download((int)Entry.LOADPINMAP, pinmaps[script.Config.sock], 10 * 1000);
				return result != null;
			}
			return false;
		}
	}
}
