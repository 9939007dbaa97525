/*
 * HintResolver.GetHint returns exactly one of these hints per session. The explicit numbers fall
 * in bands and leave gaps such as 105 and 106; 201 to 204 are returned only when no earlier check
 * fires.
 */
namespace Liveborn.Debrief.Debrief
{
	public enum DebriefHint
	{
        TooMuchTimeSpentOnSuctionBeforeVentilation = 101,
        TooMuchTimeSpentOnStimulationBeforeVentilation = 102,
        DelayedVentilationStart = 103,
        DelayedVentilationStartAfterBreathingStopped = 104,
        UnnecessaryPauseInVentilation = 107,
        NoVentilationThoughIndicated = 108,
        ExcessiveSuctioningSeconds = 141,
        NoDryStimulate = 161,
        DelayedDryStimulate = 162,
        TooEarlyCordClamp = 181,
        NoSkinToSkin = 191,
        DelayedSkinToSkin = 192,
        WellDoneFullResuscitation = 201,
        WellDoneLightResuscitationSuction = 202,
        WellDoneLightResuscitationStimulation = 203,
        WellDoneRoutineCare = 204
    }
}
