/*
 * Owner-drawn numeric input that keeps its text in mText and its number in mValue, and handles its
 * own caret, selection and painting. Keys come from outside through OnKeyDownEvent and
 * OnKeyUpEvent, which edit mText. UpdateValue, run on Return and on leaving the control, parses
 * the text, checks the range, rounds to RoundBy, rewrites the text in DisplayFormat and raises
 * ValueUpdateEvent. Entering or clicking selects all text, and a 500 ms timer blinks the caret.
 * Resize sets the size, font and scale factor that OnPaint uses for borders and insets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms.Design;
using System.Collections.Generic;

namespace _lanbeTo
{
    // this class is a more aesthetically pleasing textbox. It draws
    // a number, and validates the value to ensure it is valid.
    public partial class SmoothTextBox : UserControl
    {
        public SmoothTextBox()
        {
            // Starts white on black, the colours OnTextBoxEnabledChanged uses for a disabled box;
            // OnPaint picks its own colours from Enabled.
            InitializeComponent();
            this.ForeColor = Color.White;
            this.BackColor = Color.Black;

            // so it doesn't blink when being rendered.
            this.SetStyle(ControlStyles.UserPaint |
                          ControlStyles.AllPaintingInWmPaint |
                          ControlStyles.OptimizedDoubleBuffer, true);

            // Both Enter and GotFocus select all text; Enter also starts the caret timer, and
            // Leave stops it and validates the text.
            this.EnabledChanged += new EventHandler(OnTextBoxEnabledChanged);
            this.Leave += new EventHandler(OnTextBoxLeave);
            this.Enter += new EventHandler(OnTextBoxEnter);
            this.MouseDown += new MouseEventHandler(OnMouseDown);

            this.GotFocus += new EventHandler(OnGotFocus);
            this.LostFocus += new EventHandler(OnLostFocus);

            // The StringFormat from the field initializer is replaced here by a centred one.
            mFormat = new StringFormat();
            mFormat.Alignment = StringAlignment.Center;
            mFormat.LineAlignment = StringAlignment.Center;

            mText = "";
        }

        /// <summary>
        /// Handlers get the sender and the rounded value after UpdateValue, or the stepped value
        /// after Up or Down.
        /// </summary>
        public delegate void ValueUpdate(SmoothTextBox pSmoothTextBox, double pNewValue);
        public event ValueUpdate ValueUpdateEvent;
            

        /// <summary>
        /// Setting Value neither checks the range nor raises ValueUpdateEvent; it also sets the
        /// last reported value, so UpdateValue reports only when the typed number differs from it.
        /// With DisplayFormat "#" a value of 0 shows as empty text.
        /// </summary>
        public double Value
        {
            get
            {
                return mValue;
            }
            set
            {
                mLastValue = value;
                mValue = value;
                mText = mValue.ToString(mDisplayFormat);
                Invalidate();
            }
        }

        /// <summary>
        /// Limit on the text length for typed digits, counting any minus sign or comma; the default
        /// of 2 allows up to 99. A key typed over a selection is not checked against it.
        /// </summary>
        public int MaxDigits
        {
            get
            {
                return mMaxDigits;
            }
            set
            {
                mMaxDigits = value;
            }
        }

        /// <summary>
        /// A negative minimum also enables the minus key and lets a lone "-" stay in the text.
        /// </summary>
        public double MininumValue
        {
            get
            {
                return mMinInputValue;
            }
            set
            {
                mMinInputValue = value;
            }
        }

        public double MaximumValue
        {
            get
            {
                return mMaxInputValue;
            }
            set
            {
                mMaxInputValue = value;
            }
        }

        /// <summary>
        /// Custom numeric format passed to ToString whenever the text is rebuilt from mValue.
        /// </summary>
        public string DisplayFormat
        {
            get
            {
                return mDisplayFormat;
            }
            set
            {
                mDisplayFormat = value;
            }
        }

        /// <summary>
        /// When false, keys are swallowed, no caret appears and the text is drawn dark grey.
        /// </summary>
        public bool Editable
        {
            get { return mEditable; }
            set { mEditable = value; }
        }

        /// <summary>
        /// Enables the comma key and the Up and Down arrows, which step the value by 0.1.
        /// </summary>
        public bool IsFloat
        {
            get { return mIsFloat; }
            set { mIsFloat = value; }
        }

        /// <summary>
        /// Step the typed value is rounded to: with RoundBy 5, 12 becomes Round(2.4) times 5, which
        /// is 10. Math.Round rounds halves to even, so 12.5 gives Round(2.5), which is 2, and so
        /// 10.
        /// </summary>
        public double RoundBy
        {
            get { return mRoundBy; }
            set { mRoundBy = value; }
        }

        /// <summary>
        /// Clears the shift flag once a key is released with modifiers other than Shift alone;
        /// OnKeyDownEvent sets the flag.
        /// </summary>
        public void OnKeyUpEvent(System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Modifiers != Keys.Shift)
                mShiftPressed = false;
        }

        #region Private methods

        // gets the new value, checks its validity, and 
        // rounds and stores it
        private void UpdateValue()
        {
            // A box that is not editable keeps its text and value untouched.
            if (mEditable)
            {
                float resultValue = 0;

                // A lone minus stays in the text as unfinished input, and no value is parsed.
                if (mMinInputValue < 0 && mText.Length == 1 && mText[0] == '-')
                    return;

                // Empty text counts as 0 and is then checked against the range like any other
                // value.
                if (mText.Length > 0)
                    resultValue = float.Parse(mText);
                // When the value is out of range, a message box is shown and the typed text and
                // mValue stay as they were.
                if (resultValue < mMinInputValue ||
                    resultValue > mMaxInputValue)
                {
                    MessageBox.Show("Value must be between " +
                                    mMinInputValue + " and " +
                                    mMaxInputValue, "Incorrect value",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }
                else
                {
                    // Rounds to the nearest multiple of RoundBy; e.g. 7 with RoundBy 2 gives
                    // Round(3.5), which is 4, and so 8.
                    mValue = resultValue;
                    mValue = Math.Round(mValue / mRoundBy);
                    mValue = mValue * mRoundBy;
                    mText = mValue.ToString(mDisplayFormat);
                                    
                    // For some reason the mValue gets one decimal more it seems just formatting it caused issues 
                    //and did't changed it back. A value that formats to empty text, as 0 does with
                    // "#", counts as 0.
                    mValue = mText.Length > 0 ? float.Parse(mText) : 0;
                    mCaretIndex = mText.Length;
                    

                    // The change test and the stored last value use the typed number before
                    // rounding, while the event carries the rounded and reparsed mValue.
                    if (mLastValue != resultValue)
                    {
                        mLastValue = resultValue;
                        OnValueUpdateEvent(mValue);
                    }

                    Invalidate();
                }
            }
           
        }

        // Key event of the KeyboardState while the textbox is focussed, and the value is changed 
        // using the keyboard. Takes the key pressed from the keyboard and the current state for shiftPressed
        public void OnKeyDownEvent(System.Windows.Forms.KeyEventArgs e, bool pShiftPressed)
        {
            // When the box is not editable, every key is marked handled and nothing changes.
            if (!mEditable)
            {
                e.Handled = true;
                return;
            }

            // Any exception from the edits below is caught and dropped, leaving the text as far as
            // the edit got.
            try
            {
                // delete
                if (e.KeyCode == Keys.Delete | e.KeyCode == Keys.Back)
                {
                    // Delete and Backspace act alike: a selection is removed and the caret moves
                    // to its start; otherwise the character left of the caret goes, so "42" with
                    // the caret at 2 becomes "4" with the caret at 1.
                    if (mSelectionStartIndex != -1)
                    {
                        mText = mText.Remove(mSelectionStartIndex,
                                             mSelectionEndIndex -
                                             mSelectionStartIndex);
                        mCaretIndex = mSelectionStartIndex;
                        mSelectionStartIndex = -1;
                    }
                    else if (mCaretIndex > 0)
                    {
                        mText = mText.Remove(mCaretIndex - 1, 1);

                        if (mCaretIndex > 0)
                            mCaretIndex--;
                    }
                    e.Handled = true;
                }
                // escape
                else if (e.KeyCode == Keys.Escape)
                {
                    // Escape keeps the text and only drops the selection, moving the caret to the
                    // end.
                    SelectNone();
                    Invalidate();
                    e.Handled = true;
                }
                // home
                else if (e.KeyCode == Keys.Home)
                {
                    // Home and End drop the selection and move the caret to either end; neither
                    // one extends a selection.
                    mSelectionStartIndex = -1;
                    mCaretIndex = 0;
                    Invalidate();
                    e.Handled = true;
                }
                // shift down
                else if (e.Modifiers == Keys.Shift)
                    mShiftPressed = true;
                // end
                else if (e.KeyCode == Keys.End)
                {
                    mSelectionStartIndex = -1;
                    mCaretIndex = mText.Length;
                    Invalidate();
                    e.Handled = true;
                }
                // left
                else if (e.KeyCode == Keys.Left)
                {
                    // Left always drops the selection, even when the caret is already at 0.
                    mSelectionStartIndex = -1;

                    if (mCaretIndex > 0)
                    {
                        mCaretIndex--;
                        Invalidate();
                    }
                    e.Handled = true;
                }
                // right
                else if (e.KeyCode == Keys.Right)
                {
                    // with Shift flagged, Right selects the single character right of the caret
                    // and leaves the caret where it is; at the end of the text there is none.
                    if (mShiftPressed && mCaretIndex < mText.Length)
                    {
                        mSelectionStartIndex = mCaretIndex;
                        mSelectionEndIndex = mSelectionStartIndex + 1;
                    }
                    else
                    {
                        mSelectionStartIndex = -1;

                        if (mCaretIndex < mText.Length)
                        {
                            mCaretIndex++;
                            Invalidate();
                        }
                    }
                    e.Handled = true;
                }
                // up arrow
                else if (e.KeyCode == Keys.Up)
                {
                    // Up and Down act only in float boxes and still mark the key handled
                    // otherwise. A step past MaximumValue or MininumValue is refused, and an
                    // accepted step skips RoundBy rounding and reports the new value at once.
                    if (mIsFloat == true)
                    {
                        SelectNone();

                        float newValue = (float)(mValue + 0.1f);

                        if (newValue <= mMaxInputValue)
                        {
                            mValue = newValue;
                            mText = mValue.ToString(mDisplayFormat);
                            mLastValue = mValue;
                            mCaretIndex = mText.Length;
                            OnValueUpdateEvent(mValue);
                            Invalidate();
                        }
                    }
                    e.Handled = true;
                }
                // down arrow
                else if (e.KeyCode == Keys.Down)
                {
                    if (mIsFloat == true)
                    {
                        SelectNone();

                        float newValue = (float)(mValue - 0.1f);

                        if (newValue >= mMinInputValue)
                        {
                            mValue = newValue;
                            mText = mValue.ToString(mDisplayFormat);
                            mLastValue = mValue;
                            mCaretIndex = mText.Length;
                            OnValueUpdateEvent(mValue);
                            Invalidate();
                        }
                    }
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Return)
                {
                    // Return runs the same validation as leaving the box.
                    UpdateValue();
                    e.Handled = true;
                }
                // minus
                else if (e.KeyCode == Keys.OemMinus ||
                         e.KeyCode == Keys.Subtract)
                {
                    // we can only handle a minus if the min
                    // input value is less than 0, else strings starting
                    // with a minus are not allowed anyway
                    if (mMinInputValue < 0)
                    {
                        // Minus is taken in two cases only: over a selection of the whole text, or
                        // into empty text. It is never inserted at the caret, and the key is left
                        // unhandled.
                        string replaceString = "-";

                        if (mSelectionStartIndex == 0 &&
                            mSelectionEndIndex == mText.Length)
                        {
                            // With the selection starting at 0, Substring(0, end) is the whole
                            // text, so Replace turns it into a lone "-".
                            string selectedtext = mText.Substring(
                                                  mSelectionStartIndex,
                                                  mSelectionEndIndex);

                            mText = mText.Replace(selectedtext, replaceString);
                            mCaretIndex = mText.Length;
                            mSelectionStartIndex = -1;
                        }
                        else if (mText.Length == 0)
                        {
                            mText += replaceString;
                            mCaretIndex++;
                        }
                    }
                }
                // comma
                else if (e.KeyCode == Keys.Oemcomma && mIsFloat == true)
                {
                    // A comma needs some text before it and no comma already in the text; an empty
                    // box ignores it.
                    if (mText.Length > 0 && !(mText.Contains(",")))
                    {
                        string replaceString = ",";

                        // Only a selection starting after index 0 is replaced; a selection from 0,
                        // as SelectAll leaves it, falls to the branch below and the comma is added
                        // at the end. E.g. "12" with "2" selected becomes "1,".
                        if (mSelectionStartIndex != -1 &&
                            mSelectionStartIndex > 0)
                        {
                            string selectedtext = mText.Substring(
                                                  mSelectionStartIndex,
                                                  mSelectionEndIndex - mSelectionStartIndex);

                            mText = mText.Remove(mSelectionStartIndex, selectedtext.Length)
                                         .Insert(mSelectionStartIndex, replaceString);
                            mCaretIndex = mText.Length;
                            mSelectionStartIndex = -1;
                        }
                        else
                        {
                            // The comma goes at the end of the text whatever the caret position.
                            mText += replaceString;
                            mCaretIndex++;
                        }
                    }
                }
                // others
                else
                {
                    e.Handled = true;
                    // A '_' result from KeyState.ToChar is ignored; keys that reach this branch
                    // are always marked handled.
                    char theNumber = KeyState.ToChar(e);

                    if (theNumber != '_')
                    {
                        // A digit is typed only while the text is shorter than MaxDigits, but when
                        // there is a selection any character from ToChar replaces it, digit or
                        // not, without that check.
                        if ((char.IsDigit(theNumber) &&
                             mText.Length < MaxDigits) ||
                            mSelectionStartIndex != -1)
                        {
                            if (mSelectionStartIndex != -1)
                            {
                                string selectedtext = mText.Substring(
                                                      mSelectionStartIndex,
                                                      mSelectionEndIndex - mSelectionStartIndex);

                                // E.g. "42" fully selected and the key 7 gives "7" with the caret
                                // at 1.
                                mText = mText.Remove(mSelectionStartIndex, selectedtext.Length)
                                             .Insert(mSelectionStartIndex, theNumber.ToString());
                                mCaretIndex = mText.Length;
                                mSelectionStartIndex = -1;
                            }
                            else
                            {
                                // Digits are appended at the end of the text, not at the caret;
                                // the caret only moves one place.
                                if (char.IsDigit(theNumber))
                                    mText += theNumber;
                                mCaretIndex++;
                            }
                        }
                        Invalidate();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // sets the background/ forground colors to an appropriate value,
        // based on if this textbox is enabled or not
        private void OnTextBoxEnabledChanged(object pSender, EventArgs pE)
        {
            // Enabled shows black on white and disabled shows white on black, matching the fill
            // OnPaint uses.
            if (this.Enabled)
            {
                this.ForeColor = Color.Black;
                this.BackColor = Color.White;
            }
            else
            {
                this.ForeColor = Color.White;
                this.BackColor = Color.Black;
            }
        }

        // for some reason, the OnEnter methods are not fired when we need it.
        // this method tries to mitigate this.
        private void OnMouseDown(object pSender, MouseEventArgs pE)
        {
            // The focus logic runs on every click, so each click selects all text again.
            OnGotFocus(null, null);
        }

        // aka the Leave method -- when we leave this textbox, hide caret, unselect 
        // any text, and redraw for good measure. 
        public void OnLostFocus(object sender, EventArgs e)
        {
            // The blink timer keeps running here; Leave stops it. SelectNone also moves the caret
            // to the end.
            mDrawCaret = false;
            mFocussed = false;
            SelectNone();
            this.Invalidate();
        }

        private void OnGotFocus(object sender, EventArgs e)
        {
            // Focus is marked even when the box is not editable, so the border turns red, but the
            // caret and selection appear only in editable boxes.
            mFocussed = true;
            if (mEditable)
            {
                mDrawCaret = true;
                SelectAll();
                Invalidate();
            }
        }

        // when we enter the textbox, draw a caret.
        private void OnTextBoxEnter(object pSender, EventArgs pE)
        {
            if (mEditable)
            {
                SelectAll();
                mDrawCaret = true;
                // a new 500 ms timer is made on each enter, replacing the last one; each tick
                // flips the caret phase, so the caret blinks with a 1 s period until
                // OnTextBoxLeave stops it.
                if (mDrawCaretTimer != null)
                    mDrawCaretTimer.Dispose();
                mDrawCaretTimer = new System.Windows.Forms.Timer();
                mDrawCaretTimer.Interval = 500;
                mDrawCaretTimer.Tick += new EventHandler(DrawCaretTimerTick);
                mDrawCaretTimer.Start();
                Invalidate();
            }
        }

        // when we leave the textbox, validate the input.
        private void OnTextBoxLeave(object pSender, EventArgs pE)
        {
            mDrawCaret = false;

            // The stopped timer stays in the field until the next Enter disposes and replaces it.
            if (mDrawCaretTimer != null)
                mDrawCaretTimer.Stop();

            // Leaving with an out-of-range value shows the message box from UpdateValue and keeps
            // the typed text.
            UpdateValue();
            Invalidate();
        }

        private void SelectAll()
        {
            // Empty text leaves any old selection indexes untouched.
            if (mText.Length > 0)
            {
                mSelectionStartIndex = 0;
                mSelectionEndIndex = mText.Length;
                mCaretIndex = mText.Length;
                Invalidate();
            }
        }

        private void SelectNone()
        {
            mSelectionStartIndex = -1;
            // Dropping the selection always puts the caret at the end of the text.
            mCaretIndex = mText.Length;
            Invalidate();
        }

        // this class draws the textbox and its value centred
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint order: background, border, selection highlight and selected text, text before
            // the selection, the rest of the text, and the caret on top.
            Graphics g = e.Graphics;

            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            e.Graphics.TextRenderingHint = TextRenderingHint.SystemDefault;
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;

            // draw background
            Color color =
                this.Enabled ? Color.White : Color.Black;

            SolidBrush brush = new SolidBrush(color);

            g.FillRectangle(brush, 0, 0,
                            this.Width, this.Height);

            // draw border
            if (this.Enabled)
            {
                // The border is drawn only when enabled, grey or red when focussed, with its width
                // and inset scaled by mSizePercentage, e.g. 3 px wide at 1.5.
                color = Color.Gray;

                if (mFocussed)
                    color = Color.Red;

                SolidBrush borderBrush = new SolidBrush(color);
                Pen outlinePen = new Pen(borderBrush);
                outlinePen.Width = 2 * mSizePercentage;

                g.DrawRectangle(outlinePen, 1 * mSizePercentage, 1 * mSizePercentage,
                                this.Width - 2 * mSizePercentage,
                                this.Height - 2 * mSizePercentage);

                borderBrush.Dispose();
                outlinePen.Dispose();
            }

            // draw text
            SizeF textSize = new SizeF(0, 0);
            SizeF fullTextSize = e.Graphics.MeasureString(mText, this.Font);
            SizeF selectedTextSize = new SizeF(0, 0);

            string firstText = "";
            string restText = mText;

            // A selection is shown only while focussed; otherwise the whole text is drawn as
            // restText.
            if (mSelectionStartIndex != -1 && mFocussed)
            {
                SolidBrush whiteBrush = new SolidBrush(Color.White);

                string selectedText = mText.Substring(mSelectionStartIndex,
                                      mSelectionEndIndex - mSelectionStartIndex);
                firstText = mText.Substring(0, mSelectionStartIndex);
                restText = mText.Substring(mSelectionEndIndex);

                textSize = e.Graphics.MeasureString(firstText, this.Font);
                selectedTextSize = e.Graphics.MeasureString(selectedText, this.Font);

                // draw selection
                SolidBrush selectionBrush =
                    new SolidBrush(Color.SteelBlue);
                // The highlight starts after the measured width of the text before the selection
                // and spans the selected text's measured width.
                g.FillRectangle(selectionBrush,
                                textSize.Width + 2 * mSizePercentage, 2 * mSizePercentage,
                                selectedTextSize.Width - 1 * mSizePercentage,
                                   this.Height - 4 * mSizePercentage);
                selectionBrush.Dispose();

                // draw selected text
                g.DrawString(selectedText, this.Font, whiteBrush,
                             new RectangleF(2 * mSizePercentage,
                             -2 * mSizePercentage,
                             selectedTextSize.Width,
                             selectedTextSize.Height + 8 * mSizePercentage), 
                             mFormat);
                whiteBrush.Dispose();
            }
            // Text is black when enabled, white when disabled, and dark grey when enabled but not
            // editable.
            color = this.Enabled ? Color.Black : Color.White;

            if (this.Enabled && !Editable)
                color = Color.DarkGray;

            SolidBrush textBrush = new SolidBrush(color);

            // draw first text
            if (mSelectionStartIndex > 0)
            {
                g.DrawString(firstText, this.Font, textBrush,
                             new RectangleF(2 * mSizePercentage,
                             -2 * mSizePercentage,
                             textSize.Width,
                             textSize.Height + (8 * mSizePercentage)),
                             mFormat);
            }

            // draw second text
            g.DrawString(restText, this.Font, textBrush,
                         new RectangleF(2 * mSizePercentage +
                                        textSize.Width +
                                        selectedTextSize.Width,
                         -2 * mSizePercentage,
                                        fullTextSize.Width,
                         fullTextSize.Height + (8 * mSizePercentage)),
                         mFormat);
            

            // draw caret
            if (mDrawCaret && mShouldDrawCaret && mFocussed)
            {
                Pen penCaret = new Pen(textBrush);
                penCaret.Width = 2;
                // The caret's x is the measured width of the text left of it; with the caret at 0
                // that text is empty and a fixed inset of twice the scale is used.
                string substringText = mText;

                if (mCaretIndex < mText.Length)
                    substringText = mText.Remove(mCaretIndex);

                SizeF caretTextSize = e.Graphics.MeasureString(substringText,
                                                               this.Font);

                float caretX = caretTextSize.Width;

                if (substringText.Length == 0)
                    caretX = 2 * mSizePercentage;

                g.DrawLine(penCaret,
                           caretX,
                           2 * mSizePercentage,
                           caretX,
                           this.Height - 2 * mSizePercentage);

                penCaret.Dispose();
            }

            textBrush.Dispose();
            brush.Dispose();
        }

        // toggles the caret visibility on each timer tick
        private void DrawCaretTimerTick(object pSender, EventArgs pE)
        {
            // Each 500 ms tick flips this phase; OnPaint draws the caret only while it is true,
            // the box is focussed and the caret is enabled by Enter or GotFocus.
            mShouldDrawCaret = !mShouldDrawCaret;
            Invalidate();
        }


        #endregion

        #region Public helper methods

        public void Resize(float pSizePercentage)
        {
            // Base size of 40 by 17 px and Tahoma bold 8.25 pt, all multiplied by the factor; e.g.
            // 1.5 gives 60 by 25 px and 12.375 pt. A new Font is made on every call.
            this.Size = new Size((int)(40 * pSizePercentage),
                                 (int)(17 * pSizePercentage));

            this.Font = new Font("Tahoma", 8.25f * pSizePercentage, FontStyle.Bold);
            mSizePercentage = pSizePercentage;
            Invalidate();
        }

        #endregion

        #region Protected methods

        // raises the value update event
        protected void OnValueUpdateEvent(double pNewValue)
        {
            // The event is null when no handler is attached, and nothing is raised then.
            if (ValueUpdateEvent != null)
                ValueUpdateEvent(this, pNewValue);
        }

        #endregion

        #region Private variables

        // the minimum input value
        private double mMinInputValue = 0;

        // the maximum number of digits allowed  in this textbox
        private int mMaxDigits = 2;

        // the maximum input value
        private double mMaxInputValue = 100;

        // what to round the value to when calculating
        private double mRoundBy = 1;

        // if we should draw the caret this time or not.
        private bool mShouldDrawCaret = true;

        // the textbox's text.
        private string mText = "";

        // Percentage for resizing,, default at 100% size
        private float mSizePercentage = 1.0f;

        // if the textbox is focussed
        private bool mFocussed;

        // the centred text format
        private StringFormat mFormat = new StringFormat();

        // the text's value format
        private string mDisplayFormat = "#";

        // where the selection starts
        private int mSelectionStartIndex = -1;

        // where the selection ends.
        private int mSelectionEndIndex = -1;

        // boolean indicating if the textbox is editable
        private bool mEditable = true;

        // the last value that was reported
        private double mLastValue;

        // the caret position in the text
        private int mCaretIndex;

        // if the caret should be drawn
        private bool mDrawCaret;

        // timer that makes the caret blink
        private System.Windows.Forms.Timer mDrawCaretTimer;

        // the current value
        private double mValue;

        // if shift is held down
        private bool mShiftPressed;

        // if the value may hold decimals
        private bool mIsFloat;

        #endregion
    }
}
