using System;
using System.Drawing;
using System.Windows.Forms;
using _cynoza;

namespace _BELDETEC
{
    /// <summary>
    /// Waits for the USB driver: closes with OK once DriverInstalledCheck finds it, or with
    /// Cancel.
    /// </summary>
    public class DetectDriverInstallationDialog : Form
    {
        private readonly Timer mPollTimer = new Timer();

        public DetectDriverInstallationDialog()
        {
            Text = "USB driver";
            ClientSize = new Size(300, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Label lLabel = new Label();
            lLabel.Text = "Waiting for the USB driver to be installed...";
            lLabel.SetBounds(15, 15, 270, 20);

            Button lCancelButton = new Button();
            lCancelButton.Text = "Cancel";
            lCancelButton.DialogResult = DialogResult.Cancel;
            lCancelButton.SetBounds(210, 55, 75, 25);
            CancelButton = lCancelButton;

            Controls.Add(lLabel);
            Controls.Add(lCancelButton);

            mPollTimer.Interval = 500;
            mPollTimer.Tick += OnPollTimerTick;
            mPollTimer.Start();
        }

        private void OnPollTimerTick(object pSender, EventArgs pE)
        {
            if (DriverInstalledCheck.IsDriverInstalled())
            {
                mPollTimer.Stop();
                DialogResult = DialogResult.OK;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            mPollTimer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
