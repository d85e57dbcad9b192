/*
 * Wraps a SerialPort as a state object that sends serialized messages and turns incoming bytes
 * back into messages. Opening the port resets the 2048-byte receive buffer, attaches the read
 * handler (plus a polling thread on Mono) and raises OnConnect. Each read appends to the buffer,
 * which KC501MessageFormater parses frame by frame; every message goes to the "receive_origin"
 * watch point and then to OnMessageReceived, and a trailing partial frame is moved to the buffer
 * start. A failed send or read closes the device. The comOpened flag gates the connect and
 * disconnect events.
 */
using System;
using Mirorel.Enterprise;
using HELPER = Mirorel.Enterprise.HelperRoutines;
using System.IO.Ports;
using System.Windows.Forms;


namespace Mirorel.KC501.Studio.Protocols
{   
    //通过com口进行设备 profile接口
    public class COMDevice : StateObject
    {
        // 串口通讯缓冲单元 
        private StateBuffer buffer;
        // 用户是否打开了串口设备
        private volatile bool comOpened;
        
        public SerialPort ComPort { get; private set; }

        /// <summary>
        /// This is true only when the port exists, reports open, and OnOpen has succeeded; any
        /// exception thrown while querying the port counts as closed.
        /// </summary>
        public bool IsComOpened
        {
            get 
            {
                try
                {
                    return ComPort != null && ComPort.IsOpen && comOpened;
                }
                catch
                {
                    return false;
                }
            }
        }
        
        public event ConnectEventHandler OnConnect;
        public event DisconnectEventHandler OnDisconnect;
        public event MessageReceivedEventHandler OnMessageReceived;

        /// <summary>
        /// The event fires only while comOpened is still false, which is why OnOpen calls this
        /// before setting the flag.
        /// </summary>
        protected void PostConnectEvent()
        {
            if (OnConnect != null && !comOpened)
            {
                OnConnect.Invoke();
            }
        }

        /// <summary>
        /// The event fires only while comOpened is true, so OnClose calls this before clearing the
        /// flag, and a second close raises nothing.
        /// </summary>
        protected void PostDisconnectEvent()
        {
            if (OnDisconnect != null && comOpened)
            {
                OnDisconnect.Invoke();
            }
        }

        public COMDevice(SerialPort port)
        {
            ComPort = port;
            // Available counts the unparsed bytes held from the buffer start, and Index is where
            // parsing begins; both return to 0 after every parse pass.
            buffer = new StateBuffer()
            {
                Available = 0,
                Buffer = new byte[2048],
                Index = 0,
                Length = 2048
            };

            comOpened = false;
        }

        /// <summary>
        /// 通过配置选项，创建
        /// </summary>
        /// <param name="profile">子协议配置项</param>
        public COMDevice(COMProfile profile)
            : this(new SerialPort(profile.ComName, profile.BaudRate,
                (Parity)Enum.Parse(typeof(Parity), profile.Parity.ToString()),
                profile.DataBits,
                (StopBits)Enum.Parse(typeof(StopBits), profile.StopBits.ToString())))
        {
        }

        /// <summary>
        /// 通过com设备的发送消息
        /// </summary>
        /// <param name="message">消息内容</param>
        public bool SendMessage(KC501Message message)
        {
            // A null message, or a device not open both in the base state (IsOpened) and at the
            // port, closes the device before returning false, so callers see a refused send as a
            // disconnect.
            if (message == null || !IsOpened || !IsComOpened)
            {
                Close();
                return false;
            }           

            //
            // 把消息数据转存到字节码上
            //
            byte[] buf = message.Serialize();           
            
            try
            {
                ComPort.Write(buf, 0, buf.Length);
                return true;
            }
            catch
            {
                //如果写入失败彻底关闭设备
                Close();
                return false;
            }
        }

        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns>state</returns>
        protected override bool OnOpen()
        {
            try
            {
                ComPort.Open();
                if (ComPort.IsOpen)
                {
                    // Clearing the counters drops any partial frame left over from an earlier
                    // session.
                    buffer.Index = 0;
                    buffer.Available = 0;

                    // Removing the handler before adding it keeps a reopened port from holding two
                    // handlers, which would parse every chunk twice.
                    ComPort.DataReceived -= ComPort_DataReceived;
                    ComPort.DataReceived += ComPort_DataReceived;
                    // Mono never raises DataReceived, so there the port is read from a loop.
                    if (Type.GetType("Mono.Runtime") != null)
                    {
                        // The thread is a background thread, so it never keeps the process alive,
                        // and it ends on its own once the port closes.
                        new System.Threading.Thread(ReadLoop) { IsBackground = true }.Start();
                    }
                    
                    // The connect event is raised before comOpened is set so that its gate sees
                    // false.
                    PostConnectEvent();
                    comOpened = true;
                    return true;
                }
                else
                {
                    comOpened = false;
                    return false;
                }
            }
            catch
            {
                comOpened = false;
                return false;
            }
        }
        
