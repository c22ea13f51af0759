/*
 * Shows a small fixed dialog, centred on the screen, whose title and label both carry the
 * localized "Wait" text, then closes itself through a timer five seconds later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RNFILauncher
{
    public class FormWait : Form
    {
        private Label lblWait;
        private Timer tmrClose;

        public FormWait()
        {
            String waittext = Program.res_man.GetString("Wait");
            this.Text = waittext;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new Size(360, 80);
            lblWait = new Label();
            lblWait.Text = waittext;
            lblWait.Dock = DockStyle.Fill;
            lblWait.TextAlign = ContentAlignment.MiddleCenter;
            this.Controls.Add(lblWait);
            tmrClose = new Timer();
            tmrClose.Interval = 5000;
            tmrClose.Tick += (sender, e) => { tmrClose.Stop(); this.Close(); };
            // The timer starts in the constructor, so the five seconds count from when the form is
            // built, not from when it is shown.
            tmrClose.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tmrClose.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
