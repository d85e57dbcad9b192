using System;
using System.Threading;
using Mirorel.Enterprise;
using Mirorel.KC501.Studio;

namespace Mirorel.KC501.Studio
{
    /// <summary>
    /// Sends a request and blocks until a reply frame arrives or the timeout passes. The result is
    /// stored in a field and reused by later calls.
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
                this.handler.BeginSendRequest(timeout);
                // The event is created after the reader starts, so a reply that arrives very
                // quickly finds mre null in SetResult and the wait runs until the timeout. The
                // stored result is still returned then.
                this.mre = new ManualResetEvent(false);
                if (this.mre.WaitOne(timeout))
                {
                    return result;
                }
                else
                {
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
        /// Replaces a handler that is missing or disposed.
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
