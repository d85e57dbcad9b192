/*
 * Runs request-and-reply exchanges with a KC501 device over a COMDevice. Each request takes a
 * number from NextNo. SendRequest registers a StateMachine under that number with the state its
 * reply should be parsed in, sends, and blocks on the machine's event until the reply or the
 * timeout. Replies name the request they answer in their first data byte, and ProcessReply uses
 * that number and the state to pick the parser that fills Result and wakes the sender.
 * ChangeConnection attaches the device, and UseDevice holds deviceLock across each exchange so
 * requests run one at a time. Device-initiated input and log messages become events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mirorel.KC501.Studio.Protocols;
using Mirorel.Enterprise;
using System.Timers;
using System.Threading;

namespace Mirorel.KC501.Studio.Core
{
    public class DeviceProxy
    {
        /// <summary>
        /// Says how the reply to a pending request is parsed. ProcessReply dispatches only
        /// Handshake, RPC and ExtraInfo. Every request sent here other than the handshake and the
        /// extra-information query waits in RPC. Reply tells SendRequest not to register or wait,
        /// and Standby is set once an exchange ends.
        /// </summary>
        public enum RequestState
        {
            Standby = 0,
            Handshake,
            Download,
            RPC,
            Reply,
            Jump,
            ExtraInfo
        }

        /// <summary>
        /// One pending request. State picks the reply parser, Syncroot is signalled when the reply
        /// is complete, and Result holds the parsed reply: a StateBuffer, DeviceInfo or
        /// ExtraDeviceInfo, depending on State.
        /// </summary>
        public class StateMachine
        {
            public RequestState State;
            public ManualResetEvent Syncroot;
            public byte MessageNo;
            public object Result;
        }

        /// <summary>
        /// Registry of pending requests keyed by message number, with every access under syncroot.
        /// The sending methods add and remove entries while reply handling looks them up.
        /// </summary>
        public class StateMachines
        {
            private Dictionary<byte, StateMachine> machines;
            private object syncroot;

            public StateMachines()
            {
                machines = new Dictionary<byte, StateMachine>();
                syncroot = new object();
            }

            /// <summary>
            /// Registers a fresh, unsignalled machine for id. Dictionary.Add throws if id is still
            /// registered, so a number must be removed before NextNo wraps around and hands it out
            /// again.
            /// </summary>
            public StateMachine CreateAndInitMachine(byte id)
            {
                var m = new StateMachine()
                {
                    State = RequestState.Standby,
                    MessageNo = id,
                    Result = null,
                    Syncroot = new ManualResetEvent(false)
                };
                lock (syncroot)
                {
                    machines.Add(id, m);
                }
                return m;
            }

            /// <summary>
            /// Returns null for an unknown number; this is how replies to requests that already
            /// timed out or were cleared get ignored.
            /// </summary>
            public StateMachine FindMachine(byte id)
            {
                lock (syncroot)
                {
                    if (machines.ContainsKey(id))
                    {
                        return machines[id];
                    }
                    return null;
                }
            }

            /// <summary>
            /// Disposes the machine's event as it unregisters it. Does nothing if id is absent, as
            /// after Clear.
            /// </summary>
            public void RemoveMachine(byte id)
            {
                lock (syncroot)
                {
                    if (machines.ContainsKey(id))
                    {
                        machines[id].Syncroot.Dispose();
                        machines.Remove(id);
                    }
                }
            }

            /// <summary>
            /// Wakes every waiting sender by setting its event before disposing it, so a connection
            /// change does not leave callers blocked until their timeouts. A woken sender returns
            /// its machine's Result, which is null unless a reply already filled it. Errors from
            /// Set and Dispose are swallowed so one entry cannot stop the rest from being released.
            /// </summary>
            public void Clear()
            {
                lock (syncroot)
                {
                    if (machines.Count > 0)
                    {
                        foreach (var k in machines.Keys)
                        {
                            try
                            {
                                machines[k].Syncroot.Set();
                            }
                            catch
                            {
                            }
                            try
                            {
                                machines[k].Syncroot.Dispose();
                            }
                            catch
                            {
                            }
                        }
                        machines.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the device sends an RPC_INPUT_AUTO message, carrying the ASCII text that
        /// follows its 2-byte command.
        /// </summary>
        public event DeviceInputEventHandler OnDeviceInput;

        /// <summary>
        /// Raised for RPC_LOG_AUTO messages. If the handler does not mark the args as responded, a
        /// 0x00 status reply is sent for it.
        /// </summary>
        public event DeviceOutputEventHandler OnDeviceOutput;

        /// <summary>
        /// Raised by Download after each frame or block, synchronously on the downloading thread
        /// while deviceLock is held.
        /// </summary>
        public event SendProgressChangedEventHandler OnDownloadProgressChanged;
        private void PostDownloadProgressChanged(SendProgressChangedEventArgs args)
        {
            if (OnDownloadProgressChanged != null)
            {
                OnDownloadProgressChanged(this, args);
            }
        }
        /// <summary>
        /// Queues the handler on the thread pool so the caller does not wait for it. The args
        /// travel as the work item's state and are cast back in
        /// PostDownloadProgressChangedAsyncWork.
        /// </summary>
        private void PostDownloadProgressChangedAsync(SendProgressChangedEventArgs args)
        {
            if (OnDownloadProgressChanged != null)
            {
                ThreadPool.QueueUserWorkItem(PostDownloadProgressChangedAsyncWork, args);
            }
        }
        private void PostDownloadProgressChangedAsyncWork(object args)
        {
            PostDownloadProgressChanged(args as SendProgressChangedEventArgs);
        }

        /// <summary>
        /// Held by UseDevice for a whole request and its wait, by ChangeConnection while swapping
        /// devices, and by IsAvailable.
        /// </summary>
        private object deviceLock;

        /// <summary>
        /// The attached device, or null when disconnected. Every request method passes it to
        /// UseDevice, which skips the request when it is null.
        /// </summary>
        private COMDevice lastDevice;

        /// <summary>
        /// Pending requests by message number, shared between the sending methods and reply
        /// handling.
        /// </summary>
        private StateMachines machines;

        public DeviceProxy()
        {
            deviceLock = new object();
            lastDevice = null;
            machines = new StateMachines();
        }

        /// <summary>
        /// Detaches the previous device's handler and clears its pending requests, which wakes
        /// their senders. It then attaches device and restarts numbering so the first request on it
        /// gets number 1. Passing null leaves the proxy disconnected, and the request methods then
        /// return their failure values (null, -1, false or 0xFF).
        /// </summary>
        public void ChangeConnection(COMDevice device)
        {
            lock (deviceLock)
            {
                if (lastDevice != null)
                {
                    lastDevice.OnMessageReceived -= lastDevice_OnMessageReceived;
                    machines.Clear();
                }
                lastDevice = device;
                if (lastDevice != null)
                {
                    lastDevice.OnMessageReceived += lastDevice_OnMessageReceived;
                    lock (nosyncroot)
                    {
                        no = 0x00;
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every message the device raises. It takes no deviceLock, because the requesting
        /// thread holds that lock while it waits for the reply processed here. REPLY and JUMP
        /// messages are both treated as replies; other IDs are ignored.
        /// </summary>
        private void lastDevice_OnMessageReceived(COMDevice server, KC501Message message)
        {
            switch (message.Header.ID)
            {
                case KC501Message.MSGID_HANDSHAKE:
                    {
                        ProcessHandshake(message);
                        break;
                    }
                case KC501Message.MSGID_DOWNLOAD:
                    {
                        ProcessDownload(message);
                        break;
                    }
                case KC501Message.MSGID_RPC:
                    {
                        ProcessRPC(message);
                        break;
                    }
                case KC501Message.MSGID_REPLY:
                case KC501Message.MSGID_JUMP:
                    {
                        ProcessReply(message);
                        break;
                    }
            }
        }

        /// <summary>
        /// Runs action under deviceLock, so only one request and its wait go through these methods
        /// at a time. A null action or device skips the call. Any exception is logged and
        /// swallowed, so callers see the result variable they started with.
        /// </summary>
        private void UseDevice(Action<COMDevice> action, COMDevice device)
        {
            if (action == null || device == null)
            {
                return;
            }
            lock (deviceLock)
            {
                try
                {
                    action(device);
                }
                catch (Exception ex)
                {
                    TextLogWriter.WriteLine(HelperRoutines.PrintExceptionMessageGraph(ex));
                }
            }
        }

        /// <summary>
        /// True while a device is attached. It does not check that the device answers;
        /// ValidateDevice and AliveDetect do that.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                lock (deviceLock)
                {
                    return lastDevice != null;
                }
            }
        }

        /// <summary>
        /// Replaced by ProcessHandshakeReply on each handshake reply of full length; DeviceDetect
        /// attaches the extra information to it.
        /// </summary>
        public DeviceInfo Device { get; private set; }

        /// <summary>
        /// Set by ProcessExtraInfoReply. It keeps its last value when a later query fails.
        /// </summary>
        public ExtraDeviceInfo ExtraInformation { get; private set; }

        /// <summary>
        /// Handshakes first, so Device is set before it is used. A failed extra-information query
        /// still counts as detected, with Device.ExtraInformation set to null. Returns false,
        /// without the extra query, when the handshake gets no full reply within 2 seconds.
        /// </summary>
        public bool DeviceDetect()
        {
            if (DoHandshake())
            {
                bool fetchres = FetchExtraInformation();
                if (fetchres)
                {
                    Device.ExtraInformation = ExtraInformation;
                }
                else
                {
                    Device.ExtraInformation = null;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits up to 10 seconds for a mode. QueryMode returns 0xFF for no usable reply, so a
        /// device reporting mode 0xFF also fails here.
        /// </summary>
        public bool ValidateDevice()
        {
            byte mode = QueryMode(10000);
            return mode != 0xFF;
        }

        /// <summary>
        /// Calls a device function in two phases. The first request carries
        /// [type:2][funline:4][param], so 3 param bytes give a 9-byte payload. When resultSize is
        /// positive, the result is then pulled with RPC_FETCH_RESULT requests of at most
        /// MAX_DATA_SIZE_NOSPLITED bytes and assembled into one StateBuffer. Returns null on no
        /// reply or a failed fetch; with resultSize 0 it returns the first reply as is.
        /// </summary>
        public StateBuffer RPCFunc(uint funline, ushort rpctype, byte[] param, int resultSize, int timeout = 3000)
        {
            StateBuffer result = null;
            UseDevice(dev =>
            {
                // One number serves the call and all its fetches. Reuse works because SendRequest
                // unregisters the number before returning.
                byte rno = NextNo;
                var data = new byte[param == null ? (6) : (6 + param.Length)];
                var typeBuffer = HelperRoutines.UShort2ByteArray(rpctype);
                int index = 0;
                Array.Copy(typeBuffer, 0, data, index, 2);
                index += 2;
                byte[] lineBuffer = HelperRoutines.UInt2ByteArray(funline, true);
                Array.Copy(lineBuffer, 0, data, index, 4);
                index += 4;
                if (data.Length > 6)
                {
                    Array.Copy(param, 0, data, index, param.Length);
                    index += param.Length;
                }
                result = SendRequest(new KC501Message()
                {
                    data = data,
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_RPC,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = rno
                    }
                }, RequestState.RPC, timeout) as StateBuffer;

                if (result != null && resultSize > 0)
                {
                    // Ceiling division: with a limit of M bytes, resultSize 2M + 10 gives count 3,
                    // fetching M, M and finally 10 bytes.
                    int count = resultSize / KC501Message.MAX_DATA_SIZE_NOSPLITED;
                    count += resultSize % KC501Message.MAX_DATA_SIZE_NOSPLITED > 0 ? 1 : 0;
                    byte[] buffer = new byte[resultSize];
                    // The fetch payload is [RPC_FETCH_RESULT:2][byte count:4]; the same array is
                    // rewritten for each chunk.
                    data = new byte[6];
                    for (int i = 0; i < count; i++)
                    {
                        int curcount = KC501Message.MAX_DATA_SIZE_NOSPLITED;
                        if (i == count - 1)
                        {
                            curcount = (resultSize - KC501Message.MAX_DATA_SIZE_NOSPLITED * i);
                        }
                        index = 0;
                        Array.Copy(HelperRoutines.UShort2ByteArray(KC501Message.RPC_FETCH_RESULT), 0, data, index, 2);
                        index += 2;
                        Array.Copy(HelperRoutines.Int2ByteArray(curcount), 0, data, index, 4);
                        result = SendRequest(new KC501Message()
                        {
                            data = data,
                            Header = new KC501MessageHeader()
                            {
                                ID = KC501Message.MSGID_RPC,
                                MajorVersion = 0,
                                MinorVersion = 1,
                                Splited = false,
                                No = rno
                            }
                        }, RequestState.RPC, timeout) as StateBuffer;
                        if (result == null)
                        {
                            break;
                        }
                        // Chunk i lands at offset i × M in the assembled buffer. The reply's
                        // Available bytes are copied from just after its request-number byte.
                        Array.Copy(result.Buffer, result.Index, buffer, i * KC501Message.MAX_DATA_SIZE_NOSPLITED, result.Available);
                    }
                    // Replaces the last chunk's reply with the whole assembled buffer. If any
                    // fetch failed, result stays null.
                    if (result != null)
                    {
                        result = new StateBuffer()
                        {
                            Available = buffer.Length,
                            Index = 0,
                            Buffer = buffer,
                            Length = buffer.Length
                        };
                    }
                }

            }, lastDevice);
            return result;
        }

        /// <summary>
        /// Sends data prefixed by dataType and, when ver is not negative, the low 16 bits of ver,
        /// high byte first. A payload that fits one package goes as a single frame; otherwise it is
        /// cut into numbered blocks, each with the same prefix and its own message number. Returns
        /// the last reply, whose first byte is 0 on success, or null when data is null or empty or
        /// a block got no reply.
        /// </summary>
        public StateBuffer Download(byte dataType, byte[] data, int timeout, int ver = -1)
        {
            StateBuffer result = null;
            UseDevice(dev =>
            {
                if (data == null || data.Length == 0)
                {
                    return;
                }
                ushort countelm = 0;
                int conteach = 0;
                // Splits once the payload plus its fixed overhead reaches PACKAGE_MAX_SIZE. The
                // overhead includes the type byte and, when ver is given, the 2 version bytes.
                if (6 + (ver > -1 ? 2 : 0) + data.Length + 1 >= KC501MessageHeader.PACKAGE_MAX_SIZE)
                {
                    // Block size is the split data limit minus the prefix, rounded down to a
                    // multiple of 4. For example, a limit of 1000 with a version gives 997, then
                    // 996, and 2500 bytes become 3 blocks of 996, 996 and 508.
                    conteach = KC501Message.MAX_DATA_SIZE_SPLITED - ((ver > -1 ? 2 : 0)) - 1;
                    conteach -= conteach % 4;
                    countelm = (ushort)(data.Length / conteach);
                    countelm += (ushort)(data.Length % conteach > 0 ? 1 : 0);
                }
                byte[] bytes = null;
                if (countelm == 0)
                {
                    if (ver <= -1)
                    {
                        bytes = new byte[1 + data.Length];
                        bytes[0] = dataType;
                        Array.Copy(data, 0, bytes, 1, data.Length);
                    }
                    else
                    {
                        bytes = new byte[1 + 2 + data.Length];
                        bytes[0] = dataType;
                        bytes[1] = (byte)((ver & 0xFF00) >> 8);
                        bytes[2] = (byte)(ver & 0xFF);
                        Array.Copy(data, 0, bytes, 3, data.Length);
                    }

                    result = SendRequest(new KC501Message()
                    {
                        data = bytes,
                        Header = new KC501MessageHeader()
                        {
                            ID = KC501Message.MSGID_DOWNLOAD,
                            MajorVersion = 0,
                            MinorVersion = 1,
                            Splited = false,
                            No = NextNo
                        }
                    }, RequestState.RPC, timeout) as StateBuffer;
                    // Reports progress 1.0, marked as success when the reply's first data byte is
                    // 0.
                    if (result != null)
                    {
                        PostDownloadProgressChanged(new SendProgressChangedEventArgs(
                            SendSource.Download, 1.0, result.Buffer[result.Index] == 0));
                    }
                    return;
                }


                // BlockIndex counts from 1, and BlockCount is repeated in every header. Only a
                // missing reply ends the loop early; a non-zero status is reported and the loop
                // goes on.
                for (int i = 0; i < countelm; i++)
                {
                    int curcount = conteach;
                    if (i == countelm - 1)
                    {
                        curcount = (data.Length - conteach * i);
                    }
                    if (ver <= -1)
                    {
                        bytes = new byte[1 + curcount];
                        bytes[0] = dataType;
                        Array.Copy(data, i * conteach, bytes, 1, curcount);
                    }
                    else
                    {
                        bytes = new byte[3 + curcount];
                        bytes[0] = dataType;
                        bytes[1] = (byte)((ver & 0xFF00) >> 8);
                        bytes[2] = (byte)(ver & 0xFF);
                        Array.Copy(data, i * conteach, bytes, 3, curcount);
                    }

                    result = SendRequest(new KC501Message()
                    {
                        data = bytes,
                        Header = new KC501MessageHeader()
                        {
                            ID = KC501Message.MSGID_DOWNLOAD,
                            MajorVersion = 0,
                            MinorVersion = 1,
                            Splited = true,
                            No = NextNo,
                            BlockCount = countelm,
                            BlockIndex = (ushort)(i + 1)
                        }
                    }, RequestState.RPC, timeout) as StateBuffer;
                    // With the figures above, the second block reports (996 + 996) / 2500 =
                    // 0.7968.
                    if (result != null)
                    {
                        // Progress is a fraction from 0 to 1, as on the single-frame path.
                        var progress = ((double)(i * conteach + curcount)) / ((double)data.Length);
                        var isOK = result.Buffer[result.Index] == 0;
                        PostDownloadProgressChanged(new SendProgressChangedEventArgs(
                            SendSource.Download, progress, isOK));
                    }
                    else
                    {
                        // On a missing reply, progress counts only the blocks before this one and
                        // is reported as failed, for example 996 / 2500 when the second block gets
                        // no answer.
                        var progress = ((double)(i * conteach)) / ((double)data.Length);
                        PostDownloadProgressChanged(new SendProgressChangedEventArgs(
                            SendSource.Download, progress, false));
                        break;
                    }
                }


            }, lastDevice);
            return result;
        }

        /// <summary>
        /// The same two-phase call as RPCFunc but without a function line. The first payload is
        /// [type:2][param], so a null param sends only the 2 type bytes. The result fetch and its
        /// null rules match RPCFunc.
        /// </summary>
        public StateBuffer RPCNotFunc(ushort rpctype, byte[] param, int resultSize, int timeout = 3000)
        {
            StateBuffer result = null;
            UseDevice(dev =>
            {
                byte rno = NextNo;
                var data = new byte[param == null ? (2) : (2 + param.Length)];
                var typeBuffer = HelperRoutines.UShort2ByteArray(rpctype);
                int index = 0;
                Array.Copy(typeBuffer, 0, data, index, 2);
                index += 2;
                if (data.Length > 2)
                {
                    Array.Copy(param, 0, data, index, param.Length);
                    index += param.Length;
                }
                result = SendRequest(new KC501Message()
                {
                    data = data,
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_RPC,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = rno
                    }
                }, RequestState.RPC, timeout) as StateBuffer;

                if (result != null && resultSize > 0)
                {
                    int count = resultSize / KC501Message.MAX_DATA_SIZE_NOSPLITED;
                    count += resultSize % KC501Message.MAX_DATA_SIZE_NOSPLITED > 0 ? 1 : 0;
                    byte[] buffer = new byte[resultSize];
                    data = new byte[6];
                    for (int i = 0; i < count; i++)
                    {
                        int curcount = KC501Message.MAX_DATA_SIZE_NOSPLITED;
                        if (i == count - 1)
                        {
                            curcount = (resultSize - KC501Message.MAX_DATA_SIZE_NOSPLITED * i);
                        }
                        index = 0;
                        Array.Copy(HelperRoutines.UShort2ByteArray(KC501Message.RPC_FETCH_RESULT), 0, data, index, 2);
                        index += 2;
                        Array.Copy(HelperRoutines.Int2ByteArray(curcount), 0, data, index, 4);
                        result = SendRequest(new KC501Message()
                        {
                            data = data,
                            Header = new KC501MessageHeader()
                            {
                                ID = KC501Message.MSGID_RPC,
                                MajorVersion = 0,
                                MinorVersion = 1,
                                Splited = false,
                                No = rno
                            }
                        }, RequestState.RPC, timeout) as StateBuffer;
                        if (result == null)
                        {
                            break;
                        }
                        Array.Copy(result.Buffer, result.Index, buffer, i * KC501Message.MAX_DATA_SIZE_NOSPLITED, result.Available);
                    }
                    if (result != null)
                    {
                        result = new StateBuffer()
                        {
                            Available = buffer.Length,
                            Index = 0,
                            Buffer = buffer,
                            Length = buffer.Length
                        };
                    }
                }


            }, lastDevice);
            return result;
        }

        /// <summary>
        /// Asks for the storage size with an RPC_FETCH_SIZE request whose count field is 4, then
        /// reads a 4-byte integer from the reply. Returns -1 when there is no device, no reply, or
        /// fewer than 4 data bytes.
        /// </summary>
        public int RPCFetchStorageSize(int timeout = 3000)
        {
            int result = -1;
            UseDevice(dev =>
            {
                byte rno = NextNo;
                var data = new byte[6];
                var typeBuffer = HelperRoutines.UShort2ByteArray(KC501Message.RPC_FETCH_SIZE);
                int index = 0;
                Array.Copy(typeBuffer, 0, data, index, 2);
                index += 2;
                byte[] lenbuffer = HelperRoutines.Int2ByteArray(4);
                Array.Copy(lenbuffer, 0, data, index, lenbuffer.Length);
                index += lenbuffer.Length;
                var resultmsg = SendRequest(new KC501Message()
                {
                    data = data,
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_RPC,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = rno
                    }
                }, RequestState.RPC, timeout) as StateBuffer;
                if (resultmsg != null && resultmsg.Available >= 4)
                {
                    result = HelperRoutines.ByteArray2Int(resultmsg.Buffer, resultmsg.Index, true);
                }
            }, lastDevice);
            return result;
        }

        /// <summary>
        /// Sends a jump to target to and waits as an RPC. The device's answer may carry the REPLY
        /// or the JUMP ID, since both reach ProcessReply.
        /// </summary>
        public bool Jump(byte to = 0, int timeout = 3000)
        {
            StateBuffer result = null;
            UseDevice(dev =>
            {
                byte rno = NextNo;
                var data = new byte[] { to };
                result = SendRequest(new KC501Message()
                {
                    data = data,
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_JUMP,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = rno
                    }
                }, RequestState.RPC, timeout) as StateBuffer;

            }, lastDevice);
            // True only when a reply arrived and its first data byte after the request number is
            // 0. A reply with nothing after the request number fails the bounds check and gives
            // false.
            return result == null || result.Index >= result.Buffer.Length ? false : result.Buffer[result.Index] == 0;
        }

        /// <summary>
        /// Sends an empty MSGID_QUERY_MODE request; the mode is the second data byte after the
        /// request number. Returns 0xFF when there is no device, no reply, or a reply that is too
        /// short.
        /// </summary>
        public byte QueryMode(int timeout = 3000)
        {
            StateBuffer result = null;
            UseDevice(dev =>
            {
                byte rno = NextNo;
                var data = new byte[0];
                result = SendRequest(new KC501Message()
                {
                    data = data,
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_QUERY_MODE,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = rno
                    }
                }, RequestState.RPC, timeout) as StateBuffer;

            }, lastDevice);
            if (result != null && result.Index + 1 < result.Buffer.Length)
            {
                return result.Buffer[result.Index + 1];
            }
            return 0xFF;
        }

        /// <summary>
        /// Sends the same query as QueryMode, but any reply at all counts as alive, whatever its
        /// content.
        /// </summary>
        internal bool AliveDetect(int timeout = 3000)
        {
            StateBuffer result = null;
            UseDevice(dev =>
            {
                byte rno = NextNo;
                var data = new byte[0];
                result = SendRequest(new KC501Message()
                {
                    data = data,
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_QUERY_MODE,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = rno
                    }
                }, RequestState.RPC, timeout) as StateBuffer;

            }, lastDevice);

            return result != null;
        }

        /// <summary>
        /// Answers a device request. The reply names request.Header.No so the device can match it,
        /// followed by 0x01 and stype.
        /// </summary>
        public void ResponseStorageAreaRequestion(KC501Message request, byte stype)
        {
            SendCommonResponse(request.Header.No, new byte[] { 0x01, stype });
        }

        /// <summary>
        /// Has the same shape as ResponseStorageAreaRequestion, with isok as the second byte.
        /// </summary>
        public void ResponseAskRequestion(KC501Message request, byte isok)
        {
            SendCommonResponse(request.Header.No, new byte[] { 0x01, isok });
        }

        /// <summary>
        /// Answers with data prefixed by its length as one byte. The length is taken modulo 256, so
        /// 300 bytes would get the prefix 44.
        /// </summary>
        public void ResponseInputRequestion(KC501Message request, byte[] data)
        {
            var content = new byte[data.Length + 1];
            content[0] = (byte)data.Length;
            Array.Copy(data, 0, content, 1, data.Length);
            SendCommonResponse(request.Header.No, content);
        }

        /// <summary>
        /// Packs several length-prefixed values back to back in one reply; for example, {0x41,
        /// 0x42} and {0x43} become 02 41 42 01 43. With no arguments, the reply carries only the
        /// request number.
        /// </summary>
        public void ResponseInputRequestionMultiple(KC501Message request, params byte[][] data)
        {
            List<byte[]> bufs2Ret = new List<byte[]>();
            for (int i = 0; i < data.Length; i++)
            {
                var content = new byte[data[i].Length + 1];
                content[0] = (byte)data[i].Length;
                Array.Copy(data[i], 0, content, 1, data[i].Length);
                bufs2Ret.Add(content);
            }

            int totalLen = 0;
            foreach (var buf in bufs2Ret)
            {
                totalLen += buf.Length;
            }

            var totalbuf = new byte[totalLen];
            int indexInTotal = 0;
            for (int i = 0; i < bufs2Ret.Count; i++)
            {
                Array.Copy(bufs2Ret[i], 0, totalbuf, indexInTotal, bufs2Ret[i].Length);
                indexInTotal += bufs2Ret[i].Length;
            }

            SendCommonResponse(request.Header.No, totalbuf);
        }

        /// <summary>
        /// Waits up to 2 seconds for ProcessExtraInfoReply to store an ExtraDeviceInfo. Returns
        /// true only when that happened, and ExtraInformation then holds the result.
        /// </summary>
        public bool FetchExtraInformation()
        {
            byte msgno = NextNo;
            bool res = false;
            UseDevice(d =>
            {
                res = (SendRequest(new KC501Message()
                {
                    data = null,
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_QUERY_EXT_INFO,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = msgno
                    }
                }, RequestState.ExtraInfo, 2000) as ExtraDeviceInfo) != null;
            }, lastDevice);
            return res;
        }

        /// <summary>
        /// Guards no. As a field initializer it exists before the constructor body runs, so
        /// ChangeConnection can always lock it.
        /// </summary>
        private object nosyncroot = new object();

        /// <summary>
        /// Sends 4 random bytes and waits up to 2 seconds for a reply of at least 31 bytes. The
        /// reply's seed field is stored in Device but is not compared with the sent value here.
        /// </summary>
        private bool DoHandshake()
        {
            byte msgno = NextNo;
            bool res = false;
            UseDevice(d =>
            {
                res = (SendRequest(new KC501Message()
                {
                    data = HelperRoutines.Int2ByteArray(new Random().Next()),
                    Header = new KC501MessageHeader()
                    {
                        ID = KC501Message.MSGID_HANDSHAKE,
                        MajorVersion = 0,
                        MinorVersion = 1,
                        Splited = false,
                        No = msgno
                    }
                }, RequestState.Handshake, 2000) as DeviceInfo) != null;
            }, lastDevice);
            return res;
        }

        /// <summary>
        /// Every exchange goes through this method. For any state other than Reply, it registers a
        /// machine, sends, and blocks up to timeout for the reply handler to set the event,
        /// unregistering the number before it returns so the number can be reused. Reply state
        /// sends without registering or waiting and returns null. The returned object is whatever
        /// the handler stored in Result.
        /// </summary>
        private object SendRequest(KC501Message message, RequestState willState, int timeout)
        {
            byte mid = message.Header.No;
            StateMachine machine = null;
            if (willState != RequestState.Reply)
            {
                machine = machines.CreateAndInitMachine(mid);
                // The state is set before sending, so a fast reply finds its handler.
                machine.State = willState;
            }

            // If the send fails, the registered machine is removed, so a later request can reuse
            // this number.
            if (lastDevice.SendMessage(message))
            {
                // Every sent message, replies included, is passed to the "send origin" watch point
                // when one is registered.
                var watch = WatchPointManager.Default.Get("send origin");
                if (watch != null)
                {
                    watch.Catch(message);
                }
                if (willState != RequestState.Reply)
                {
                    machine.MessageNo = mid;
                    // A woken wait returns Result, which is null when Clear woke it before any
                    // reply arrived.
                    if (machine.Syncroot.WaitOne(timeout))
                    {
                        machine.State = RequestState.Standby;
                        machines.RemoveMachine(mid);
                        return machine.Result;
                    }
                    else
                    {
                        // Errors from Set are swallowed because Clear may already have disposed
                        // the event. A reply arriving after this removal finds no machine and is
                        // dropped.
                        try
                        {
                            machine.Syncroot.Set();
                        }
                        catch
                        {
                        }
                        machine.State = RequestState.Standby;
                        machines.RemoveMachine(mid);
                        return null;
                    }
                }
            }
            else if (machine != null)
            {
                machines.RemoveMachine(mid);
            }
            return null;
        }

        /// <summary>
        /// Replies with a single status byte.
        /// </summary>
        private void SendStatusResponse(byte replyTo, byte status)
        {
            SendCommonResponse(replyTo, new byte[] { status });
        }

        /// <summary>
        /// Sends a REPLY whose first data byte is replyTo, the device's request number;
        /// ProcessReply expects the same layout from the device. The reply itself takes a fresh
        /// number and is not awaited.
        /// </summary>
        private void SendCommonResponse(byte replyTo, byte[] content)
        {
            var message = new KC501Message()
            {
                Header = new KC501MessageHeader()
                {
                    BlockCount = 0,
                    BlockIndex = 0,
                    ID = KC501Message.MSGID_REPLY,
                    MajorVersion = 0x00,
                    MinorVersion = 0x01,
                    No = NextNo,
                    Splited = false
                }
            };
            message.data = new byte[content.Length + 1];
            message.data[0] = replyTo;
            Array.Copy(content, 0, message.data, 1, content.Length);
            SendRequest(message, RequestState.Reply, 1000);
        }

        /// <summary>
        /// Handshake and download messages sent by the device are dispatched here and dropped.
        /// </summary>
        private void ProcessHandshake(KC501Message message)
        {
        }

        private void ProcessDownload(KC501Message message)
        {
        }

        /// <summary>
        /// The first 2 data bytes are the command. Messages shorter than that, and unknown
        /// commands, are ignored.
        /// </summary>
        private void ProcessRPC(KC501Message message)
        {
            if (message.data == null || message.data.Length < 2)
            {
                return;
            }
            ushort cmd = (ushort)HelperRoutines.ByteArray2Short(message.data, true);
            switch (cmd)
            {
                case KC501Message.RPC_INPUT_AUTO:
                    {
                        ProcessInputAuto(message);
                        break;
                    }
                case KC501Message.RPC_LOG_AUTO:
                    {
                        ProcessLogAuto(message);
                        break;
                    }
            }
        }

        /// <summary>
        /// Byte 0 of a reply is the number of the request it answers. Replies with no registered
        /// machine, as after a timeout or Clear, are dropped. Requests in the RPC state, which
        /// include downloads, jumps and mode queries, share ProcessRPCReply.
        /// </summary>
        private void ProcessReply(KC501Message message)
        {
            if (message.data == null || message.data.Length < 1)
            {
                return;
            }
            byte contexmsg = message.data[0];
            var machine = machines.FindMachine(contexmsg);
            if (machine == null)
            {
                return;
            }
            switch (machine.State)
            {
                case RequestState.RPC:
                    {
                        ProcessRPCReply(message, machine);
                        break;
                    }
                case RequestState.Handshake:
                    {
                        ProcessHandshakeReply(message, machine);
                        break;
                    }
                case RequestState.ExtraInfo:
                    {
                        ProcessExtraInfoReply(message, machine);
                        break;
                    }
            }
        }

        /// <summary>
        /// Parses [request no][model][device ID: 20 ASCII bytes][hardware version][firmware: 2
        /// bytes][FPGA: 2 bytes][seed: 4 bytes], 31 bytes in all. Shorter replies are ignored, and
        /// the sender times out.
        /// </summary>
        private void ProcessHandshakeReply(KC501Message message, StateMachine machine)
        {
            if (message.data.Length < 31)
            {
                return;
            }
            int index = 1;
            byte model = message.data[index];
            index += 1;
            string devid = Encoding.ASCII.GetString(message.data, index, 20);
            index += 20;
            // The high and low nibbles give major and minor, so 0x21 reads "2.1". The firmware and
            // FPGA versions use one byte each, so bytes 3 and 7 read "3.7".
            string hwver = string.Format("{0}.{1}", (message.data[index] & 0xf0) >> 4, (message.data[index] & 0x0F));
            index++;
            string firmwver = string.Format("{0}.{1}", message.data[index], message.data[index + 1]);
            index += 2;
            string fpgaver = string.Format("{0}.{1}", message.data[index], message.data[index + 1]);
            index += 2;
            int seed = HelperRoutines.ByteArray2Int(message.data, index, true);

            // Device is replaced before the state check, so a reply that arrives as the sender
            // times out still updates it.
            Device = new DeviceInfo()
            {
                DeviceID = devid,
                FirmwareVersion = firmwver,
                HardwareVersion = hwver,
                FPGAVersion = fpgaver,
                Model = model,
                Seed = seed
            };
            // Errors from Set are swallowed because the sender may already have timed out and
            // disposed the event.
            try
            {
                if (machine.State == RequestState.Handshake)
                {
                    machine.Result = Device;
                    machine.Syncroot.Set();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the StateBuffer that SendRequest returns for RPC-state requests. An unsplit reply
        /// is wrapped in place, with Index 1 skipping the request number. Split replies are
        /// assembled in the Result buffer across blocks, with Index as the write cursor. The sender
        /// is woken only when the block whose index equals BlockCount arrives, after Index is reset
        /// to 0.
        /// </summary>
        private void ProcessRPCReply(KC501Message message, StateMachine machine)
        {
            StateBuffer sb = null;
            bool isend = false;
            if (message.Header.Splited)
            {
                if (message.Header.BlockIndex == 1)
                {
                    // Block 1 always starts a new buffer sized for BlockCount full packages, so
                    // Length exceeds the data held. For example, 3 blocks of 100 data bytes leave
                    // Available at 300 in a buffer of 3 × PACKAGE_MAX_SIZE.
                    byte[] buffer = new byte[message.Header.BlockCount * KC501MessageHeader.PACKAGE_MAX_SIZE];
                    // Available starts at 0 and grows with every block, so it counts the received
                    // data.
                    sb = new StateBuffer()
                    {
                        Available = 0,
                        Buffer = buffer,
                        Index = 0,
                        Length = buffer.Length
                    };
                    machine.Result = sb;
                }
                else
                {
                    sb = machine.Result as StateBuffer;
                }
                // A later block with no buffer started, or one that would overrun the buffer, is
                // dropped, and the sender then times out.
                if (sb == null || message.data.Length - 1 > sb.Buffer.Length - sb.Index)
                {
                    return;
                }
                Array.Copy(message.data, 1, sb.Buffer, sb.Index, message.data.Length - 1);
                sb.Index += message.data.Length - 1;
                sb.Available += message.data.Length - 1;
                if (message.Header.BlockCount == message.Header.BlockIndex)
                {
                    sb.Index = 0;
                    isend = true;
                }
            }
            else
            {
                sb = new StateBuffer()
                {
                    Available = message.data.Length - 1,
                    Buffer = message.data,
                    Index = 1,
                    Length = message.data.Length
                };
                machine.Result = sb;
                isend = true;
            }
            try
            {
                if (isend)
                {
                    if (machine.State == RequestState.RPC)
                    {
                        machine.Syncroot.Set();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses [request no][FPGA ID: 4 bytes][version: 2 bytes]. The ID goes to FPGAID as the
        /// string from ToHexArrayString, and version bytes 1 and 2 read "1.2". Shorter replies are
        /// ignored.
        /// </summary>
        private void ProcessExtraInfoReply(KC501Message message, StateMachine machine)
        {
            if (message.data.Length < 7)
            {
                return;
            }
            int index = 1;
            string fpgaid = HelperRoutines.ToHexArrayString(message.data, index, 4, "", "", false, false);
            index += 4;
            string dof = string.Format("{0}.{1}", message.data[index], message.data[index + 1]);
            index += 2;
            ExtraInformation = new ExtraDeviceInfo()
            {
                FPGAID = fpgaid,
                EDogICFirewareVersion = dof
            };
            try
            {
                if (machine.State == RequestState.ExtraInfo)
                {
                    machine.Result = ExtraInformation;
                    machine.Syncroot.Set();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises the text after the 2-byte command; ProcessRPC has already checked that those
        /// bytes exist. Nothing is answered here; the args carry the message whose number the
        /// Response methods need.
        /// </summary>
        private void ProcessInputAuto(KC501Message message)
        {
            var str = Encoding.ASCII.GetString(message.data, 2, message.data.Length - 2);
            if (OnDeviceInput != null)
            {
                OnDeviceInput(this, new DeviceInputEventArgs(message, str));
            }
        }

        /// <summary>
        /// With no subscriber, no reply is sent at all. With one, a 0x00 status reply follows
        /// unless the handler set HasResponsed.
        /// </summary>
        private void ProcessLogAuto(KC501Message message)
        {
            var str = Encoding.ASCII.GetString(message.data, 2, message.data.Length - 2);
            if (OnDeviceOutput != null)
            {
                var arg = new DeviceOutputEventArgs(message, str);
                OnDeviceOutput(this, arg);
                if (!arg.HasResponsed)
                {
                    SendStatusResponse(message.Header.No, 0x00);
                }
            }
        }

        /// <summary>
        /// The last number handed out; it is 0 only before the first request after
        /// ChangeConnection.
        /// </summary>
        private byte no;

        /// <summary>
        /// Returns 1 to 255 in turn and never 0: after 0xFE comes 0xFF, then the counter resets and
        /// 1 follows. Each read takes a new number, so RPCFunc reads it once and reuses it for its
        /// fetches.
        /// </summary>
        private byte NextNo
        {
            get
            {
                lock (nosyncroot)
                {
                    if (no == 0xFF)
                    {
                        no = 0x00;
                    }
                    no++;
                    return no;
                }
            }
        }
    }
}
