/*
 * Outcome of one wait: Data holds the parsed frame, Error the timeout or failure.
 */
using System;

namespace Mirorel.KC501.Studio
{
    public class COMResult
    {
        public COMProtocol Data { get; set; }
        public Exception Error { get; set; }
    }
}
