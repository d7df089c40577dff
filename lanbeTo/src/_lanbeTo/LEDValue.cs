/*
 * Shows a pair of indicator lights, E and L, whose on and off states are packed into one two-bit
 * value. Hex data sets the value directly, with no smoothing or animation. Paint picks an on or
 * off image for each light and draws both at their own absolute locations. Scaled images are
 * rebuilt from the loaded images the constructor keeps.
 */
using System.Drawing.Drawing2D;
using System.Drawing;
using _cynoza;

namespace _lanbeTo
{
    public class LEDValue : ModelValue
    {
        System.Drawing.Image mFileLightEon;
        System.Drawing.Image mFileLightEoff;
        System.Drawing.Image mFileLightLon;
        System.Drawing.Image mFileLightLoff;

        System.Drawing.Image mLightEon;
        System.Drawing.Image mLightEoff;
        System.Drawing.Image mLightLon;
        System.Drawing.Image mLightLoff;

        Point mELocationOffset;
        Point mLLocationOffset;
        Point mLocationE;
        Point mLocationL;


        int mGap = 20;
        int mDefaultGap = 20;

        /// <summary>
        /// Leaves every image null, so Paint and Resize depend on the images set by the full
        /// constructor.
        /// </summary>
        public LEDValue()
        { }

        public LEDValue(int pKey, string pName, Point pLocationE, Point pLocationL, Size pSize, float pDefaultValue,
            System.Drawing.Image pLightEon, System.Drawing.Image pLightEoff, System.Drawing.Image pLightLon, System.Drawing.Image pLightLoff) :
            base(pKey, pName, pLocationE, pSize, pDefaultValue)
        {
            mLocationE = pLocationE;
            mLocationL = pLocationL;

            mFileLightEon = pLightEon;
            mFileLightEoff = pLightEoff;
            mFileLightLon = pLightLon;
            mFileLightLoff = pLightLoff;

            // Only the E-on image is fitted to Size; the other three are fitted to the E-off file
            // size times base.SizePercentage.
            mLightEon = ImageUtil.ResizeImage(mFileLightEon, Size, ref mSizePercentage);
            int w = (int)(mFileLightEoff.Size.Width * base.SizePercentage);
            int h = (int)(mFileLightEoff.Size.Height * base.SizePercentage);
            // The gap scales by the same factor: with 0.5, the default of 20 becomes 10.
            mGap = (int)(mDefaultGap* base.SizePercentage);
            mLightEoff = ImageUtil.ResizeImage(mFileLightEoff, new Size(w, h), ref mSizePercentage);
            mLightLoff = ImageUtil.ResizeImage(mFileLightLoff, new Size(w, h), ref mSizePercentage);
            mLightLon = ImageUtil.ResizeImage(mFileLightLon, new Size(w, h), ref mSizePercentage);

            // E sits left of a reference point by its width plus half the gap, and L sits right of
            // it by half the gap; both are centred vertically.
            mELocationOffset = new Point(-(mLightEoff.Size.Width + mGap / 2), -mLightEoff.Size.Height / 2);
            mLLocationOffset = new Point((mGap / 2), -mLightLoff.Size.Height / 2);
        }

        public override void Resize(Size pNewSize)
        {
            this.Size = pNewSize;
            mLightEon = ImageUtil.ResizeImage(mFileLightEon, Size, ref mSizePercentage);
            // As in the constructor, the other three images are sized from the "off" image.
            int w = (int)(mFileLightEoff.Size.Width * base.SizePercentage);
            int h = (int)(mFileLightEoff.Size.Height * base.SizePercentage);
            mLightEoff = ImageUtil.ResizeImage(mFileLightEoff, new Size(w, h), ref mSizePercentage);
            mLightLoff = ImageUtil.ResizeImage(mFileLightLoff, new Size(w, h), ref mSizePercentage);
            mLightLon = ImageUtil.ResizeImage(mFileLightLon, new Size(w, h), ref mSizePercentage);

        }

        #region Properties
        public Point LocationE
        {
            get { return mLocationE; }
            set { mLocationE = value; }
        }

        public Point LocationL
        {
            get { return mLocationL; }
            set { mLocationL = value; }
        }
        #endregion

        public override void DataUpdate(string pData)
        {
            // The data is hex: "3" turns both lights on, "2" only E and "1" only L.
            SetInputValue(int.Parse(pData, System.Globalization.NumberStyles.HexNumber));
        }

        public override void ResetToDefault()
        {
            SetInputValue(DefaultValue);
        }

        /// <summary>
        /// Copies the input straight into CurrentValue and LastValue and raises the event on every
        /// call, even when the value has not changed.
        /// </summary>
        public override void SetInputValue(float pValue)
        {
            this.CurrentInputValue = pValue;
            this.CurrentValue = this.CurrentInputValue;
            this.LastValue = this.CurrentValue;
            OnValueUpdateEvent(Key, this.CurrentValue);
        }

        public override void Paint(Graphics g)
        {
            Image imgE = mLightEoff;
            Image imgL = mLightLoff;
            // The value 2 drives E and the value 1 drives L, so 3 lights both; any value other
            // than 0 to 3 shows both lights off.
            if (CurrentValue == 0)
            {
                imgE = mLightEoff;
                imgL = mLightLoff;
            }
            else if (CurrentValue == 1)
            {
                imgE = mLightEoff;
                imgL = mLightLon;
            }
            else if (CurrentValue == 2)
            {
                imgE = mLightEon;
                imgL = mLightLoff;
            }
            else if (CurrentValue == 3)
            {
                imgE = mLightEon;
                imgL = mLightLon;
            }

            g.CompositingQuality = CompositingQuality.HighQuality;

            // Each light gets its own matrix translated to its absolute location, so the two
            // positions are not added together.
            Matrix itm = new Matrix();
            itm.Translate(mLocationE.X, mLocationE.Y);
            g.Transform = itm;
            g.DrawImageUnscaled(imgE, 0, 0);
            //reset
            itm.Translate(-mLocationE.X, -mLocationE.Y);

            Matrix itm2 = new Matrix();
            itm2.Translate(mLocationL.X, mLocationL.Y);
            g.Transform = itm2;
            g.DrawImageUnscaled(imgL, 0, 0);
            //reset
            itm2.Translate(-mLocationL.X, -mLocationL.Y);
            // g ends with itm2 translated back to an identity transform, ready for whatever is
            // painted next.
            g.Transform = itm2;
            itm.Dispose();
            itm2.Dispose();

        }
    }

}
