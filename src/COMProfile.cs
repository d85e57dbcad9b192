/*
 * Serial line settings for one port. Instance gives one shared object created on first use under a
 * lock, but profiles can also be built directly, as ConnectionMonitor does for each port it tries.
 */
namespace Mirorel.KC501.Studio
{
    public class COMProfile
    {
        #region Singleton
        private static COMProfile instance = null;
        private static object syncroot = new object();

        public static COMProfile Instance
        {
            get
            {
                lock (syncroot)
                {
                    if (instance == null)
                    {
                        instance = new COMProfile();
                    }
                }

                return instance;
            }
        }
        #endregion

        public int BaudRate { get; set; }
        public string ComName { get; set; }
        public int DataBits { get; set; }
        public SPParity Parity { get; set; }
        public SPStopBits StopBits { get; set; }
    }
}
