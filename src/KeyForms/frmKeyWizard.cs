/*
 * Shows one dockable window with a single label whose localized text is set when the window is
 * first shown and again after every culture change. Closing the window asks the shared context to
 * drop the content registered under the key-wizard ID.
 */
using System;
using System.Windows.Forms;

using WeifenLuo.WinFormsUI.Docking;

using Mirorel.Enterprise;
using HELPER = Mirorel.Enterprise.HelperRoutines;

namespace Mirorel.KC501.Studio.KeyForms
{
    public partial class frmKeyWizard : ContextDockContent
    {
        public frmKeyWizard()
        {
            InitializeComponent();      
        }

        private void frmKeyWizard_FormClosing(object sender, FormClosingEventArgs e)
        {
            Context.RemoveContent(AppContext.ID_KEYWIZARD_WIN, false);
        }

        protected override void AfterCultureChanged()
        {
            base.AfterCultureChanged();

            Localizer.Localize(lm =>
            {
                label1.Text = lm.Text("KeyWizardText");                
            });
        }

        /// <summary>
        /// This sets the same text as AfterCultureChanged, so the label is filled before any
        /// culture change has happened.
        /// </summary>
        private void frmKeyWizard_Shown(object sender, EventArgs e)
        {
           Localizer.Localize(lm =>
            {
                label1.Text = lm.Text("KeyWizardText");                
            });
        }
    }
}
