/*
 * Drives a round dial gauge for one numeric reading. Hex input is smoothed, mapped from an input
 * range onto a display range, and drawn as a rotating needle over a scaled background, with an
 * optional three-digit readout and two red marker dots. The constructor keeps the loaded images,
 * and Resize rebuilds scaled copies from those. The first value after construction or reset is
 * reached through an Animator, whose begin and end events toggle a flag that pauses normal updates
 * and turns smoothing off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using _cynoza;

namespace _lanbeTo
{
    public class FloatValue : ModelValue
    {
        //input properties
        private float mMinValue;
        private float mMaxValue;
        private float mMinInputValue;
        private float mMaxInputValue;

        //computed
        private float mDisplayFraction; //the percentage (0-1) from MinValue to MaxValue to display
        private float mPreviousValue;   //input value (not scaled to Display float)
        private bool mIsFirstValue = true;

        //resources
        private System.Drawing.Image mFileBackgroundImage;
        private System.Drawing.Image mFileAlternateBackgroundImage;
        private System.Drawing.Image mAlternateBackgroundImage;
        private System.Drawing.Image mBackgroundImage;
        private System.Drawing.Image mFileNeedleImage;
        private System.Drawing.Image mNeedleImage;
        private Animator mAnimator;
        private bool mIsAnimating;

        //digits
        private bool mDrawDigits;
        private bool mHasAlternateBackground;
        private bool mShowAlternateBackground;
        private Dictionary<int, System.Drawing.Image> mFileDigitImages;
        private Dictionary<int, System.Drawing.Image> mDigitImages;
        private System.Drawing.Image mFileDotImage;
        private System.Drawing.Image mDotImage;
        /// <summary>
        /// Multiplies CurrentValue before it is shown as digits; with 5, a value of 2.34 reads as
        /// 11.7 and is shown as 012.
        /// </summary>
        private float mDigitMultiplier = 5.0f;
        private bool mUseCustomDigitValue;
        private double mCustomDigitValue;

        //rmpdots
        private bool mDrawRPMDots;
        private float mMinRPMDot;
        private float mMaxRPMDot;

        //performance improvements
        private TextureBrush mBackgroundBrush;

        public FloatValue(int pKey, string pName, Point pLocation, Size pSize, float pMinValue, float pMaxValue, float pMinInputValue, float pMaxInputValue, float pDefaultValue, Image pBackgroundImage, Image pNeedleImage, bool pHasAlternateBackground, List<Image> pNumberImages, Image pDotImage) :
            base(pKey, pName, pLocation, pSize, pDefaultValue)
        {
            mMinValue = pMinValue;
            mMaxValue = pMaxValue;

            mMinInputValue = pMinInputValue;
            mMaxInputValue = pMaxInputValue;

            mFileBackgroundImage = pBackgroundImage;
            mFileNeedleImage = pNeedleImage;
            mHasAlternateBackground = pHasAlternateBackground;

            // Digits are enabled only when both the digit list and the dot image are given; the
            // list must then hold at least ten images, for 0 to 9 in order.
            if (pNumberImages != null && pDotImage != null)
            {
                DrawDigits = true;
                mFileDotImage = pDotImage;

                mFileDigitImages = new Dictionary<int, Image>();
                mDigitImages = new Dictionary<int, Image>();
                mFileDigitImages.Add(0, pNumberImages[0]);
                mFileDigitImages.Add(1, pNumberImages[1]);
                mFileDigitImages.Add(2, pNumberImages[2]);
                mFileDigitImages.Add(3, pNumberImages[3]);
                mFileDigitImages.Add(4, pNumberImages[4]);
                mFileDigitImages.Add(5, pNumberImages[5]);
                mFileDigitImages.Add(6, pNumberImages[6]);
                mFileDigitImages.Add(7, pNumberImages[7]);
                mFileDigitImages.Add(8, pNumberImages[8]);
                mFileDigitImages.Add(9, pNumberImages[9]);
            }

            //setupanimation
            mAnimator = new Animator(this, "SetInputValue", this.DefaultValue, this.DefaultValue, 800, 0f, 0f);
            
            //events
            mAnimator.beginEvent += new Animator.begin(BeginEvent);
            // BeginEvent and EndEvent keep mIsAnimating in step with the animator;
            // ProcessDataUpdate, SetInputValue and ResetToDefault all read that flag.
            mAnimator.endEvent += new Animator.end(EndEvent);

            // Builds the first set of scaled images; mBackgroundBrush is still null here, so
            // nothing is disposed.
            Resize(pSize);
        }

        #region Properties

        public bool HasAlternateBackground{
            get{ return mHasAlternateBackground;}
        }

        /// <summary>
        /// Paint draws mAlternateBackgroundImage whenever ShowAlternateBackground is true, so this
        /// must run first; Resize rescales the alternate image only after it has been set here.
        /// </summary>
        public void InitAlternateBackground(System.Drawing.Image pBackgroundImage){
            mFileAlternateBackgroundImage = pBackgroundImage;
            mAlternateBackgroundImage = ImageUtil.ResizeImage(mFileAlternateBackgroundImage, Size, ref mSizePercentage);
        }

        public override void Resize(Size pNewSize)
        {
            this.Size = pNewSize;

            //mSizePercentage is out variable
            if (mBackgroundBrush != null)
            {
                // the brush and face of the last size are let go
                mBackgroundBrush.Dispose();
                mBackgroundImage.Dispose();
            }
            // Each ResizeImage call writes its own scale factor into mSizePercentage, so after
            // Resize that field holds the factor of the last image scaled here.
            mBackgroundImage = ImageUtil.ResizeImage(mFileBackgroundImage, Size, ref mSizePercentage);
            mBackgroundBrush = new TextureBrush(mBackgroundImage);

            if (mHasAlternateBackground && mAlternateBackgroundImage != null)
            {
                mAlternateBackgroundImage = ImageUtil.ResizeImage(mFileAlternateBackgroundImage, Size, ref mSizePercentage);
            }

            // The needle's file size is scaled by base.SizePercentage before fitting; with 0.5, a
            // 20x180 needle is fitted into 10x90.
            int w = (int)(mFileNeedleImage.Size.Width * base.SizePercentage);
            int h = (int)(mFileNeedleImage.Size.Height * base.SizePercentage);
            mNeedleImage = ImageUtil.ResizeImage(mFileNeedleImage, new Size(w, h), ref mSizePercentage);
            
            //digits
            if (mFileDigitImages != null)
            {
                // The dot and every digit are fitted into the box sized from digit 0, so all digit
                // images come out the same size.
                int digitW = (int)(mFileDigitImages[0].Size.Width * base.SizePercentage);
                int digitH = (int)(mFileDigitImages[0].Size.Height * base.SizePercentage);
                Size digitSize = new Size(digitW, digitH);

                foreach (KeyValuePair<int, Image> kvp in mFileDigitImages)
                {
                    Image imgResized = ImageUtil.ResizeImage(kvp.Value, digitSize, ref mSizePercentage);
                    // The first Resize fills mDigitImages; later calls replace the entries under
                    // the same keys.
                    if (!mDigitImages.ContainsKey(kvp.Key))
                    {
                        mDigitImages.Add(kvp.Key, imgResized);
                    }
                    else
                    {
                        mDigitImages[kvp.Key] = imgResized;
                    }
                }

                mDotImage = ImageUtil.ResizeImage(mFileDotImage, digitSize, ref mSizePercentage);
            }
        }

        public float MinValue
        {
            get { return mMinValue; }
            set { mMinValue = value; }
        }

        public float MaxValue
        {
            get { return mMaxValue; }
            set { mMaxValue = value; }
        }

        public float MinInputValue
        {
            get { return mMinInputValue; }
            set { mMinInputValue = value; }
        }

        public float MaxInputValue
        {
            get { return mMaxInputValue; }
            set { mMaxInputValue = value; }
        }

        public bool ShowAlternateBackground
        {
            get { return mShowAlternateBackground; }
            set
            {
                 mShowAlternateBackground = value;
            }
        }

        public float DigitMultiplier
        {
            get { return mDigitMultiplier; }
            set { mDigitMultiplier = value; }
        }

        public double CustomDigitValue
        {
            get { return mCustomDigitValue; }
            set { mCustomDigitValue = value; }
        }

        public bool UseCustomDigitValue
        {
            get { return mUseCustomDigitValue; }
            set { mUseCustomDigitValue = value; }
        }

        public bool DrawRPMDots
        {
            get { return mDrawRPMDots; }
            set { mDrawRPMDots = value; }
        }

        public float MinRPMDot
        {
            get { return mMinRPMDot; }
            set { mMinRPMDot = value; }
        }

        public float MaxRPMDot
        {
            get { return mMaxRPMDot; }
            set { mMaxRPMDot = value; }
        }

        public bool DrawDigits
        {
            get { return mDrawDigits; }
            set { mDrawDigits = value; }
        }

        #endregion

        public override void DataUpdate(string pData)
        {
            // The data is a hex string, so "1F" becomes 31 before it reaches the update logic.
            ProcessDataUpdate(int.Parse(pData, System.Globalization.NumberStyles.HexNumber));
        }

        public override void ProcessDataUpdate(float pInputValue)
        {
            //only process update if the value changed and no animation is running
            if (pInputValue != CurrentInputValue && !mIsAnimating)
            {
                // The first value after construction or ResetToDefault is animated from
                // DefaultValue; later values go through the smoothing in SetInputValue.
                if (mIsFirstValue)
                {
                    mAnimator.FromValue = DefaultValue;
                    mAnimator.ToValue = pInputValue;
                    mAnimator.Start();
                    mIsFirstValue = false;
                }
                else
                {
                    SetInputValue(pInputValue);
                }
            }
        }

        /// <summary>
        /// While mIsAnimating is set, the value is taken as it is. Otherwise each call moves only a
        /// tenth of the way: from 100, an input of 200 gives 110, then 119 on the next such input.
        /// </summary>
        public override void SetInputValue(float pInputValue)
        {
            mPreviousValue = CurrentInputValue;
            if (mIsAnimating)
            {
                CurrentInputValue =  pInputValue;
            }
            else
            {
                CurrentInputValue = (mPreviousValue * 9 + pInputValue * 1) / 10;
            }
            // The fraction is not clamped. With an input range of 0 to 8000, an input of 2000
            // gives 0.25, while inputs outside the range give fractions below 0 or above 1 and
            // turn the needle past its 0 to 270 degree sweep.
            mDisplayFraction = (CurrentInputValue - mMinInputValue) / (mMaxInputValue - mMinInputValue);
            // With a display range of 0 to 8, a fraction of 0.25 gives 2; because the span is
            // absolute, a reversed range still counts upward from mMinValue.
            CurrentValue = mMinValue + mDisplayFraction * Math.Abs(mMaxValue - mMinValue);

            CurrentValue = Truncate(CurrentValue,2);
            // Listeners hear only about changes in the truncated value, so small moves that
            // truncate to the same value raise no event.
            if (CurrentValue != LastValue)
            {
                LastValue = CurrentValue;
                OnValueUpdateEvent(Key, CurrentValue);
            }
        }

        /// <summary>
        /// Cuts toward zero rather than rounding: with two digits, 2.3456 gives 2.34 and -1.239
        /// gives -1.23.
        /// </summary>
        private static float Truncate(float pValue, int pDigits)
        {
            double pow = Math.Pow(10, pDigits);
            double Result = Math.Truncate(pow * pValue) / pow;
            return (float)Result;

        }

        public override void ResetToDefault()
        {
            //if I want to only reset if value is not default
            mIsFirstValue = true;
            // mIsFirstValue is reset even when no animation starts, so the next update animates
            // from DefaultValue again.
            if (CurrentInputValue != DefaultValue && !mIsAnimating)
            {
                mAnimator.FromValue = CurrentInputValue;
                mAnimator.ToValue = DefaultValue;
                mAnimator.Start();
            }
        }

        #region Animation

        private void BeginEvent()
        {
            mIsAnimating = true;
        }

        private void EndEvent()
        {
            mIsAnimating = false;
        }

        #endregion

        public override void Paint(Graphics g)
        {
            Matrix itm = new Matrix();
            itm.Translate(this.Location.X, this.Location.Y);
            g.Transform = itm;

            if (mDrawPicture)
            {
                // The dial centre is the middle of Size, and the digits, dots and needle are all
                // placed relative to it.
                Point c = new Point(this.Size.Width / 2, this.Size.Height / 2);

                //setup clipping path
                GraphicsPath p = new GraphicsPath();
                // Everything drawn below is clipped to the ellipse that fits inside the scaled
                // background.
                p.AddEllipse(0, 0, mBackgroundImage.Width, mBackgroundImage.Height);
                Region r = new Region(p);
                g.SetClip(r, CombineMode.Replace);
                r.Dispose();
                p.Dispose();

                g.CompositingQuality = CompositingQuality.HighQuality;

                if (mShowAlternateBackground)
                {
                    g.DrawImageUnscaled(mAlternateBackgroundImage, 0, 0);
                }
                else
                {
                    g.FillRectangle(mBackgroundBrush, 0,0, mBackgroundImage.Width, mBackgroundImage.Height);
                }

                if (DrawDigits)
                {
                    // The digits sit at an offset from the centre set by fixed fractions of the
                    // size; a custom value uses a different offset.
                    Point digitLocation = new Point(c.X + (int)(this.Size.Width / 7.5), c.Y + (int)(Size.Height / 6.3));
                    if (UseCustomDigitValue)
                    {
                        digitLocation = new Point(c.X + (int)(this.Size.Width / 10.0), c.Y + (int)(Size.Height / 5.5));
                    }
                    // CurrentValue 2.34 with multiplier 5 gives 11.7, which the format below
                    // rounds to 012; a custom value of 4.56 gives 45.6, shown as 046.
                    double digitValue = CurrentValue * mDigitMultiplier;
                    if (UseCustomDigitValue)
                    {
                        digitValue = mCustomDigitValue * 10;
                    }
                    // The readout shows 0 to 999; a value outside that range is shown at the
                    // nearer end, so the text always has three digits.
                    string strDigit = String.Format("{000:000}", Math.Max(0, Math.Min(999, digitValue)));

                    //do first digit
                    int d1 = int.Parse(strDigit.Substring(0,1));
                    // Each digit is read back from the three-character text, so it always indexes
                    // 0 to 9 in mDigitImages.
                    System.Drawing.Image imgD1 = mDigitImages[d1];
                    g.DrawImageUnscaled(imgD1, digitLocation.X, digitLocation.Y);

                    //do second digit
                    int d2 = int.Parse(strDigit.Substring(1,1));
                    System.Drawing.Image imgD2 = mDigitImages[d2];
                    // Every x offset uses the width of the first digit image, which holds because
                    // Resize fits all digits into one box; the dot is drawn at the second digit's
                    // x.
                    g.DrawImageUnscaled(imgD2, digitLocation.X + imgD1.Width, digitLocation.Y);

                    //do dot
                    g.DrawImageUnscaled(mDotImage, digitLocation.X + imgD1.Width, digitLocation.Y);

                    //do third digit
                    int d3 = int.Parse(strDigit.Substring(2,1));
                    System.Drawing.Image imgD3 = mDigitImages[d3];
                    g.DrawImageUnscaled(imgD3, digitLocation.X + 2 * imgD1.Width, digitLocation.Y);
                }

                if (DrawRPMDots)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    // The dots sit a scaled distance beyond the needle's length from the centre;
                    // mSizePercentage here is the factor left by the last ResizeImage call in
                    // Resize.
                    float ht = mNeedleImage.Size.Height + (40 * mSizePercentage);
                    float dotWidth = 15 * mSizePercentage;

                    // Marker values are mapped against a fixed range of 0 to 8000, not the gauge's
                    // input range: 6000 gives 0.75 and a rotation of 292.5 degrees.
                    float fractMinDot = (mMinRPMDot - 0) / (8000 - 0);
                    float fractMaxDot = (mMaxRPMDot - 0) / (8000 - 0);

                    // The dot lies on the x axis, so the extra 90 degrees turns it onto the +y
                    // direction the needle points along at rotation 0; both then share the same 0
                    // to 270 degree sweep.
                    float minRotation = (((fractMinDot * 270) + 90));
                    float maxRotation = (((fractMaxDot * 270) + 90));

                    Point rLocation = new Point(0, (int)(-dotWidth / 2));

                    //minimum
                    itm.Translate(c.X, c.Y);
                    g.Transform = itm;
                    g.RotateTransform(minRotation);
                    g.DrawEllipse(Pens.Red, ht, rLocation.Y, dotWidth, dotWidth);
                    g.FillEllipse(Brushes.Red, ht, rLocation.Y, dotWidth, dotWidth);
                    g.RotateTransform(-minRotation);
                    itm.Translate(-c.X, -c.Y);
                    g.Transform = itm;

                    //maximum
                    itm.Translate(c.X, c.Y);
                    g.Transform = itm;
                    g.RotateTransform(maxRotation);
                    g.DrawEllipse(Pens.Red, ht, rLocation.Y, dotWidth, dotWidth);
                    g.FillEllipse(Brushes.Red, ht, rLocation.Y, dotWidth, dotWidth);
                    g.RotateTransform(-maxRotation);
                    itm.Translate(-c.X, -c.Y);
                    g.Transform = itm;
                }

                // The needle image hangs down from the centre with its top edge centred on it, so
                // it turns about the centre by the display fraction times 270 degrees.
                Point needleLocation = new Point(-mNeedleImage.Size.Width / 2, 0);
                itm.Translate(c.X, c.Y);
                g.Transform = itm;
                float rotation = mDisplayFraction * 270;
                g.RotateTransform(rotation);
                g.DrawImageUnscaled(mNeedleImage, needleLocation.X, needleLocation.Y);
                g.RotateTransform(-rotation);
                itm.Translate(-c.X, -c.Y);
                g.Transform = itm;
            }
            else
            {
                // Without the picture, the gauge shows its name and its value to one decimal,
                // centred in its rectangle.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                Font f = new Font("Sans Serif", 24, FontStyle.Bold);
                StringFormat s = new StringFormat();
                s.Alignment = StringAlignment.Center;
                s.LineAlignment = StringAlignment.Center;
             
                string output = Name + "\n" + string.Format("{0:0.0}",CurrentValue);
                g.DrawString(output, f, Brushes.White, new RectangleF(0,0, Size.Width, Size.Height), s);
                f.Dispose();
            }

            // Undoing the location translation leaves g with an identity transform and no clip for
            // the next item painted.
            itm.Translate(-this.Location.X, -this.Location.Y);
            g.Transform = itm;
            itm.Dispose();
            g.ResetClip();
        }
    }
}
