/*
 * Holds one curve point: a degrees value paired with an RPM or a vacuum value, and an Index that
 * Curve rewrites to the point's sorted position.
 */
using System;

namespace _cynoza
{
    public class CurvePoint
    {
        private int mIndex;

        private double mRPM;
        private double mVacuum;
        private double mDegrees;

        /// <summary>
        /// The index given here lasts until a Curve sort renumbers the point.
        /// </summary>
        public CurvePoint(int pIndex)
        {
            mIndex = pIndex;
        }

        public double RPM
        {
            get { return mRPM; }
            set { mRPM = value; }
        }

        public double Vacuum
        {
            get { return mVacuum; }
            set { mVacuum = value; }
        }

        public double Degrees
        {
            get { return mDegrees; }
            set { mDegrees = value; }
        }

        public int Index
        {
            get { return mIndex; }
            set { mIndex = value; }
        }
    }
}
