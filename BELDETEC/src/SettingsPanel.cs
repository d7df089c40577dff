using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;
using _cynoza;
using _lanbeTo;

namespace _BELDETEC
{
    /// <summary>
    /// Panel for the cylinder count and the minimum, default and maximum valve positions. It raises
    /// one event per field when its value changes.
    /// </summary>
    public class SettingsPanel : System.Windows.Forms.UserControl
    {
        private _lanbeTo.SmoothLabel mNrCylindersLabel = new _lanbeTo.SmoothLabel("Nr. of Cylinders:");
        private _lanbeTo.SmoothLabel mMinimumLabel = new _lanbeTo.SmoothLabel("Minimum:");
        private _lanbeTo.SmoothLabel mDefaultLabel = new _lanbeTo.SmoothLabel("Default:");
        private _lanbeTo.SmoothLabel mMaximumLabel = new _lanbeTo.SmoothLabel("Maximum:");
        private _lanbeTo.SmoothTextBox mNrCylindersTextBox = new _lanbeTo.SmoothTextBox();
        private _lanbeTo.SmoothTextBox mMinimumTextBox = new _lanbeTo.SmoothTextBox();
        private _lanbeTo.SmoothTextBox mDefaultTextBox = new _lanbeTo.SmoothTextBox();
        private _lanbeTo.SmoothTextBox mMaximumTextBox = new _lanbeTo.SmoothTextBox();
        private _lanbeTo.SmoothTextBox mFocusedTextBox;
        private _lanbeTo.SmoothTextBox mUpdatedTextBox;
        private float mSizePercentage = 1.0f;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SettingsPanel()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            // Drawing is done entirely in OnPaint with double buffering, which keeps the title gap
            // and border from flickering on resize.
            SetStyle( ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            mNrCylindersTextBox.Name = "NrCylinders TextBox";
            mMinimumTextBox.Name = "Minimum TextBox";
            mMaximumTextBox.Name = "Maximum TextBox";
            mDefaultTextBox.Name = "Default TextBox";

            BackColor = Color.Black;
            ForeColor = Color.White;
            Text = "Settings";

            Controls.Add(mNrCylindersLabel);
            Controls.Add(mMinimumLabel);
            Controls.Add(mDefaultLabel);
            Controls.Add(mMaximumLabel);
            Controls.Add(mNrCylindersTextBox);
            Controls.Add(mMinimumTextBox);
            Controls.Add(mDefaultTextBox);
            Controls.Add(mMaximumTextBox);

            mNrCylindersTextBox.DisplayFormat = "0";
            // A cylinder count is limited to 2..8 and a single digit.
            mNrCylindersTextBox.MininumValue = 2;
            mNrCylindersTextBox.MaximumValue = 8;
            mNrCylindersTextBox.MaxDigits = 1;

            mMinimumTextBox.DisplayFormat = "0";
            // Valve positions show as whole numbers of up to three digits, for 0 to 100. Their
            // ranges are set later in UpdateSettings.
            mMinimumTextBox.MaxDigits = 3;

            mDefaultTextBox.DisplayFormat = "0";
            mDefaultTextBox.MaxDigits = 3;

            mMaximumTextBox.DisplayFormat = "0";
            mMaximumTextBox.MaxDigits = 3;

            mNrCylindersTextBox.ValueUpdateEvent += new SmoothTextBox.ValueUpdate(NrCylindersTextBoxValueUpdateEvent);
            mNrCylindersTextBox.Click += new EventHandler(NrCylindersTextBoxClick);

            mMinimumTextBox.ValueUpdateEvent += new SmoothTextBox.ValueUpdate(MinimumTextBoxValueUpdateEvent);
            mMinimumTextBox.Click += new EventHandler(MinimumTextBoxClick);

            mDefaultTextBox.ValueUpdateEvent += new SmoothTextBox.ValueUpdate(DefaultTextBoxValueUpdateEvent);
            mDefaultTextBox.Click += new EventHandler(DefaultTextBoxClick);

            mMaximumTextBox.ValueUpdateEvent += new SmoothTextBox.ValueUpdate(MaximumTextBoxValueUpdateEvent);
            mMaximumTextBox.Click += new EventHandler(MaximumTextBoxClick);

            // Lays out the panel at its base size, 210 by 110, once all child controls exist.
            Resize(1f);
        }

