/*
 * Reads one of two ignition timings from a device as a state machine driven by received
 * characters. ReadCurve picks the definition for ID 1 or 2, clears its curves, attaches
 * OnCharacterReceivedEvent and sends the first read command. Each reply is collected until the
 * echoed command and a following space have arrived; the hex value before the space is stored and
 * the next command is sent. The order is start vacuum RPM, max RPM, the advance curve's points,
 * then the vacuum curve's points. The read ends by detaching the handler and raising
 * IgnitionTimingReadEvent, or IgnitionTimingReadingFailedEvent when a value cannot be parsed. All
 * progress lives in instance fields that ReadCurve resets.
 */
using System;
using System.Collections.Generic;
using FTD2XX_NET;

namespace _cynoza
{
    public class CurveReaderWriter
    {
        /// <summary>
        /// Raised once both curves are read; the argument is the definition object itself, filled
        /// in place.
        /// </summary>
        public delegate void IgnitionTimingRead(IgnitionTiming pIgnitionTiming);

        public event IgnitionTimingRead IgnitionTimingReadEvent;

        /// <summary>
        /// Raised without arguments when a reply cannot be parsed as hex before both curves are
        /// done.
        /// </summary>
        public delegate void IgnitionTimingReadingFailed();

        public event IgnitionTimingReadingFailed IgnitionTimingReadingFailedEvent;

        /// <summary>
        /// Built once by InitCurves; ReadCurve reuses these objects instead of creating new ones.
        /// </summary>
        private List<IgnitionTiming> mIgnitionTimingDefinitions = new List<IgnitionTiming>();

        public List<IgnitionTiming> IgnitionTimingDefinitions
        {
            get { return mIgnitionTimingDefinitions; }
        }

        public static int OFFSET_ROM_CURVE1 = 0;
        public static int OFFSET_ROM_CURVE2 = 16;

        DeviceConnection mDeviceConnection;
        
        int mRequestCurveID;

        private List<IgnitionTiming> mIgnitionTimings = new List<IgnitionTiming>();

        IgnitionTiming mReadIgnitionTiming;
        /// <summary>
        /// Phase flags checked in this order: start vacuum RPM, then max RPM, then points. Because
        /// the first has priority, ReadCurve only needs to set it.
        /// </summary>
        bool mReadingMaxRPM;
        bool mReadingStartVacuumRPM;
        bool mReadingPoints;
        Curve mReadCurve;
        /// <summary>
        /// Counts finished curves in the current read: 1 switches the read to the vacuum curve, 2
        /// ends it.
        /// </summary>
        int mNrCurvesRead;
        CurvePoint mReadPoint;

        /// <summary>
        /// Compared with RPM after scaling by 50, so an advance curve ends at a raw reply of 160.
        /// </summary>
        static int RPM_STOP_READING = 8000;

        /// <summary>
        /// Compared with the vacuum value as received, unscaled.
        /// </summary>
        static int VAC_STOP_READING = 200;

        /// <summary>
        /// Ends a curve at this many points when no stop value has come; from field 2 that covers
        /// fields 2 to 21.
        /// </summary>
        static int MAX_NR_POINTS = 10;

        /// <summary>
        /// Field index of the current request; even fields hold a point's RPM or vacuum, odd fields
        /// its degrees.
        /// </summary>
        int mReadPointIndex;

        /// <summary>
        /// Characters received since the current command was sent, including the device's echo of
        /// that command.
        /// </summary>
        string mReceivedData = "";

        bool mReceivedCommandEcho = false;

        string mCurrentCommand = "";

        /// <summary>
        /// The received text after the echoed command is removed; its first space-separated token
        /// is the value.
        /// </summary>
        string mCurrentData = "";
        
        public CurveReaderWriter(DeviceConnection pDeviceConnection)
        {
            mDeviceConnection = pDeviceConnection;
            InitCurves();
        }

