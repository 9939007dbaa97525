using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat;

namespace Liveborn.Debrief.Debrief
{
    /// <summary>
    /// Builds a SessionSummary from recorded activities. Deleted activities are ignored, and
    /// "first" means first in list order, not earliest start time.
    /// </summary>
    public class SummaryResolver
    {
        /// <summary>
        /// Gaps between ventilations of five seconds or less count as one continuous ventilation.
        /// </summary>
        private const int MinimumTimeToConsiderVentilationGapAsPause = 5 * 1000; // Five seconds

        /// <summary>
        /// An activity or breathing within ten seconds of the pause start is taken as related to
        /// the pause.
        /// </summary>
        const int MaxMillisecondsDistanceToConsiderNextActivityAsCause = 10 * 1000;

        /// <summary>
        /// Shared empty list used when no heart rates exist; it is only read, never added to.
        /// </summary>
        private static readonly List<HeartRateParametrized> NullHeartRates = new List<HeartRateParametrized>();

        /// <summary>
        /// Create a summary of stimulation, ventilation, suction as well as when the heart rate was measured.
        /// </summary>
        public static SessionSummary GetSummary(List<Activity> activities)
        {
            return GetSummary(activities, NullHeartRates, 0);
        }

        public static SessionSummary GetSummary(List<Activity> allActivities, List<HeartRateParametrized> heartRates, int sessionTimeOfFirstHeartRate)
        {
            // If the activities have been deleted, don't include them in the summary
            List<Activity> activities = allActivities.Where(a => !a.Deleted).ToList();

            // Checked after filtering, so a list of only deleted activities never reaches Max,
            // which throws on an empty sequence.
            if (!activities.Any())
                return new SessionSummary();

            var summary = new SessionSummary();

            summary.FirstCordClampedStart = GetStartOfFirstActivityOrZero(activities, ActivityType.ClampCord);
            summary.FirstSuctionStart = GetStartOfFirstActivityOrZero(activities, ActivityType.Suction);
            summary.FirstStimulationStart = GetStartOfFirstActivityOrZero(activities, ActivityType.DryStimulate);
            summary.FirstVentilationStart = GetStartOfFirstActivityOrZero(activities, ActivityType.Ventilation);
            summary.FirstSkinToSkinStart = GetStartOfFirstActivityOrZero(activities, ActivityType.SkinToSkin);
            summary.FirstBreathStart = GetStartOfFirstActivityOrZero(activities, ActivityType.Breathing);
            // Uses the first breathing activity as the crying time, so crying and breathing share
            // one value.
            var firstCryingTime = GetStartOfFirstActivityOrZero(activities, ActivityType.Breathing);
            summary.CryingBefore60Seconds = firstCryingTime > 0 && firstCryingTime < 60 * 1000;

            // For each activity type, add the time spent on it
            summary.SuctionTime = activities.Where(a => a.Type == ActivityType.Suction).Sum((a) => a.Stop - a.Start);
            summary.StimulationTime = activities.Where(a => a.Type == ActivityType.DryStimulate).Sum((a) => a.Stop - a.Start);
            summary.VentilationTime = activities.Where(a => a.Type == ActivityType.Ventilation).Sum((a) => a.Stop - a.Start);

            summary.StimulationPeriods = activities.Count(a => a.Type == ActivityType.DryStimulate);
            summary.VentilationPeriods = activities.Count(a => a.Type == ActivityType.Ventilation);
            summary.SuctionPeriods = activities.Count(a => a.Type == ActivityType.Suction);

            // When did the first pause between ventilations start?
            summary.FirstVentilationPauseStart = GetFirstVentilationPauseStart(activities);
            if (summary.FirstVentilationPauseStart > 0)
            {
                // Calculate end of the pause
                int firstVentilationPauseStop;
                // With one ventilation the pause runs to the last activity stop; otherwise it ends
                // at the next ventilation starting after the pause.
                if (summary.VentilationPeriods < 2)
                    firstVentilationPauseStop = activities.Max(a => a.Stop);
                else
                    firstVentilationPauseStop = activities.First(a => a.Type == ActivityType.Ventilation && a.Start > summary.FirstVentilationPauseStart).Start;

                // Get an activity (if any) that was done during the pause
                var activityDuringPause = activities.FirstOrDefault(a =>
                    (a.Type == ActivityType.DryStimulate || a.Type == ActivityType.Suction) &&
                    a.Stop > summary.FirstVentilationPauseStart && a.Start < firstVentilationPauseStop &&
                    (a.Start - summary.FirstVentilationPauseStart) < MaxMillisecondsDistanceToConsiderNextActivityAsCause);
                // Only the first matching activity is used, so at most one of these two flags is
                // set.
                if (activityDuringPause != null)
                {
                    summary.StimulationDuringFirstVentilationPause = activityDuringPause.Type == ActivityType.DryStimulate;
                    summary.SuctionDuringFirstVentilationPause = activityDuringPause.Type == ActivityType.Suction;
                }
            }

            // When there was no pause, FirstVentilationPauseStart is zero and the check happens at
            // 10000 ms. Example: last stop 8000 gives min(10000, 7950) = 7950.
            int lastSessionTime = activities.Max(a => a.Stop) - 50; // More or less the end time of the session (last activity stop time minus a hard coded offset of 50)
            int timeToCheckCrying = Math.Min(summary.FirstVentilationPauseStart + MaxMillisecondsDistanceToConsiderNextActivityAsCause, lastSessionTime);
            summary.CryingAtFirstVentilationPause = activities.Exists(a => a.Start <= timeToCheckCrying && a.Stop >= timeToCheckCrying && a.Type == ActivityType.Breathing);

            // Calculate how long baby was stimulated until first ventilation
            summary.StimulationBeforeFirstVentilationDuration = activities.Where(
                a => a.Type == ActivityType.DryStimulate && a.Start <= summary.FirstVentilationStart).Sum((a) => Math.Min(a.Stop, summary.FirstVentilationStart) - a.Start);
            // Counts only the part before the first ventilation. Example: suction 20000 to 50000
            // with ventilation at 40000 adds 20000.
            summary.SuctionBeforeFirstVentilationDuration = activities.Where(
                a => a.Type == ActivityType.Suction && a.Start <= summary.FirstVentilationStart).Sum((a) => Math.Min(a.Stop, summary.FirstVentilationStart) - a.Start);

            // How much time was spent on other activities before first ventilation? 
            var nonPauseActivitiesBeforeFirstVentilationAscending = activities.Where(a => a.Type == ActivityType.DryStimulate || a.Type == ActivityType.Suction).Where(a => a.Start < summary.FirstVentilationStart).OrderBy(a => a.Start);
            // Merges overlapping stimulation and suction into combined spans so that overlap is
            // not subtracted twice.
            var nonPauseActivitiesBeforeFirstVentilation = new List<Activity>();
            foreach (var activity in nonPauseActivitiesBeforeFirstVentilationAscending)
            {
                var newActivityStopBeforeVentilation = Math.Min(summary.FirstVentilationStart, activity.Stop);

                // Inputs are sorted by start, so any span that ends after this start overlaps it
                // and is extended.
                var previousActivity = nonPauseActivitiesBeforeFirstVentilation.FirstOrDefault(a => a.Stop > activity.Start);
                if (previousActivity != null)
                {
                    // There's was a previous activity, extend it to include this one
                    previousActivity.Stop = Math.Max(newActivityStopBeforeVentilation, previousActivity.Stop);
                    continue;
                }

                // First non pause activity
                nonPauseActivitiesBeforeFirstVentilation.Add(new Activity(ActivityType.Other, activity.Start, newActivityStopBeforeVentilation));
            }
            // Example: ventilation at 60000 with merged spans of 10000 and 15000 gives a pause of
            // 35000.
            summary.PauseBeforeFirstVentilationDuration = summary.FirstVentilationStart - nonPauseActivitiesBeforeFirstVentilation.Sum(a => a.Stop - a.Start);

            // 0 if no valid HR
            var firstValidHeartRate = heartRates.FirstOrDefault(hr => hr.HeartRate > 0);
            if (firstValidHeartRate != null)
            {
                // Heart rate timestamps are in seconds; this offset puts them on the session's
                // millisecond clock.
                var delta = sessionTimeOfFirstHeartRate - heartRates.First().TimeStamp * 1000;
                summary.TimeToFirstHeartRate = firstValidHeartRate.TimeStamp * 1000 + delta;
                summary.FirstHeartRate = (byte)firstValidHeartRate.HeartRate;
                summary.LastHeartRate = (byte)heartRates.Last(hr => hr.HeartRate > 0).HeartRate;
            }

            summary.StoppedBreathingFor60SecondsWithoutVentilations = DidBabyStopBreathingFor60SecondsWithoutVentilations(activities);

            return summary;
        }

