namespace Liveborn.Debrief.Debrief
{
    /// <summary>
    /// Picks exactly one hint per session; checks run in priority order and the first match wins,
    /// so reordering them changes which hint the user sees.
    /// </summary>
    public class HintResolver
    {
        /// <summary>
        /// The suggested minium time to wait before clamping the umbilical cord.
        /// </summary>
        public const int SuggestedMiniumWaitForCordClampMilliSeconds = 60 * 1000;

        /// <summary>
        /// Create a hint for the debrief page, based on the summarized session.
        /// </summary>
        /// <param name="summary">A summary of everything that happened during the session (seconds of stimulation, etc)</param>
        /// <param name="simplifiedRegistration">True if the user has choosen to use simplified documentaion of HBB steps</param>
        /// <returns>The full text including advice for the user</returns>
        public static DebriefHint GetHint(SessionSummary summary, bool simplifiedRegistration)
        {
            // Ventilation started later than 60 seconds, and no crying within the first 60 seconds
            if (summary.FirstVentilationStart > SuggestedMiniumWaitForCordClampMilliSeconds && !summary.CryingBefore60Seconds)
            {
                // Suction wins only if it beats both stimulation and idle time; a tie between
                // stimulation and pause falls through to the plain delayed-start hint.
                if (summary.SuctionBeforeFirstVentilationDuration > summary.StimulationBeforeFirstVentilationDuration && summary.SuctionBeforeFirstVentilationDuration > summary.PauseBeforeFirstVentilationDuration)
                    return DebriefHint.TooMuchTimeSpentOnSuctionBeforeVentilation;
                else if (summary.StimulationBeforeFirstVentilationDuration > summary.PauseBeforeFirstVentilationDuration)
                    return DebriefHint.TooMuchTimeSpentOnStimulationBeforeVentilation;
                else
                    return DebriefHint.DelayedVentilationStart;
            }

            // Ventilation paused, but only for a short period and no crying
            if (summary.HasVentilations && summary.FirstVentilationPauseStart > 0 && summary.FirstVentilationPauseStart - summary.FirstVentilationStart < SuggestedMiniumWaitForCordClampMilliSeconds && !summary.CryingAtFirstVentilationPause)
                return DebriefHint.UnnecessaryPauseInVentilation;

            // No ventilation, although there was no crying within the first 60 seconds
            if (!summary.CryingBefore60Seconds && !summary.HasVentilations)
                return DebriefHint.NoVentilationThoughIndicated;

            // Delayed ventilation start because breathing stopped after 60+ seconds
            if (summary.StoppedBreathingFor60SecondsWithoutVentilations)
                return DebriefHint.DelayedVentilationStartAfterBreathingStopped;

            // Suctioned for more than 30 seconds
            if (summary.SuctionTime > 30 * 1000)
                return DebriefHint.ExcessiveSuctioningSeconds;

            // No stimulation at all
            if (summary.FirstStimulationStart <= 0)
                return DebriefHint.NoDryStimulate;

            // Late stimulation (later than 30 seconds)
            if (summary.FirstStimulationStart > 30 * 1000)
                return DebriefHint.DelayedDryStimulate;

            // No ventilation, and cord clamped before 60 seconds
            if (!summary.HasVentilations)
                if (summary.FirstCordClampedStart > 0 && summary.FirstCordClampedStart < SuggestedMiniumWaitForCordClampMilliSeconds)
                    return DebriefHint.TooEarlyCordClamp;

            // Skin-to-skin is only judged for unventilated sessions with full registration, since
            // simplified registration does not record it; zero means it never happened.
            if (!summary.HasVentilations && !simplifiedRegistration)
            {
                // No skin to skin
                if (summary.FirstSkinToSkinStart == 0)
                    return DebriefHint.NoSkinToSkin;

                // Skin to skin after 60 seconds
                if (summary.FirstSkinToSkinStart > SuggestedMiniumWaitForCordClampMilliSeconds)
                    return DebriefHint.DelayedSkinToSkin;
            }

            // Reached only when no fault was found; the well-done hint reflects the heaviest
            // intervention used, ventilation first, then suction, then stimulation with breathing
            // starting after 30 seconds.
            if (summary.HasVentilations)
                return DebriefHint.WellDoneFullResuscitation;
            else if (summary.SuctionPeriods > 0)
                return DebriefHint.WellDoneLightResuscitationSuction;
            else if (summary.StimulationPeriods > 0 && summary.FirstBreathStart > 30 * 1000)
                return DebriefHint.WellDoneLightResuscitationStimulation;
            else
                return DebriefHint.WellDoneRoutineCare;
        }
    }
}