        private void InitCurves()
        {
            IgnitionTimingDefinitions.Clear();
            // Advance curves read from the timing's own row and vacuum curves from two rows on,
            // both from field 2; the start vacuum RPM and max RPM come from the row between.
            Curve advancePart1 = new Curve(Curve.CurveType.ADVANCE, OFFSET_ROM_CURVE1, 2);
            Curve vacuumPart1 = new Curve(Curve.CurveType.VACUUM, OFFSET_ROM_CURVE1 + 2, 2);
            Curve advancePart2 = new Curve(Curve.CurveType.ADVANCE, OFFSET_ROM_CURVE2, 2);
            Curve vacuumPart2 = new Curve(Curve.CurveType.VACUUM, OFFSET_ROM_CURVE2 + 2, 2);
            IgnitionTiming ignitionTiming1 = new IgnitionTiming(1, OFFSET_ROM_CURVE1, advancePart1, vacuumPart1);
            IgnitionTiming ignitionTiming2 = new IgnitionTiming(2, OFFSET_ROM_CURVE2, advancePart2, vacuumPart2);
            IgnitionTimingDefinitions.Add(ignitionTiming1);
            IgnitionTimingDefinitions.Add(ignitionTiming2);
        }

        public void ReadCurve(int pID)
        {
            mIgnitionTimings.Clear();
            mRequestCurveID = pID;

            
            // Attached before the first write so no reply character is missed; each call adds a
            // handler, which only the end of a read, a parse failure or CancelReading removes.
            mDeviceConnection.CharacterReceivedEvent += new DeviceConnection.CharacterReceived(OnCharacterReceivedEvent);
            IgnitionTiming ignitionTimingDef = null;
            // An ID other than 1 or 2 leaves ignitionTimingDef null, and reading OffsetROM below
            // then throws NullReferenceException with the handler already attached.
            if (mRequestCurveID == 1)
            {
                ignitionTimingDef = IgnitionTimingDefinitions[0];
                // The lists are cleared in place, so every read of this ID hands the same object
                // to the read event.
                ignitionTimingDef.AdvanceCurve.Points.Clear();
                ignitionTimingDef.VacuumCurve.Points.Clear();
                mIgnitionTimings.Add(ignitionTimingDef);
            }
            if (mRequestCurveID == 2)
            {
                ignitionTimingDef = IgnitionTimingDefinitions[1];
                ignitionTimingDef.AdvanceCurve.Points.Clear();
                ignitionTimingDef.VacuumCurve.Points.Clear();
                mIgnitionTimings.Add(ignitionTimingDef);
            }

            mReadIgnitionTiming = ignitionTimingDef;

            // mReadingMaxRPM and mReadingPoints are not reset here, but the start vacuum flag set
            // below is checked before them.
            mReceivedCommandEcho = false;
            mReceivedData = "";
            mCurrentCommand = "";
            mCurrentData = "";
            mNrCurvesRead = 0;

            mReadingStartVacuumRPM = true;
            // First request is field 14 of the row after the timing's offset; offset 16 gives
            // "11E@".
            mCurrentCommand = GetReadCommand(mReadIgnitionTiming.OffsetROM + 1, 14);
            mDeviceConnection.Write(mCurrentCommand+"\n");
        }

        public void CancelReading()
        {
            // A new delegate for the same instance method compares equal, so this detaches the
            // handler; the read state stays as it is until the next ReadCurve resets it.
            mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(OnCharacterReceivedEvent);
        }

