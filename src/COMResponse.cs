/*
 * Links one request to its outcome: SendRequest writes without reading, while SendRequestForResult
 * writes and then waits on a ManualResetEvent that the handler's reader thread sets through
 * SetResult. A timeout or any exception comes back as a COMResult with Error set, so callers check
 * Error instead of catching.
 */
using System;
using System.Threading;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio;

namespace Mirorel.KC501.Studio
{
    /// <summary>
    /// Sends a request and blocks until a reply frame arrives or the timeout passes. Each call
    /// starts with no result and reuses one wait event.
    /// </summary>
    public class COMResponse
    {
        public COMRequest Request{ get; private set; }
        private ManualResetEvent mre;
        private COMResult result;
        internal COMRequestHandler handler;

        public COMResponse(COMRequest request)
        {
            this.Request = request;

            CreateNewHandlerIfNecessary();
        }

        public void SendRequest()
        {
            CreateNewHandlerIfNecessary();
            this.handler.SendRequest(false, 0);
        }

        public COMResult SendRequestForResult(int timeout)
        {
            CreateNewHandlerIfNecessary();
            try
            {
                // The event is ready before the reader starts, so a reply that arrives very
                // quickly still ends the wait.
                this.result = null;
                if (this.mre == null)
                {
                    this.mre = new ManualResetEvent(false);
                }
                this.mre.Reset();
                this.handler.BeginSendRequest(timeout);
                // True when SetResult ran in time; result then holds the parsed frame or the
                // reader's error.
                if (this.mre.WaitOne(timeout))
                {
                    return result;
                }
                else
                {
                    // Stops the reader first; result is checked afterwards because a reply may
                    // have been stored just after the wait ended.
                    this.handler.EndSendRequest();
                    if (result == null)
                    {
                        result = new COMResult() { Data = null, Error = new TimeoutException() };
                    }
                    return result;
                }
            }
            catch (Exception e)
            {
                return new COMResult() { Data = null, Error = e };
            }
        }

        /// <summary>
        /// Called from the reader thread; result is stored before the event is set so the waiting
        /// thread sees it after waking.
        /// </summary>
        internal void SetResult(COMResult result)
        {
            this.result = result;
            if (this.mre != null)
            {
                try
                {
                    this.mre.Set();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Replaces a missing or disposed handler, so a response stays usable after its handler has
        /// been disposed.
        /// </summary>
        private void CreateNewHandlerIfNecessary()
        {
            if (this.handler == null)
            {
                this.handler = new COMRequestHandler(this);
            }

            if (this.handler.Disposed)
            {
                this.handler = new COMRequestHandler(this);
            }
        }
    }
}
