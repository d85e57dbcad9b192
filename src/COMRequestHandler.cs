/*
 * Does the port work for a COMResponse. SendRequestSync only writes the request bytes;
 * BeginSendRequest writes them and starts a reader thread that fills a 256-byte buffer until one
 * frame is parsed, then passes it to the response through SetResult. The isbusy flag lets one send
 * run at a time, and a call made while busy returns without sending. EndSendRequest clears
 * receiving, which ends the reader and keeps it from delivering a late result.
 */
using System;
using System.Linq;
using System.IO.Ports;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio;
using System.Threading;

namespace Mirorel.KC501.Studio
{
    internal class COMRequestHandler:Disposable
    {
        public COMResponse Response { get; private set; }
        /// <summary>
        /// Both flags are shared between the caller and the reader thread; receiving is true while
        /// a reply may still be delivered.
        /// </summary>
        private volatile bool isbusy = false, receiving = false;
        private StateBuffer buffer;
        internal bool Disposed
        {
            get
            {
                return IsDisposed;
            }
        }
        internal COMRequestHandler(COMResponse response)
        {
            this.Response = response;
            isbusy = false;
        }

        internal void SendRequest(bool waitResponse, int timeout)
        {
            if (waitResponse)
            {
                BeginSendRequest(timeout);
            }
            else
            {
                SendRequestSync();
            }
        }

        private Thread t;
        internal void SendRequestSync()
        {
            if (isbusy)
            {
                return;
            }
            isbusy = true;

            try
            {
                this.Response.Request.Port.Write(this.Response.Request.Data.Buffer, this.Response.Request.Data.Index, this.Response.Request.Data.Length);
                isbusy = false;
            }
            catch (Exception e)
            {
                isbusy = false;
                throw e;
            }
        }

        /// <summary>
        /// Used after a wait has timed out: once its current Read returns, the reader sees
        /// receiving false, leaves without calling SetResult, and this waits up to 300 ms for that
        /// thread to end.
        /// </summary>
        internal void EndSendRequest()
        {
            this.receiving = false;

            try
            {
                if (t != null)
                {
                    t.Join(300);
                }
            }
            catch
            {
            }
        }

        internal void BeginSendRequest(int timeout)
        {
            if (isbusy)
            {
                return;
            }
            isbusy = true;

            try
            {
                Response.Request.Port.Write(Response.Request.Data.Buffer, Response.Request.Data.Index, Response.Request.Data.Length);
                // A fresh buffer for each send, so bytes from an earlier reply are not parsed
                // again.
                this.buffer = StateBuffer.CreateNewBuffer(256);
                receiving = false;
                
                COMProtocol msg = null;
                t = new Thread(() =>
                {
                    try
                    {
                        receiving = true;

                        FormatArgs fargs = new FormatArgs();
                        fargs.Data = buffer.Buffer;
                        while (receiving)
                        {
                            // Appends after the bytes already held; held data starts at index 0
                            // because Index begins at 0 and compaction below resets it.
                            int size = Response.Request.Port.Read(buffer.Buffer, buffer.Available, buffer.Length - buffer.Available);
                            buffer.Available += size;
                            fargs.Available = buffer.Available;
                            fargs.Offset = buffer.Index;
                            // Only the first frame is taken: the loop body breaks at once, and any
                            // bytes after that frame are not used.
                            while ((msg = COMProtocolFormatter.Deserialize(fargs)) != null)
                            {
                                fargs.Available = fargs.Available - (fargs.NextPackageOffset - fargs.Offset);
                                fargs.Offset = fargs.NextPackageOffset;

                                break;
                            }

                            //接收到消息，退出
                            if (msg != null)
                            {
                                break;
                            }
                            //需要重新拷贝数据
                            if (fargs.Continue)
                            {
                                // Moves the unparsed bytes to the front of the buffer so later
                                // reads append after them; skipped bytes are no longer counted.
                                buffer.Available = fargs.Available - (fargs.NextPackageOffset - fargs.Offset);
                                buffer.Index = 0;

                                // NextPackageOffset of 0 means the held bytes already start at the
                                // front. For 10 held bytes with a partial frame at index 6,
                                // Available becomes 4 and those 4 bytes move to index 0.
                                if (fargs.NextPackageOffset > 0)
                                {
                                    byte[] newdata = new byte[buffer.Available];
                                    Array.Copy(buffer.Buffer, fargs.NextPackageOffset, newdata, 0, buffer.Available);
                                    Array.Copy(newdata, 0, buffer.Buffer, buffer.Index, buffer.Available);
                                }
                          
                            }
                            else
                            {
                                // Drops every held byte and stops reading without a message.
                                buffer.Available = 0;
                                buffer.Index = 0;

                                break;
                            }
                        }
                        fargs = null;
                        isbusy = false;
                        // The result is delivered only if nobody has given up waiting; after
                        // EndSendRequest it is discarded.
                        if (receiving)
                        {
                            receiving = false;
                            this.Response.SetResult(new COMResult() { Data = msg, Error = null });
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed read or parse is delivered as Error, but only while a waiter
                        // still wants it.
                        isbusy = false;
                        if (receiving)
                        {
                            receiving = false;
                            this.Response.SetResult(new COMResult() { Data = msg, Error = e });
                        }
                    }
                });
                
                t.Start();
            }
            catch (Exception e)
            {
                isbusy = false;
                throw e;
            }
        }

        protected override void DisposeNonManagedResource()
        {
        }

        /// <summary>
        /// Releases the receive buffer.
        /// </summary>
        protected override void DisposeManagedResource()
        {
            buffer = null;
            GC.Collect();
        }
    }
}
