using System;
using System.Drawing;
using System.Windows.Forms;
using _cynoza;
using _lanbeTo;

namespace _BELDETEC
{
    /// <summary>
    /// Shows and changes the manifold vacuum limit of the controller. On opening it sends
    /// "\ra@\r" and, after the echo, takes the limit up to its terminator; OK sends "\ra" + the
    /// new limit + "@\r". It listens to the connection itself while it is open.
    /// </summary>
    public class AutoCloseDialog : Form
    {
        private const string READ_COMMAND = "\ra@\r";

        private static readonly char[] TERMINATORS = { ' ', '\r', '\f' };

        private readonly DeviceConnection mDeviceConnection;
        private readonly SmoothTextBox mLimitTextBox = new SmoothTextBox();
        private readonly Label mMessageLabel = new Label();
        private readonly Button mOkButton = new Button();
        private readonly Timer mTimeoutTimer = new Timer();
        private string mReceived = "";

        public AutoCloseDialog(DeviceConnection pDeviceConnection, Device pDevice)
        {
            mDeviceConnection = pDeviceConnection;

            Text = "Manifold vacuum limit";
            ClientSize = new Size(260, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.Black;
            ForeColor = Color.White;
            KeyPreview = true;

            Label lLimitLabel = new Label();
            lLimitLabel.Text = "Vacuum limit (kPa):";
            lLimitLabel.SetBounds(15, 18, 130, 20);

            mLimitTextBox.Name = "Limit TextBox";
            mLimitTextBox.Location = new Point(160, 15);
            mLimitTextBox.Resize(1.5f);
            mLimitTextBox.DisplayFormat = "0";
            mLimitTextBox.MaxDigits = 3;
            mLimitTextBox.MaximumValue = 100;

            mMessageLabel.Text = "Reading the limit...";
            mMessageLabel.SetBounds(15, 48, 230, 20);

            mOkButton.Text = "OK";
            mOkButton.Enabled = false;
            mOkButton.ForeColor = Color.Black;
            mOkButton.BackColor = Color.White;
            mOkButton.SetBounds(90, 75, 75, 25);
            mOkButton.Click += OnOkClick;

            Button lCancelButton = new Button();
            lCancelButton.Text = "Cancel";
            lCancelButton.DialogResult = DialogResult.Cancel;
            lCancelButton.ForeColor = Color.Black;
            lCancelButton.BackColor = Color.White;
            lCancelButton.SetBounds(170, 75, 75, 25);
            CancelButton = lCancelButton;

            Controls.AddRange(new Control[] { lLimitLabel, mLimitTextBox, mMessageLabel, mOkButton, lCancelButton });

            mTimeoutTimer.Interval = 3000;
            mTimeoutTimer.Tick += OnTimeout;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            mDeviceConnection.CharacterReceivedEvent += OnCharacterReceived;
            mTimeoutTimer.Start();
            mDeviceConnection.WriteMultiChar(READ_COMMAND);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            mDeviceConnection.CharacterReceivedEvent -= OnCharacterReceived;
            mTimeoutTimer.Dispose();
            base.OnFormClosed(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            mLimitTextBox.OnKeyDownEvent(e, e.Shift);
        }

        // runs on the connection's reader thread
        private void OnCharacterReceived(string pChar)
        {
            mReceived += pChar;
            int lEchoIndex = mReceived.IndexOf(READ_COMMAND, StringComparison.Ordinal);
            if (lEchoIndex < 0)
            {
                return;
            }
            string lReply = mReceived.Substring(lEchoIndex + READ_COMMAND.Length).TrimStart(TERMINATORS);
            int lEnd = lReply.IndexOfAny(TERMINATORS);
            int lLimit;
            if (lEnd >= 0 && int.TryParse(lReply.Substring(0, lEnd), out lLimit))
            {
                mDeviceConnection.CharacterReceivedEvent -= OnCharacterReceived;
                BeginInvoke(new Action<int>(ShowLimit), lLimit);
            }
        }

        private void ShowLimit(int pLimit)
        {
            mTimeoutTimer.Stop();
            mLimitTextBox.Value = pLimit;
            mMessageLabel.Text = "";
            mOkButton.Enabled = true;
        }

        private void OnTimeout(object pSender, EventArgs pE)
        {
            mTimeoutTimer.Stop();
            mDeviceConnection.CharacterReceivedEvent -= OnCharacterReceived;
            mMessageLabel.Text = "No answer from the controller.";
        }

        private void OnOkClick(object pSender, EventArgs pE)
        {
            mDeviceConnection.WriteMultiChar("\ra" + (int)mLimitTextBox.Value + "@\r");
            DialogResult = DialogResult.OK;
        }
    }
}
