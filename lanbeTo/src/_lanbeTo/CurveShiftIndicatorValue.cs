/*
 * Treats values 2 and 3 as lamp on and values 1 and 3 as tuning, and chooses between two curve
 * image sets by a curve number of 1 or 2. DataUpdate splits a hex string into a curve number and a
 * value and passes the value to SetInputValue, which starts or stops a 100 ms timer when the value
 * changes. The timer's Elapsed steps through the scaled frame lists and raises the update event
 * for each new frame. Resize rebuilds those lists under a lock on mCurve1TuneImages that Elapsed
 * also takes. Resize has to run before Paint or StartAnimation, since only Resize fills the scaled
 * images and frames.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Timers;
using System.Collections.Generic;
using _cynoza;

namespace _lanbeTo
{
    // this class shows a lamp and the active curve on given positions,
    // the curve image is animated while tuning.
    public class CurveShiftIndicatorValue : ModelValue
    {
        /// <summary>
        /// Space between lamp and curve; the constructor scales mDefaultGap by SizePercentage into
        /// it, e.g. 20 at a factor of 1.5 gives 30.
        /// </summary>
        private int mGap = 20;
        private int mDefaultGap = 20;
        /// <summary>
        /// Source images as passed in; they are kept as they are so that each Resize scales from
        /// them afresh.
        /// </summary>
        private Image mFileLightSon;
        private Image mFileLightSoff;
        /// <summary>
        /// Scaled copies made by Resize and disposed by the next Resize; they are null until the
        /// first Resize, and Paint skips a null lamp or curve.
        /// </summary>
        private Image mLightSon;
        private Image mLightSoff;
        private Image mFileCurve1;
        private Image mFileCurve2;
        private Image mNormalCurve1;
        private Image mNormalCurve2;

        /// <summary>
        /// Still curve drawn when not tuning, pointing at mNormalCurve1 or mNormalCurve2; while
        /// tuning, Paint draws mTuneCurve, the current animation frame, instead.
        /// </summary>
        private Image mNormalCurve;
        private Image mTuneCurve;

        /// <summary>
        /// The lamp sits left of a centre point by its width plus half the gap and the curve right
        /// of it by half the gap, both raised by half the lamp height; a 40 by 30 lamp with gap 20
        /// gives (-50, -15) and (10, -15).
        /// </summary>
        private Point mLightSLocationOffset;
        private Point mCurveLocationOffset;

        /// <summary>
        /// Top-left corners that Paint translates to before drawing the lamp and the curve.
        /// </summary>
        private Point mLocationS;
        private Point mLocationCurve;

        /// <summary>
        /// Source frame lists; Resize scales each frame into the lists below.
        /// </summary>
        private List<Image> mFileCurve1TuneImages;
        private List<Image> mFileCurve2TuneImages;
        /// <summary>
        /// Scaled frames owned by this object; mCurve1TuneImages is also the lock object shared by
        /// Resize and Elapsed, so it must stay the same list instance.
        /// </summary>
        private List<Image> mCurve1TuneImages = new List<Image>();
        private List<Image> mCurve2TuneImages = new List<Image>();

        private System.Timers.Timer mAnimationTimer;
        /// <summary>
        /// Index into both frame lists; it wraps at the count of mCurve1TuneImages, so the curve 2
        /// list needs at least as many frames.
        /// </summary>
        private int mAnimationIndex;

        /// <summary>
        /// Curve number 1 or 2; any other number selects no frame and keeps the previous still
        /// curve.
        /// </summary>
        private int mActiveCurve;
        private bool mIsTuning;

        const int WAIT_NR = 5; // wait 5 cycle with first and last image

        /// <summary>
        /// Timer ticks still to skip before the next frame step.
        /// </summary>
        private int mWaitCounter;
        

        public CurveShiftIndicatorValue()
        {
        }

        public CurveShiftIndicatorValue(int pKey,
                                    string pName,
                                    Point pLocationS,
                                    Point pLocationCurve,
                                    Size pSize,
                                    float pDefaultValue,
                                    Image pLightSon,
                                    Image pLightSoff,
                                    Image pCurve1Image,
                                    Image pCurve2Image,
                                    List<Image> pCurve1TuneImages,
                                    List<Image> pCurve2TuneImages)
            : base(pKey, pName,
                   pLocationS, pSize, pDefaultValue)
        {
            mFileLightSon = pLightSon;
            mFileLightSoff = pLightSoff;

            mFileCurve1 = pCurve1Image;
            mFileCurve2 = pCurve2Image;
            mGap = (int)(mDefaultGap * SizePercentage);
            mFileCurve1TuneImages = pCurve1TuneImages;
            mFileCurve2TuneImages = pCurve2TuneImages;

            int lWidth, lHeight;

            // Lamp size at the current scale, used to centre both images around the gap.
            lWidth = (int)(mFileLightSon.Size.Width * SizePercentage);
            lHeight = (int)(mFileLightSon.Size.Height * SizePercentage);

            mLightSLocationOffset = new Point(-(lWidth + (mGap / 2)), -lHeight / 2);
            mCurveLocationOffset = new Point((mGap / 2), -lHeight / 2);
        }

        public override void Resize(Size pNewSize)
        {
            int lWidth, lHeight;

            this.Size = pNewSize;
            // the images of the last size are let go as they are replaced
            if (mLightSon != null)
            {
                // mLightSon stands for the whole set here: after the first Resize all four scaled
                // images exist.
                mLightSon.Dispose();
                mLightSoff.Dispose();
                mNormalCurve1.Dispose();
                mNormalCurve2.Dispose();
            }
            // The lamp is fitted to the new size, and ResizeImage gets mSizePercentage by ref so
            // it can update it; lWidth and lHeight below are read from SizePercentage after this
            // call.
            mLightSon = ImageUtil.ResizeImage(mFileLightSon, Size,
                                             ref mSizePercentage);

            // Every curve image and frame is scaled to this lamp size, so lamp and curve match in
            // size.
            lWidth = (int)(mFileLightSon.Size.Width * SizePercentage);
            lHeight = (int)(mFileLightSon.Size.Height * SizePercentage);

            mLightSoff = ImageUtil.ResizeImage(mFileLightSoff,
                                               new Size(lWidth, lHeight),
                                               ref mSizePercentage);

            mNormalCurve1 = ImageUtil.ResizeImage(mFileCurve1,
                                                  new Size(lWidth, lHeight),
                                                  ref mSizePercentage);

            mNormalCurve2 = ImageUtil.ResizeImage(mFileCurve2,
                                                  new Size(lWidth, lHeight),
                                                  ref mSizePercentage);

            // The still curve goes back to curve 1 here whatever ActiveCurve holds, until
            // ActiveCurve is set again.
            mNormalCurve = mNormalCurve1;

            // the timer thread indexes the tune lists, so it is stopped before they are cleared
            // and refilled, and restarted at frame 0 afterwards. A tick already under way waits
            // for the lock.
            if (mIsTuning)
                StopAnimation();

            lock (mCurve1TuneImages)
            {
                // Old frames are disposed before the lists are cleared, since the lists own them.
                mCurve1TuneImages.ForEach(image => image.Dispose());
                mCurve2TuneImages.ForEach(image => image.Dispose());
                mCurve1TuneImages.Clear();
                mCurve2TuneImages.Clear();

                foreach (Image image in mFileCurve1TuneImages)
                {
                    mCurve1TuneImages.Add(ImageUtil.ResizeImage(image,
                                                      new Size(lWidth, lHeight),
                                                      ref mSizePercentage));
                }

                foreach (Image image in mFileCurve2TuneImages)
                {
                    mCurve2TuneImages.Add(ImageUtil.ResizeImage(image,
                                                      new Size(lWidth, lHeight),
                                                      ref mSizePercentage));
                }
            }

            if (mIsTuning)
                StartAnimation();
        }

        public void StartAnimation()
        {
            // Precondition: the active frame list must hold at least one frame, that is Resize has
            // run with non-empty source lists, or the list indexer throws.
            mAnimationIndex = 0;

            if (mActiveCurve == 1)
                mTuneCurve = mCurve1TuneImages[mAnimationIndex];
            else if (mActiveCurve == 2)
                mTuneCurve = mCurve2TuneImages[mAnimationIndex];

            // A new timer is made on each start; System.Timers.Timer raises Elapsed on a
            // thread-pool thread, not the UI thread.
            mAnimationTimer = new System.Timers.Timer();
            mAnimationTimer.Interval = 100; // next animation step every 100 ms
            mAnimationTimer.Elapsed += new ElapsedEventHandler(Elapsed);
            mAnimationTimer.Start();
            // With the counter at WAIT_NR, frame 0 is shown for six ticks, five skipped and the
            // one that steps on, about 600 ms.
            mWaitCounter = WAIT_NR;
        }

        public void StopAnimation()
        {
            if (mAnimationTimer != null)
            {
                mAnimationTimer.Elapsed -= Elapsed;
                mAnimationTimer.Stop();
                mAnimationTimer.Dispose();
            }
        }

        private void Elapsed(object sender, ElapsedEventArgs e)
        {
            // At 100 ms per tick, frames 0 and 6 each show for six ticks because the counter is
            // reset on reaching them, and every other frame shows for one tick.
            if (mWaitCounter == 0)
            {
                lock (mCurve1TuneImages)
                {
                    mAnimationIndex++;

                    // With 8 frames, index 7 steps to 8, which equals the count and wraps to 0.
                    if (mAnimationIndex == mCurve1TuneImages.Count)
                    {
                        mAnimationIndex = 0;
                    }

                    if (mActiveCurve == 1)
                        mTuneCurve = mCurve1TuneImages[mAnimationIndex];
                    if (mActiveCurve == 2)
                        mTuneCurve = mCurve2TuneImages[mAnimationIndex];
                }

                // Raised only on a frame step, not on skipped ticks, and from the timer thread,
                // with the unchanged value.
                OnValueUpdateEvent(Key, CurrentValue);

                if (mAnimationIndex == 6 || mAnimationIndex == 0) // last image
                {
                    mWaitCounter = WAIT_NR; // aditional wait for first and last active curve
                }
            }
            else
            {
                mWaitCounter--;
            }
        }

        #region Public properties

        public Point LocationS
        {
            get { return mLocationS; }
            set { mLocationS = value; }
        }

        public Point LocationCurve
        {
            get { return mLocationCurve; }
            set { mLocationCurve = value; }
        }

        public int ActiveCurve
        {
            get { return mActiveCurve; }
            set
            {
                mActiveCurve = value;

                // Only the still curve is switched; while tuning, the new curve's frames appear
                // from the next frame step.
                if (mActiveCurve == 1)
                    mNormalCurve = mNormalCurve1;
                if (mActiveCurve == 2)
                    mNormalCurve = mNormalCurve2;
            }
        }

        #endregion
        #region Public methods

        // extracts the active curve and the CurrentValue from the data string.
        public override void DataUpdate(string pData)
        {
            // The value is read as hex from the second character on, and the curve from the first
            // character: "13" gives curve 1 and value 3, lamp on and tuning, and "20" gives curve
            // 2 and value 0. The string needs at least two hex digits, or Parse throws.
            float result = Int32.Parse(pData.Substring(1),
                                              System.Globalization.NumberStyles.HexNumber);

            int curve = Int32.Parse(pData.Substring(0, 1),
                                              System.Globalization.NumberStyles.HexNumber);

            if(curve != this.ActiveCurve)
            {
                this.ActiveCurve = curve;
            }
            SetInputValue(result);
        }
        // resets the value to its default value on manual timeout.
        public override void ResetToDefault()
        {
            SetInputValue(DefaultValue);
        }

        // overrides the current input value
        public override void SetInputValue(float pValue)
        {
            CurrentInputValue = pValue;
            CurrentValue = CurrentInputValue;

            // Only a change of value starts or stops the animation and raises the event; repeating
            // the same value does nothing.
            if (CurrentValue != LastValue)
            {
                LastValue = CurrentValue;

                // The mIsTuning check keeps a move from 1 to 3 from starting a second timer.
                if (pValue == 1 || pValue == 3)
                {
                    if (!mIsTuning)
                    {
                        mIsTuning = true;
                        StartAnimation();
                    }
                }
                // A value outside 0 to 3 leaves the tuning state as it was.
                if (pValue == 0 || pValue == 2)
                {
                    if (mIsTuning)
                    {
                        mIsTuning = false;
                        StopAnimation();
                    }
                }
                
                OnValueUpdateEvent(Key, CurrentValue);
            }
        }

        // draws the lamp and the curve image
        public override void Paint(Graphics pG)
        {
            // The lamp is off unless the value is 2 or 3; any other value falls back to off.
            Image lLampImage = mLightSoff;
            Image lCurveImage = mNormalCurve;
            if (mIsTuning)
                lCurveImage = mTuneCurve;

            if (CurrentValue == 0 || CurrentValue == 1)
            {
                lLampImage = mLightSoff;
            }
            else if (CurrentValue == 2 || CurrentValue == 3)
            {
                lLampImage = mLightSon;
            }

            pG.CompositingQuality = CompositingQuality.HighQuality;

            // Each image is drawn at the origin of a transform translated to its location, so
            // DrawImageUnscaled puts its top-left corner there.
            Matrix lMatrix = new Matrix();
            lMatrix.Translate(mLocationS.X, mLocationS.Y);
            pG.Transform = lMatrix;

            if (lLampImage != null)
                pG.DrawImageUnscaled(lLampImage, 0, 0);

            lMatrix.Translate(-mLocationS.X, -mLocationS.Y);

            Matrix lMatrixCurve = new Matrix();
            lMatrixCurve.Translate(mLocationCurve.X, mLocationCurve.Y);
            pG.Transform = lMatrixCurve;

            if (lCurveImage != null)
                pG.DrawImageUnscaled(lCurveImage, 0, 0);

            // Translating back by the same amount leaves an identity matrix, which is set on pG so
            // later drawing has no offset.
            lMatrixCurve.Translate(-mLocationCurve.X, -mLocationCurve.Y);
            pG.Transform = lMatrixCurve;
            lMatrix.Dispose();
            lMatrixCurve.Dispose();
        }

        #endregion
    }
}
