/*
 * Snapshot of one written block: its start offset in Content, its percentage and its length.
 */
using System;

namespace Mirorel.KC501.Studio.Core
{
    public class ICWriteState
    {
        public int Index { get; set; }
        public double Progress { get; set; }

        public int BlockSize { get; set; }
    }
}