        public delegate void nrCylindersUpdate(int pNewValue);
        public event nrCylindersUpdate nrCylindersUpdateEvent;
        public delegate void minUpdate(int pNewValue);
        public event minUpdate minUpdateEvent;
        public delegate void defaultUpdate(int pNewValue);
        public event defaultUpdate defaultUpdateEvent;
        public delegate void maxUpdate(int pNewValue);
        public event maxUpdate maxUpdateEvent;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Scales the panel, its font and every child from a base layout, so 1.5 gives a 315 by 165
        /// panel with 12.375 pt text. Positions are truncated to whole pixels.
        /// </summary>
        public void Resize(float pSizePercentage)
        {
            mSizePercentage = pSizePercentage;
            Size = new Size((int)(210f * pSizePercentage), (int)(110f * pSizePercentage));
            Font = new Font("Sans Serif", 8.25f * pSizePercentage, FontStyle.Bold);

            mNrCylindersLabel.Location = new Point((int)(25f * pSizePercentage), (int)(22f * pSizePercentage));
            mMinimumLabel.Location = new Point((int)(25f * pSizePercentage), (int)(42f * pSizePercentage));
            mDefaultLabel.Location = new Point((int)(25f * pSizePercentage), (int)(62f * pSizePercentage));
            mMaximumLabel.Location = new Point((int)(25f * pSizePercentage), (int)(82f * pSizePercentage));

            mNrCylindersLabel.Resize(pSizePercentage);
            mMinimumLabel.Resize(pSizePercentage);
            mDefaultLabel.Resize(pSizePercentage);
            mMaximumLabel.Resize(pSizePercentage);

            mNrCylindersTextBox.Location = new Point((int)(140f * pSizePercentage), (int)(20f * pSizePercentage));
            mMinimumTextBox.Location = new Point((int)(140f * pSizePercentage), (int)(40f * pSizePercentage));
            mDefaultTextBox.Location = new Point((int)(140f * pSizePercentage), (int)(60f * pSizePercentage));
            mMaximumTextBox.Location = new Point((int)(140f * pSizePercentage), (int)(80f * pSizePercentage));

            mNrCylindersTextBox.Resize(pSizePercentage);
            mMinimumTextBox.Resize(pSizePercentage);
            mDefaultTextBox.Resize(pSizePercentage);
            mMaximumTextBox.Resize(pSizePercentage);
        }

        /// <summary>
        /// Loads all four fields from pSettings and sets each valve limit from its neighbours, so
        /// Minimum &lt;= Default &lt;= Maximum within 0..100. For example, min 10, default 40 and
        /// max 80 give Minimum 0..40, Default 10..80 and Maximum 40..100.
        /// </summary>
        public void UpdateSettings(LPGSettings pSettings)
        {
            mNrCylindersTextBox.Value = pSettings.NrCylinders;
            mMinimumTextBox.Value = pSettings.MinValvePosition;
            // Minimum has no lower neighbour, so its floor is fixed at 0.
            mMinimumTextBox.MininumValue = 0;
            mMinimumTextBox.MaximumValue = pSettings.DefaultValvePosition;
            mDefaultTextBox.Value = pSettings.DefaultValvePosition;
            mDefaultTextBox.MininumValue = pSettings.MinValvePosition;
            mDefaultTextBox.MaximumValue = pSettings.MaxValvePosition;
            mMaximumTextBox.Value = pSettings.MaxValvePosition;
            // Maximum's floor is the default, not the minimum, so it can never be set below
            // Default.
            mMaximumTextBox.MininumValue = pSettings.DefaultValvePosition;
            // Maximum has no upper neighbour, so its ceiling is fixed at 100, which the box's three
            // digits show.
            mMaximumTextBox.MaximumValue = 100;
        }

