/*
 * A dock window holding a read-only, scrolling log. WriteLine appends one line ending in CRLF, and
 * LogText reads the whole log back.
 */
using System.Windows.Forms;

namespace Mirorel.KC501.Studio
{
    /// <summary>
    /// The log window.
    /// </summary>
    public class frmDebug : ContextDockContent
    {
        private TextBox logBox;

        public frmDebug()
        {
            this.logBox = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = System.Drawing.SystemColors.Window };
            this.Controls.Add(this.logBox);
            this.Text = "Log";
        }

        public string LogText
        {
            get { return this.logBox.Text; }
        }

        public void WriteLine(string text)
        {
            // AppendText moves the caret to the end and scrolls there, so the newest line stays in
            // view.
            this.logBox.AppendText(text + "\r\n");
        }
    }
}
