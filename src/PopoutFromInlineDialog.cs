/*
 * Confirmation form shown before an inline message is reopened in its own window. Choosing the
 * always option and pressing OK turns the prompt off in the registry.
 */
using System;
using System.Windows.Forms;
using DrareVio.Office.Registry;

namespace DrareVio
{
    public partial class PopoutFromInlineDialog : Form
    {
        const int WM_NCLBUTTONDBLCLK = 0xA3;
        public PopoutFromInlineDialog()
        {
            InitializeComponent();
        }

        protected override void WndProc(ref Message m)
        {
            // Non-client double-clicks are swallowed before the base form sees them.
            if (m.Msg == WM_NCLBUTTONDBLCLK) return;
            base.WndProc(ref m);
        }

        /// <summary>
        /// Hides Form.ShowDialog so that the dialog is centered on the screen.
        /// </summary>
        public void ShowDialog()
        {
            this.StartPosition = FormStartPosition.CenterScreen;
            base.ShowDialog();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (rbHideFuture.Checked)
                BellalioRegistry.setShowPopoutDialog(false);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {

        }
    }
}
