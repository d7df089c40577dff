/*
 * Holds one ignition timing set: an advance curve and a vacuum curve, plus an ID, a ROM offset and
 * two RPM settings. The caller supplies both curves and they are kept by reference; Clear and
 * Print forward to each of them.
 */
namespace _cynoza
{
	/// <summary>
	/// IgnitionTiming group of curves, one for advance the other for vacuum.
	/// </summary>
	public class IgnitionTiming
	{
		public const int MAX_RPM = 8000;
		public const int MIN_RPM = 3000;
		public const int MAX_VACUUM = 8000;
		public const int MIN_VACUUM = 0;
		
		private int mID;
		private Curve mAdvanceCurve;
		private Curve mVacuumCurve;
		/// <summary>
		/// MaxRPM and StartVacuumRPM start at 0; the constructor does not set them.
		/// </summary>
		private int mMaxRPM;
		private int mStartVacuumRPM;
		/// <summary>
		/// Fixed at construction, since OffsetROM has no setter.
		/// </summary>
		private int mOffsetRom;
		
		public IgnitionTiming(int pID, int pOffsetROM, Curve pAdvanceCurve, Curve pVacuumCurve)
		{
			mID = pID;
			mOffsetRom = pOffsetROM;
			mAdvanceCurve = pAdvanceCurve;
			mVacuumCurve = pVacuumCurve;
		}
		
		public void Clear()
		{
			// Only the points are emptied, so Curve references already taken stay attached.
			mAdvanceCurve.ClearPoints();
			mVacuumCurve.ClearPoints();
		}

		public int ID
		{
			get { return mID; }
			set { mID = value; }
		}
		public Curve AdvanceCurve
		{
			get { return mAdvanceCurve; }
		}
		
		public Curve VacuumCurve
		{
			get { return mVacuumCurve; }
		}

		public int MaxRPM
		{
			get { return mMaxRPM; }
			set { mMaxRPM = value; }
		}

		public int StartVacuumRPM
		{
			get { return mStartVacuumRPM; }
			set { mStartVacuumRPM = value; }
		}

		public int OffsetROM
		{
			get { return mOffsetRom; }
		}

		public static string Indent(int count)
		{
			// Indent(4) gives four spaces.
			return "".PadLeft(count);
		}
		
		public void Print()
		{
			mAdvanceCurve.PrintCurve(2);
			mVacuumCurve.PrintCurve(2);
		}


	}
}
