/*
 * Holds the points of one timing curve, either an advance curve whose points are keyed by RPM or a
 * vacuum curve whose points are keyed by vacuum, together with the ROM row and first field it is
 * read from. InsertRPMPoint, InsertVacuumPoint and the two Remove methods change the list and then
 * re-sort it by the matching key and rewrite each point's Index to its position. AddPoint appends
 * without sorting or renumbering. PrintCurve writes each point as its index, its RPM or vacuum
 * according to the curve type, and its degrees.
 */
using System;
using System.Collections.Generic;

namespace _cynoza
{
    public class Curve
    {
        public const int MAX_NR_POINTS = 10;
        
        public enum CurveType : int
        {
            ADVANCE = 0,
            VACUUM
        }

        /// <summary>
        /// CurveReaderWriter passes this as the row of the read commands for the curve's points.
        /// </summary>
        private int mOffsetROM;
        
        /// <summary>
        /// Field index of the curve's first point; the reader starts here, reading the RPM or
        /// vacuum from even fields and degrees from odd ones.
        /// </summary>
        private int mFirstPointIndex;
                      
        private CurveType mCurveType= CurveType.ADVANCE;

        private List<CurvePoint> mPoints = new List<CurvePoint>();

        public Curve()
        { }

        public Curve(CurveType pCurveType, int pOffsetROM, int pFirstPointIndex)
        {
            Type = pCurveType;
            OffsetRom = pOffsetROM;
            FirstPointIndex = pFirstPointIndex;
        }

        public CurvePoint InsertRPMPoint(double pRPM, double pDegrees)
        {
            // Index 0 is only a placeholder, because UpdatePointsRPM renumbers every point after
            // the add.
            CurvePoint point = new CurvePoint(0);
            point.Degrees = pDegrees;
            point.RPM = pRPM;
            mPoints.Add(point);
            // List.Sort is not stable, so points with equal RPM may end up in either order.
            UpdatePointsRPM();
            return point;
        }

        public CurvePoint InsertVacuumPoint(double pVacuum, double pDegrees)
        {
            CurvePoint point = new CurvePoint(0);
            point.Degrees = pDegrees;
            point.Vacuum = pVacuum;
            mPoints.Add(point);
            UpdatePointsVacuum();
            return point;
        }

        public void RemoveRPMPoint(CurvePoint pPoint)
        {
            // List.Remove does nothing for a point not in the list, and the list is still
            // re-sorted and renumbered.
            mPoints.Remove(pPoint);
            UpdatePointsRPM();
        }

        public void RemoveVacuumPoint(CurvePoint pPoint)
        {
            mPoints.Remove(pPoint);
            UpdatePointsVacuum();
        }
               
        /// <summary>
        /// Sorts ascending by vacuum and sets Index to position; vacuum values 40, 10 and 25 end up
        /// as 10 at index 0, 25 at index 1 and 40 at index 2.
        /// </summary>
        private void UpdatePointsVacuum()
        {
            mPoints.Sort(delegate(CurvePoint p1, CurvePoint p2)
            {
                return p1.Vacuum.CompareTo(p2.Vacuum);
            });
            for (int i = 0; i < mPoints.Count; i++)
            {
                mPoints[i].Index = i;
            }
        }

        private void UpdatePointsRPM()
        {
            mPoints.Sort(delegate(CurvePoint p1, CurvePoint p2)
            {
                return p1.RPM.CompareTo(p2.RPM);
            });
            for (int i = 0; i < mPoints.Count; i++)
            {
                mPoints[i].Index = i;
            }
        }

        public void ClearPoints()
        {
            // Leaves the type, offset and first index as they are.
            mPoints.Clear();
        }

        /// <summary>
        /// Returns the live list, so callers such as the reader can clear or append to it directly,
        /// bypassing sorting.
        /// </summary>
        public List<CurvePoint> Points
        {
            get { return mPoints; }

        }
        
        public int OffsetRom
        {
            get { return mOffsetROM; }
            set { mOffsetROM = value; }
        }

        public int FirstPointIndex
        {
            get { return mFirstPointIndex; }
            set { mFirstPointIndex = value; }
        }

        public CurveType Type
        {
            get { return mCurveType; }
            set { mCurveType = value; }
        }
        
        public void AddPoint(CurvePoint pPoint)
        {
            // No sort or renumbering happens here, so each point keeps the Index the caller gave
            // it.
            Points.Add(pPoint);
        }

        public void PrintCurve(int pIndent)
        {
            foreach (CurvePoint point in mPoints)
            {
                // An advance curve prints RPM as its x value and a vacuum curve prints vacuum.
                double x = mCurveType == CurveType.ADVANCE ? point.RPM : point.Vacuum;
                Console.WriteLine(Indent(pIndent) + point.Index + ": " + x + " " + point.Degrees);
            }
        }
        
        public static string Indent(int count)
        {
            // Gives count spaces; a negative count makes PadLeft throw
            // ArgumentOutOfRangeException.
            return "".PadLeft(count);
        }    
    }
}