        private void ComPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int read_count = 0;         

            try
            {
                // New bytes go after the Available bytes kept from earlier reads, limited to the
                // space left in the 2048-byte buffer.
                read_count = ComPort.Read(buffer.Buffer, buffer.Available, buffer.Length - buffer.Available);
                  
            }
            catch (InvalidOperationException)
            {                
                Close();
            }
            catch (Exception)
            {
                // A failed read, such as from a lost device, ends the link.
                Close();
            }

            // A read that got nothing, including one that failed and closed the device, leaves
            // nothing new to parse.
            if (read_count == 0)
                return;
                        
            buffer.Available += read_count;
         
            // Parsing covers all held bytes from the buffer start, so a frame split across two
            // reads is joined here.
            FormatArgs args = new FormatArgs();
            args.Data = buffer.Buffer;
            
            args.Available = buffer.Available;
            args.Offset = buffer.Index;
     
            

            KC501Message message = null;
            // Each pass yields one whole frame whose check byte matched; the formatter sets
            // NextPackageOffset to the byte after it.
            while ((message = KC501MessageFormater.Deserialize(args)) != null)
            {
              

                WatchPoint point = WatchPointManager.Default.Get("receive_origin");

                if (point != null)
                {
                    point.Catch(message);
                }

                PostMessageReceived(message);

                // The window shrinks by what was consumed. For example, with Offset 0, Available
                // 30 and a 12-byte frame, NextPackageOffset is 12, which leaves Available 18 at
                // Offset 12.
                args.Available = args.Available - (args.NextPackageOffset - args.Offset);
                args.Offset = args.NextPackageOffset;
            }

            if (args.Continue)
            {
                // Only the bytes from NextPackageOffset onward are kept: a partial frame keeps its
                // start, while stray bytes skipped before it are dropped. For example, Offset 12,
                // Available 18 and a partial frame at 20 give 18 - 8 = 10 bytes.
                buffer.Available = args.Available - (args.NextPackageOffset - args.Offset);              
                buffer.Index = 0;
                if (buffer.Available > 0 && args.NextPackageOffset > 0)
                {
                    byte[] newbuf = new byte[buffer.Available];
                    // The leftover moves to the buffer start through a temporary copy, so the next
                    // read appends right after it; when NextPackageOffset is 0 it is already
                    // there.
                    System.Array.Copy(buffer.Buffer, args.NextPackageOffset, newbuf, 0, buffer.Available);
                    System.Array.Copy(newbuf, 0, buffer.Buffer, buffer.Index, buffer.Available);
                }
            }
            else
            {
                // Continue is false when the last frame ended exactly at the end of the data, so
                // the buffer starts empty.
                buffer.Available = 0;
                buffer.Index = 0;
            }
        }

        /// <summary>
        /// Hands waiting bytes to ComPort_DataReceived while the port is open; a port that can no
        /// longer be read, such as a lost device, is closed.
        /// </summary>
        private void ReadLoop()
        {
            while (ComPort.IsOpen)
            {
                try
                {
                    // While no bytes are waiting, the loop polls every 10 ms instead of blocking.
                    if (ComPort.BytesToRead == 0)
                    {
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                }
                catch
                {
                    Close();
                    return;
                }
                // The event handler runs on this thread, and it never reads its args, so passing
                // null is harmless.
                ComPort_DataReceived(ComPort, null);
            }
        }

        protected override void OnClose()
        {
            if (ComPort != null)
            {
                // The handler is detached first so that no late DataReceived reads a port that is
                // closing; exceptions from Close are swallowed so the disconnect event and the
                // flag reset still run.
                ComPort.DataReceived -= ComPort_DataReceived;                                            
                if (ComPort.IsOpen)
                {
                   try { ComPort.Close(); } catch { }                    
                }
            }
            
            PostDisconnectEvent();
            comOpened = false;
        }

        protected override void DisposeManagedResource()
        {
        }

        /// <summary>
        /// This is raised on whichever thread did the parse (the serial port's event thread or the
        /// Mono read thread), so handlers that touch UI controls must marshal to the UI thread.
        /// </summary>
        private void PostMessageReceived(KC501Message message)
        {
            if (OnMessageReceived != null)
            {
                OnMessageReceived.Invoke(this, message);
            }
        }


    }
}
