/*
 * Ties a dock window to one AppContext at a time. Setting Context moves the command subscription
 * from the old context to the new one, and Dispose clears it. Of the context's commands, only the
 * culture-change command gets through, and it calls the overridable AfterCultureChanged.
 */
using WeifenLuo.WinFormsUI.Docking;

namespace Mirorel.KC501.Studio
{
    /// <summary>
    /// A docked window that belongs to an AppContext; it re-localizes itself, on its own UI thread,
    /// when the context's culture changes.
    /// </summary>
    public class ContextDockContent : DockContent
    {
        private AppContext context;

        public AppContext Context
        {
            get { return context; }
            set
            {
                // Unsubscribing from the old context first keeps one handler per window. Assigning
                // the same context again still leaves a single subscription.
                if (context != null)
                {
                    context.OnCommand -= Context_OnCommand;
                }
                context = value;
                if (context != null)
                {
                    context.OnCommand += Context_OnCommand;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Clearing Context removes the handler, so a context that outlives the window stops
            // calling into it.
            this.Context = null;
            base.Dispose(disposing);
        }

        protected virtual void AfterCultureChanged()
        {
        }

        private void Context_OnCommand(object sender, CommandEventArgs args)
        {
            if (args.CommandName != AppContext.EVENT_CULTURE_CHANGED)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                // BeginInvoke returns at once, so the thread that raised the command does not wait
                // for the window to update.
                this.BeginInvoke(new ActionDelegate(AfterCultureChanged));
            }
            else
            {
                AfterCultureChanged();
            }
        }
    }
}
