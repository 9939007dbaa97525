/*
 * Holds the figures SummaryResolver.GetSummary derives from a session's non-deleted activities and
 * heart rates, and HintResolver.GetHint reads them to pick one DebriefHint. Times are integer
 * milliseconds from session start, and each Readable property just formats one through
 * ReadableTimeResolver. With no activities every value stays zero or false.
 */
namespace Liveborn.Debrief.Debrief
{
    public class SessionSummary
    {
        public int VentilationPeriods { get; set; }
        public int SuctionPeriods { get; set; }
        public int StimulationPeriods { get; set; }
        /// <summary>
        /// Each First...Start value is 0 when no activity of that type exists, so the hint logic
        /// treats 0 as absent.
        /// </summary>
        public int FirstVentilationStart { get; set; }
        public string FirstVentilationStartSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(FirstVentilationStart);
            }
        }
        /// <summary>
        /// This is the stop of the only ventilation, or else the stop of the first ventilation
        /// followed by a gap over 5 s. For ventilations 10000–20000 and 27000–40000 it is 20000; it
        /// is 0 if no gap qualifies.
        /// </summary>
        public int FirstVentilationPauseStart { get; set; }
        public string FirstVentilationPauseStartSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(FirstVentilationPauseStart);
            }
        }
        public bool CryingBefore60Seconds { get; set; }
        public int SuctionBeforeFirstVentilationDuration { get; set; }
        public string SuctionBeforeFirstVentilationDurationSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(SuctionBeforeFirstVentilationDuration);
            }
        }
        public int StimulationBeforeFirstVentilationDuration { get; set; }
        public string StimulationBeforeFirstVentilationDurationSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(StimulationBeforeFirstVentilationDuration);
            }
        }
        /// <summary>
        /// First ventilation start minus the merged stimulation and suction time before it.
        /// Ventilation at 40000 with stimulation 5000–15000 and suction 10000–20000 merges to
        /// 15000, leaving 25000.
        /// </summary>
        public int PauseBeforeFirstVentilationDuration { get; set; }
        /// <summary>
        /// Set from the first stimulation or suction that overlaps the first ventilation pause and
        /// starts under 10 s into it, so at most one of the two is true.
        /// </summary>
        public bool SuctionDuringFirstVentilationPause { get; set; }
        public bool StimulationDuringFirstVentilationPause { get; set; }
        public bool CryingAtFirstVentilationPause { get; set; }
        public int FirstBreathStart { get; set; }
        public int SuctionTime { get; set; }
        public int StimulationTime { get; set; }
        public int VentilationTime { get; set; }
        public string SuctionTimeSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(SuctionTime);
            }
        }
        public int FirstStimulationStart { get; set; }
        public string FirstStimulationStartSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(FirstStimulationStart);
            }
        }
        public int FirstSuctionStart { get; set; }
        public int FirstCordClampedStart { get; set; }
        public string FirstCordClampedStartSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(FirstCordClampedStart);
            }
        }
        public int FirstSkinToSkinStart { get; set; }
        public string FirstSkinToSkinStartSecondsReadable
        {
            get
            {
                return ReadableTimeResolver.GetReadableTimeFromMilliseconds(FirstSkinToSkinStart);
            }
        }
        public int TimeToFirstHeartRate { get; set; }
        public byte FirstHeartRate { get; set; }
        public byte LastHeartRate { get; set; }
        /// <summary>
        /// True when, after the first Breathing activity, a gasping or not-breathing stretch lasts
        /// over 60 s and no ventilation overlaps its first 60 s.
        /// </summary>
        public bool StoppedBreathingFor60SecondsWithoutVentilations { get; set; }
        public bool HasVentilations
        {
            get
            {
                return VentilationPeriods > 0;
            }
        }
    }
}