        public void EnableSettings(bool pEnable)
        {
            mNrCylindersTextBox.Enabled = pEnable;
            mMinimumTextBox.Enabled = pEnable;
            mMaximumTextBox.Enabled = pEnable;
            mDefaultTextBox.Enabled = pEnable;
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            // The border starts 10 pixels down so its top edge passes through the middle of the
            // title, which is drawn from y = 3.
            GraphicsPath roundRect = RoundedRectangle.Create(5, 10, Size.Width - 15, Size.Height - 15, 10);
            SolidBrush whiteBrush = new SolidBrush(ForeColor);
            Pen whitePen = new Pen(whiteBrush);
            whitePen.Width = 1;

            e.Graphics.DrawPath(whitePen, roundRect);

            // Label
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Center;

            SizeF stringSize = e.Graphics.MeasureString(Text, Font);
            Region backup = e.Graphics.Clip;
            // Clears a black strip behind the title so the rounded border drawn above is broken
            // where the text sits. The strip starts 3 units left of the text and is 5 pixels wider
            // than it, so the line is cut on both sides.
            e.Graphics.SetClip(new Rectangle((int)(22 * mSizePercentage), (int)(3 * mSizePercentage),
                                             (int)stringSize.Width + 5, (int)stringSize.Height));
            // Black is used here rather than BackColor, so the gap only blends in while the
            // background stays black.
            e.Graphics.Clear(Color.Black);
            // Restores the earlier clip so the title text itself is not limited to the cleared
            // strip.
            e.Graphics.Clip = backup;
            backup.Dispose();

            e.Graphics.DrawString(Text, Font, whiteBrush,
                new RectangleF(25 * mSizePercentage, 3 * mSizePercentage, stringSize.Width, stringSize.Height), format);

            whiteBrush.Dispose();
            whitePen.Dispose();
            format.Dispose();
            roundRect.Dispose();
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SettingsPanel
            // 
            this.ForeColor = System.Drawing.Color.Black;
            this.Name = "SettingsPanel";
            this.Size = new System.Drawing.Size(129, 87);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Records which box changed last before listeners are told, so the field is known even
        /// while handlers run.
        /// </summary>
        private void MaximumTextBoxValueUpdateEvent(SmoothTextBox pTextBox, double pNewValue)
        {
            mUpdatedTextBox = mMaximumTextBox;
            // The value is cut toward zero before it is passed on, so 12.9 reaches listeners as
            // 12.
            OnMaxUpdateEvent((int)pNewValue);
        }

        private void DefaultTextBoxValueUpdateEvent(SmoothTextBox pTextBox, double pNewValue)
        {
            mUpdatedTextBox = mDefaultTextBox;
            OnDefaultUpdateEvent((int)pNewValue);
        }

        private void MinimumTextBoxValueUpdateEvent(SmoothTextBox pTextBox, double pNewValue)
        {
            mUpdatedTextBox = mMinimumTextBox;
            OnMinUpdateEvent((int)pNewValue);
        }

        private void NrCylindersTextBoxValueUpdateEvent(SmoothTextBox pTextBox, double pNewValue)
        {
            mUpdatedTextBox = mNrCylindersTextBox;
            OnNrCylindersUpdateEvent((int)pNewValue);
        }

        /// <summary>
        /// Clicking a box makes it the target for arrow keys and for keys passed on by
        /// OnKeyDownEvent.
        /// </summary>
        private void NrCylindersTextBoxClick(object sender, EventArgs e)
        {
            mFocusedTextBox = mNrCylindersTextBox;
        }

        private void MinimumTextBoxClick(object sender, EventArgs e)
        {
            mFocusedTextBox = mMinimumTextBox;
        }

        private void DefaultTextBoxClick(object sender, EventArgs e)
        {
            mFocusedTextBox = mDefaultTextBox;
        }

        private void MaximumTextBoxClick(object sender, EventArgs e)
        {
            mFocusedTextBox = mMaximumTextBox;
        }

        /// <summary>
        /// Raises the event only when at least one listener is attached, since invoking a null
        /// event would throw.
        /// </summary>
        protected void OnNrCylindersUpdateEvent(int pNewValue)
        {
            if (nrCylindersUpdateEvent != null)
            {
                nrCylindersUpdateEvent(pNewValue);
            }
        }

        protected void OnMinUpdateEvent(int pNewValue)
        {
            if (minUpdateEvent != null)
            {
                minUpdateEvent(pNewValue);
            }
        }

        protected void OnDefaultUpdateEvent(int pNewValue)
        {
            if (defaultUpdateEvent != null)
            {
                defaultUpdateEvent(pNewValue);
            }
        }

        protected void OnMaxUpdateEvent(int pNewValue)
        {
            if (maxUpdateEvent != null)
            {
                maxUpdateEvent(pNewValue);
            }
        }

        /// <summary>
        /// Up and Down always move between fields and are never passed to a box. Other keys go to
        /// the box last clicked or moved to, and are dropped while none is.
        /// </summary>
        public void OnKeyDownEvent(KeyEventArgs pE, bool pShiftPressed)
        {
            if (pE.KeyCode == Keys.Up)
            {
                UpPressed();
            }
            else if (pE.KeyCode == Keys.Down)
            {
                DownPressed();
            }
            else if (mFocusedTextBox != null)
            {
                mFocusedTextBox.OnKeyDownEvent(pE, pShiftPressed);
            }
        }

        /// <summary>
        /// Moves focus one field up in the order Cylinders, Minimum, Default, Maximum. From
        /// Cylinders it wraps to Maximum. With no field chosen yet nothing happens.
        /// </summary>
        public void UpPressed()
        {
            if (mFocusedTextBox == mNrCylindersTextBox)
            {
                mFocusedTextBox = mMaximumTextBox;

                mMaximumTextBox.Focus();
            }
            else if (mFocusedTextBox == mMinimumTextBox)
            {
                mFocusedTextBox = mNrCylindersTextBox;

                mNrCylindersTextBox.Focus();
            }
            else if (mFocusedTextBox == mDefaultTextBox)
            {
                mFocusedTextBox = mMinimumTextBox;

                mMinimumTextBox.Focus();
            }
            else if (mFocusedTextBox == mMaximumTextBox)
            {
                mFocusedTextBox = mDefaultTextBox;

                mDefaultTextBox.Focus();
            }
        }

        /// <summary>
        /// Moves focus one field down in the same order and wraps from Maximum back to Cylinders.
        /// With no field chosen yet nothing happens.
        /// </summary>
        public void DownPressed()
        {
            if (mFocusedTextBox == mNrCylindersTextBox)
            {
                mFocusedTextBox = mMinimumTextBox;

                mMinimumTextBox.Focus();
            }
            else if (mFocusedTextBox == mMinimumTextBox)
            {
                mFocusedTextBox = mDefaultTextBox;

                mDefaultTextBox.Focus();
            }
            else if (mFocusedTextBox == mDefaultTextBox)
            {
                mFocusedTextBox = mMaximumTextBox;

                mMaximumTextBox.Focus();
            }
            else if (mFocusedTextBox == mMaximumTextBox)
            {
                mFocusedTextBox = mNrCylindersTextBox;

                mNrCylindersTextBox.Focus();
            }
        }
    }
}