        /// <summary>
        /// True when a gasping or not-breathing period after the first breath lasted over 60 s with
        /// no ventilation in its first 60 s. Only the first such long period is judged.
        /// </summary>
        private static bool DidBabyStopBreathingFor60SecondsWithoutVentilations(List<Activity> activities)
        {
            // Get all breathing periods
            var breathingPeriods = activities.Where(a => a.Type == ActivityType.Breathing).OrderBy(a => a.Start).ToList();
            if (!breathingPeriods.Any())
                return false;

            // Get all non-breathing periods
            var nonBreathingPeriods = activities.Where(a => a.Type == ActivityType.Gasping || a.Type == ActivityType.NotBreathing).OrderBy(a => a.Start).ToList();
            if (breathingPeriods.Any())
                nonBreathingPeriods = nonBreathingPeriods.Where(nbp => nbp.Start > breathingPeriods.First().Start).ToList();
            var lastActivityStop = activities.Max(a => a.Stop);

            // For each non-breathing period, calculate the end as either the first new breathing period's start, or the last known activity stop
            foreach (var nonBreathingPeriod in nonBreathingPeriods)
            {
                // The period ends at the next breath starting after it stops, or at the last
                // activity stop when breathing never resumes.
                var nonBreathingDuration = (breathingPeriods.FirstOrDefault(a => a.Start >= nonBreathingPeriod.Stop)?.Start ?? lastActivityStop) - nonBreathingPeriod.Start;
                if (nonBreathingDuration > 60 * 1000)
                    return !activities.Any(a => a.Start < (nonBreathingPeriod.Start + (60 * 1000)) && a.Stop > nonBreathingPeriod.Start && a.Type == ActivityType.Ventilation);
            }
            return false;
        }

        private static int GetFirstVentilationPauseStart(List<Activity> activities)
        {
            List<Activity> ventilations = activities.Where(a => a.Type == ActivityType.Ventilation).ToList();

            // The user may have started the session on the page that asked for ventilations
            if (ventilations.Count == 1)
                return ventilations.First().Stop;

            int ventilationStop = 0;
            foreach (var activity in ventilations)
            {
                // Assumes ventilations are in start order; the first gap over five seconds returns
                // the stop before it.
                if (ventilationStop > 0 && activity.Start - ventilationStop > MinimumTimeToConsiderVentilationGapAsPause)
                    return ventilationStop;
                
                ventilationStop = activity.Stop;
            }

            return 0;
        }

        private static int GetStartOfFirstActivityOrZero(List<Activity> activities, ActivityType type)
        {
            var activity = activities.FirstOrDefault(a => a.Type == type);
            if (activity != null)
                return activity.Start;
            return 0;
        }
    }
}
