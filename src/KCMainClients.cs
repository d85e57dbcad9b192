/*
 * Declares the shared delegate signatures, listener interfaces and small enums used across the
 * studio, core and protocol namespaces; it holds no logic, so each type here is a contract that
 * other code implements or raises.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using Mirorel.Enterprise;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using WeifenLuo.WinFormsUI.Docking;
using Mirorel.File;
using Mirorel.KC501.Studio.IO;
using Mirorel.KC501.Studio.Configs;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Protocols;
using Mirorel.KC501.Studio.UI;

namespace Mirorel.KC501.Studio
{
    public delegate void ActionDelegate();

    #region /////////////////////////////插件开发回调相关////////////////////////////
    /// <summary>
    /// 表示委托定义
    /// </summary>
    public delegate void CallDelegate();

    /// <summary>
    /// 可执行委托
    /// </summary>
    public delegate void NoParamDelegate();

    /// <summary>
    /// 带一个字符串参数的委托
    /// </summary>
    public delegate void OneStringParamDelegate(string data);

    /// <summary>
    /// 硬件软件之间经常需要约定一些公共信息，供数据计算使用，插件需要实现该接口才能获得这些信息
    /// </summary>
    public interface IMultiLanguageSupport
    {
        /// <summary>
        /// 用户切换语言环境时，触发计划委托回调，插件也可以实现回调，用于响应用户语言环境的切换
        /// </summary>
        /// <param name="culture">语言配置，以下为示例：
        /// 中文,"zh-CN"
        /// 英文,"en-US"
        /// </param>
        void ChangeCulture(string culture);
    }
    #endregion

    /// <summary>
    /// 数据传输方向
    /// </summary>
    public enum DataDirection
    {
        /// <summary>
        /// Members take implicit values 0, 1 and 2, so Both is a value of its own and not a
        /// combination of Input and Output flags.
        /// </summary>
        Input,
        Output,
        Both,
    }

    /// <summary>
    /// 程序升级下载过程的监听接口
    /// </summary>
    internal interface IAppUpgraderListener
    {
        void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs args);
        void OnDownloadPreparing(object sender, DownloadPreparingEventArgs args);
        void OnDownloadCompleted(object sender, DownloadCompletedEventArgs args);
    }

    public delegate void OnCommandEventHandler(object sender, CommandEventArgs args);

    /// <summary>
    /// 数据监视收到的回调信息将通过该委托传递
    /// </summary>
    /// <param name="point">当前参数监控项的数据</param>
    public delegate void OnDataCatchedEventHandler(WatchPoint point);

    public delegate void OnLeftMenuItemClickEventHandler(LeftMenuItem sender, EventArgs e);

    /// <summary>
    /// 串口校验方式
    /// </summary>
    public enum SPParity
    {
        /// <summary>
        /// Implicit values run 0 to 4 in the same order as System.IO.Ports.Parity, and 0 to 2
        /// (none, odd, even) match the parity codes described for FunctionNode.mode.
        /// </summary>
        None,
        Odd,
        Even,
        Mark,
        Space,
    }

    /// <summary>
    /// 串口停止位
    /// </summary>
    public enum SPStopBits
    {
        /// <summary>
        /// Implicit values give One = 1 and Two = 3, the same stop-bit codes FunctionNode.mode
        /// uses; System.IO.Ports.StopBits instead numbers Two as 2 and OnePointFive as 3.
        /// </summary>
        None,
        One,
        OnePointFive,
        Two,
    }

    public delegate void WaitBoxMessageQueueWorkDelegate(WaitBoxMessage message);

    /// <summary>
    /// 等待框消息类型
    /// </summary>
    public enum WaitBoxMessageType
    {
        Show,
        Close,
    }
}

namespace Mirorel.KC501.Studio.Core
{
    /// <summary>
    /// Unlike the other handlers here, the sender is typed as the ICommand itself, so a handler can
    /// reach the command without casting.
    /// </summary>
    public delegate void CommandEventHandler(ICommand command, CommandEventArguments args);
    public delegate void DeviceInputEventHandler(object sender, DeviceInputEventArgs args);
    public delegate void DeviceOutputEventHandler(object sender, DeviceOutputEventArgs args);

    /// <summary>
    /// 芯片类型
    /// </summary>
    public enum ICType
    {
        /// <summary>
        /// UNKNOWN is the last member (value 3), so default(ICType) is EEPROM, not UNKNOWN.
        /// </summary>
        EEPROM,
        MCU,
        ECU,
        UNKNOWN,
    }

    /// <summary>
    /// 可执行指令接口
    /// </summary>
    public interface ICommand
    {
        void Execute();
        /// <summary>
        /// A handler must be attached to CommandEvent before Execute is called to see any event
        /// raised while Execute runs.
        /// </summary>
        event CommandEventHandler CommandEvent;
    }

    /// <summary>
    /// 心跳动作接口
    /// </summary>
    public interface IHeartbeatAction
    {
        void DoHeartbeat();
    }

    #region /////////////////////////////数据解析反馈相关////////////////////////////
    /// <summary>
    /// 参数监控时使用的快速监控接口
    /// </summary>
    public interface IWatchPointListener
    {
        /// <summary>
        /// 当监视的数据回调时触发该方法，每一个参数监控项将回调一个 WatchPoint 的结构体，便于快速拆包与数据混合
        /// </summary>
        /// <param name="point">当前参数监控项的数据</param>
        void CatchedData(WatchPoint point);
    }
    #endregion

    /// <summary>
    /// The sender is typed as OTAManager and the payload is an OTAState passed directly, not
    /// wrapped in an EventArgs subclass.
    /// </summary>
    public delegate void OTAStateChangedEventHandler(OTAManager sender, OTAState args);
    public delegate void OnStateChangedEventHandler(object sender, StateChangedEventArgs args);
    public delegate void SendProgressChangedEventHandler(object sender, SendProgressChangedEventArgs args);

    /// <summary>
    /// 发送数据的来源
    /// </summary>
    public enum SendSource
    {
        /// <summary>
        /// RPC is 0, so a default SendSource is RPC rather than Download.
        /// </summary>
        RPC,
        Download,
    }
}

namespace Mirorel.KC501.Studio.Protocols
{
    public delegate void ConnectEventHandler();
    public delegate void DisconnectEventHandler();

    /// <summary>
    /// The receiving COMDevice is passed along with the message, so one handler can serve several
    /// devices and still tell them apart.
    /// </summary>
    public delegate void MessageReceivedEventHandler(COMDevice server, KC501Message message);
}
