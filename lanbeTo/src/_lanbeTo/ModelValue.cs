using System.Drawing;

namespace _lanbeTo
{
    /// <summary>
    /// Base of the dashboard's values: one value with its key, place and size, fed by data from
    /// the device and painted by the dashboard. Subclasses raise OnValueUpdateEvent when what they
    /// show changes.
    /// </summary>
    public abstract class ModelValue
    {
        public ModelValue()
        {
        }

        public ModelValue(int pKey, string pName, Point pLocation, Size pSize, float pDefaultValue)
        {
            mKey = pKey;
            mName = pName;
            mLocation = pLocation;
            mSize = pSize;
            mDefaultValue = pDefaultValue;
            mCurrentInputValue = pDefaultValue;
        }

        /// <summary>
        /// handlers get the key of the value and its new display value.
        /// </summary>
        public delegate void ValueUpdate(int pKey, float pNewValue);
        public event ValueUpdate ValueUpdateEvent;

        #region Properties

        public int Key
        {
            get { return mKey; }
            set { mKey = value; }
        }

        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public Point Location
        {
            get { return mLocation; }
            set { mLocation = value; }
        }

        public Size Size
        {
            get { return mSize; }
            set { mSize = value; }
        }

        public float DefaultValue
        {
            get { return mDefaultValue; }
            set { mDefaultValue = value; }
        }

        public float CurrentValue
        {
            get { return mCurrentValue; }
            set { mCurrentValue = value; }
        }

        public float CurrentInputValue
        {
            get { return mCurrentInputValue; }
            set { mCurrentInputValue = value; }
        }

        public float LastValue
        {
            get { return mLastValue; }
            set { mLastValue = value; }
        }

        /// <summary>
        /// the factor of the last image resize, set through mSizePercentage.
        /// </summary>
        public float SizePercentage
        {
            get { return mSizePercentage; }
        }

        /// <summary>
        /// true paints the picture, false the name and value as text.
        /// </summary>
        public bool DrawPicture
        {
            get { return mDrawPicture; }
            set { mDrawPicture = value; }
        }

        #endregion

        #region Overridable methods

        public abstract void Resize(Size pNewSize);

        // takes the data part of a token from the device
        public abstract void DataUpdate(string pData);

        public virtual void ProcessDataUpdate(float pInputValue)
        {
            SetInputValue(pInputValue);
        }

        public abstract void SetInputValue(float pInputValue);

        public abstract void ResetToDefault();

        public abstract void Paint(Graphics pG);

        #endregion

        #region Protected methods

        // raises the value update event
        protected void OnValueUpdateEvent(int pKey, float pNewValue)
        {
            ValueUpdate ev = ValueUpdateEvent;
            if (ev != null)
                ev(pKey, pNewValue);
        }

        #endregion

        #region Variables

        protected float mSizePercentage = 1.0f;
        protected bool mDrawPicture = true;

        private int mKey;
        private string mName;
        private Point mLocation;
        private Size mSize;
        private float mDefaultValue;
        private float mCurrentValue;
        private float mCurrentInputValue;
        private float mLastValue;

        #endregion
    }
}
