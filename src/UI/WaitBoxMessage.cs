/*
 * A request to show or close the wait box, and an empty menu control.
 */
namespace Mirorel.KC501.Studio.UI
{
    public class WaitBoxMessage
    {
        public WaitBoxMessageType Type { get; set; }
        public string Text { get; set; }
    }

    public class LeftMenuItem : System.Windows.Forms.UserControl
    {
    }
}
