/*
 * Empty event-argument types that mark download stages and carry no data.
 */
using System;

namespace Mirorel.KC501.Studio.IO
{
    public class DownloadPreparingEventArgs : EventArgs
    {
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
    }

    public class DownloadCompletedEventArgs : EventArgs
    {
    }
}