        private void OnCharacterReceivedEvent(string pChar)
        {
            mReceivedData += pChar;
            
            // Until the whole echoed command has arrived, characters only accumulate; after that
            // each character recomputes mCurrentData as the buffer with the command text removed.
            if (mReceivedData.Contains(mCurrentCommand))
            {
                mReceivedCommandEcho = true;
                mCurrentData = mReceivedData.Replace(mCurrentCommand, "");
            }

            if (mReceivedCommandEcho)
            {
                if (mReadingStartVacuumRPM)
                {
                    // A space marks the end of the value; a reply "1E " parses to 30 and gives
                    // StartVacuumRPM 1500.
                    if (mCurrentData.Contains(" ")) 
                    {
                        mReceivedCommandEcho = false;
                        string value = mCurrentData.Substring(0, mCurrentData.IndexOf(' '));
                        
                        int valueInt;
                        try
                        {
                            valueInt = Convert.ToInt32(value, 16);
                        }
                        catch (Exception)
                        {
                            // A reply that is not hex fails the read, as for the points below.
                            mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(OnCharacterReceivedEvent);
                            InvokeIgnitionTimingReadingFailedEvent();
                            return;
                        }
                        mReadIgnitionTiming.StartVacuumRPM = valueInt * 50;

                        mReadingStartVacuumRPM = false;
                        mReceivedData = "";
                        mCurrentCommand = "";
                        mCurrentData = "";
                        mReadingMaxRPM = true;

                        // Field 15 of the same row holds the max RPM.
                        mCurrentCommand = GetReadCommand(mReadIgnitionTiming.OffsetROM + 1, 15);
                        mDeviceConnection.Write(mCurrentCommand + "\n");

                        return;
                    }
                }
                else if (mReadingMaxRPM)
                {
                    if (mCurrentData.Contains(" "))
                    {
                        mReceivedCommandEcho = false;
                        string value = mCurrentData.Substring(0, mCurrentData.IndexOf(' '));
                        
                        int valueInt;
                        try
                        {
                            valueInt = Convert.ToInt32(value, 16);
                        }
                        catch (Exception)
                        {
                            mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(OnCharacterReceivedEvent);
                            InvokeIgnitionTimingReadingFailedEvent();
                            return;
                        }
                        mReadIgnitionTiming.MaxRPM = valueInt * 50;

                        mReadingMaxRPM = false;
                        mReceivedData = "";
                        mCurrentCommand = "";
                        mCurrentData = "";
                        mReadingPoints = true;
                        mReadCurve = mReadIgnitionTiming.AdvanceCurve;
                        // The first point gets Index 0; each later point takes the previous Index
                        // plus one.
                        mReadPoint = new CurvePoint(0);

                        mReadPointIndex = mReadCurve.FirstPointIndex;

                        // For timing 1's advance curve this requests field 2 of row 0, "002@".
                        mCurrentCommand = GetReadCommand(mReadCurve.OffsetRom, mReadPointIndex);
                        mDeviceConnection.Write(mCurrentCommand + "\n");

                        return;
                    }
                }
                else if (mReadingPoints)
                {
                    bool pointsCompleted = false;
                    if (mCurrentData.Contains(" "))
                    {
                        mReceivedCommandEcho = false;
                        string value = mCurrentData.Substring(0, mCurrentData.IndexOf(' '));

                        try
                        {
                            int valueInt = Convert.ToInt32(value, 16);
                            // Even fields hold the point's key: advance RPM scaled by 50, vacuum
                            // taken as received.
                            if (mReadPointIndex % 2 == 0)
                            {
                                if (mReadCurve.Type == Curve.CurveType.ADVANCE)
                                {
                                    mReadPoint.RPM = valueInt * 50;
                                }
                                else if (mReadCurve.Type == Curve.CurveType.VACUUM)
                                {
                                    mReadPoint.Vacuum = valueInt;
                                }
                            }
                            else if (mReadPointIndex % 2 == 1)
                            {
                                // Odd fields complete a point: degrees are the raw value times
                                // 0.2, so 25 gives 5.0, negated to -5.0 when the point's vacuum
                                // exceeds 100. Advance points keep vacuum 0, so theirs are never
                                // negated.
                                mReadPoint.Degrees = valueInt * 0.2;
                                if (mReadPoint.Vacuum > 100)
                                {
                                    mReadPoint.Degrees = -mReadPoint.Degrees;
                                }
                                // AddPoint appends without sorting, so points keep the device's
                                // field order and the Index set here.
                                mReadCurve.AddPoint(mReadPoint);
                                // Stop checks run only after a whole point: RPM 8000 ends an
                                // advance curve, vacuum 200 ends a vacuum curve, and MAX_NR_POINTS
                                // ends either.
                                if ((mReadCurve.Type == Curve.CurveType.ADVANCE) && (mReadPoint.RPM == RPM_STOP_READING))
                                {
                                    pointsCompleted = true;
                                }
                                else if ((mReadCurve.Type == Curve.CurveType.VACUUM) && (mReadPoint.Vacuum == VAC_STOP_READING))
                                {
                                    pointsCompleted = true;
                                }
                                else if (mReadCurve.Points.Count == MAX_NR_POINTS)
                                {
                                    pointsCompleted = true;
                                }
                                else
                                {
                                    mReadPoint = new CurvePoint(mReadPoint.Index + 1);
                                }
                            }

                            if (!pointsCompleted)
                            {
                                // Next field; past 15, GetReadCommand moves to the following row.
                                mReadPointIndex++;
                                mCurrentCommand = GetReadCommand(mReadCurve.OffsetRom, mReadPointIndex);

                                mReceivedData = "";
                                mCurrentData = "";

                                mDeviceConnection.Write(mCurrentCommand + "\n");
                            }
                            else
                            {
                                mNrCurvesRead++;
                                // After the advance curve, the same field sequence starts over on
                                // the vacuum curve from its first field.
                                if (mNrCurvesRead < 2)
                                {
                                    mReadCurve = mReadIgnitionTiming.VacuumCurve;
                                    mReadPoint = new CurvePoint(0);

                                    mReceivedData = "";
                                    mCurrentData = "";

                                    mReadPointIndex = mReadCurve.FirstPointIndex;
                                    mCurrentCommand = GetReadCommand(mReadCurve.OffsetRom, mReadPointIndex);
                                    mDeviceConnection.Write(mCurrentCommand + "\n");
                                }
                                else
                                {
                                    // The handler is detached before the event is raised, so a
                                    // listener that starts a new read does not leave two handlers
                                    // attached.
                                    mReadIgnitionTiming.Print();
                                    mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(OnCharacterReceivedEvent);
                                    InvokeIgnitionTimingReadEvent(mReadIgnitionTiming);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A reply that is not hex makes Convert.ToInt32 throw. Detaching stops
                            // further replies being parsed for this read. A read that has ended with
                            // both curves is not failed by a listener's exception.
                            mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(OnCharacterReceivedEvent);
                            if (mNrCurvesRead < 2)
                            {
                                InvokeIgnitionTimingReadingFailedEvent();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the row as two hex digits, the field as one hex digit, then "@". A field past 15
        /// moves to the next row: (2, 17) gives "031@" and (1, 14) gives "01E@". Fields must stay
        /// below 32 to remain one digit.
        /// </summary>
        private string GetReadCommand(int pOffsetROM, int pFieldIndex)
        {
            int field = pFieldIndex;

            int row = pOffsetROM;
            if (pFieldIndex > 15)
            {
                field -= 16;
                row++;
            }

            // {0:X} gives uppercase hex without padding; PadLeft widens rows below 16 to two
            // digits and leaves wider rows as they are.
            string firstPart = string.Format("{0:X}", row);
            firstPart = firstPart.PadLeft(2, '0');
            string secondPart = string.Format("{0:X}", field);
            return firstPart + secondPart + "@";
        }
    
        private void InvokeIgnitionTimingReadEvent(IgnitionTiming pIgnitionTiming)
        {
            // Skips raising when no listener is attached.
            if (IgnitionTimingReadEvent != null)
            {
                IgnitionTimingReadEvent(pIgnitionTiming);
            }
        }

        private void InvokeIgnitionTimingReadingFailedEvent()
        {
            if (IgnitionTimingReadingFailedEvent != null)
            {
                IgnitionTimingReadingFailedEvent();
            }
        }
    }
}
