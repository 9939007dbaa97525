/*
 * Maps each debrief hint to four localized texts (observation, recommendation, reflection and
 * short text) taken from AppResources. GetTextsForHint builds a new DebriefTextDefinition for the
 * requested hint. The Debrief constructor gets its hint from HintResolver and fetches the texts
 * here. It copies the recommendation and reflection unchanged and passes the observation through
 * TokenStringFormat together with the session summary. A hint with no case in the switch makes the
 * lookup throw, so every DebriefHint that HintResolver can return needs a case here.
 */
using System;
using Liveborn.Debrief.Localization;

namespace Liveborn.Debrief.Debrief
{
    /// <summary>
    /// Repræsenterer kendte debriefs. en hint etiket og deres tilhørende tekster
    /// </summary>
    public class DebriefTextDefinition
    {
        /// <summary>
        /// Stores the four texts exactly as given, without checking any of them for null. The
        /// properties are get-only, so an instance cannot change after construction.
        /// </summary>
        public DebriefTextDefinition(string observation, string recommendation, string reflection, string shortText)
        {
            Observation = observation;
            Recommendation = recommendation;
            Reflection = reflection;
            ShortText = shortText;
        }

        /// <summary>
        /// Observation
        /// </summary>
        public string Observation { get; }
        /// <summary>
        /// Recommendation
        /// </summary>
        public string Recommendation { get; }
        /// <summary>
        /// Reflection
        /// </summary>
        public string Reflection { get; }
        /// <summary>
        /// ShortText
        /// </summary>
        public string ShortText { get; }

        /// <summary>
        /// Returns a new object on every call rather than a cached one, so each Debrief gets its
        /// own instance even when two sessions resolve to the same hint.
        /// </summary>
        public static DebriefTextDefinition GetTextsForHint(DebriefHint hint)
        {
            // Each case pairs one hint with the four resources that share a single Feedback
            // number. The numbers have gaps, and this switch is the only place shown that links a
            // hint name to its number.
            switch (hint)
            {
                // For example, TooMuchTimeSpentOnSuctionBeforeVentilation yields the Feedback_101
                // observation, recommendation, reflection and short text, passed in the
                // constructor's parameter order.
                case DebriefHint.TooMuchTimeSpentOnSuctionBeforeVentilation:
                    return new DebriefTextDefinition(AppResources.Feedback_101_Observation, AppResources.Feedback_101_Recommendation, AppResources.Feedback_101_Reflection,AppResources.Feedback_101_ShortText);
                case DebriefHint.TooMuchTimeSpentOnStimulationBeforeVentilation:
                    return new DebriefTextDefinition(AppResources.Feedback_102_Observation, AppResources.Feedback_102_Recommendation, AppResources.Feedback_102_Reflection, AppResources.Feedback_102_ShortText);
                case DebriefHint.DelayedVentilationStart:
                    return new DebriefTextDefinition(AppResources.Feedback_103_Observation, AppResources.Feedback_103_Recommendation, AppResources.Feedback_103_Reflection, AppResources.Feedback_103_ShortText);
                case DebriefHint.DelayedVentilationStartAfterBreathingStopped:
                    return new DebriefTextDefinition(AppResources.Feedback_104_Observation, AppResources.Feedback_104_Recommendation, AppResources.Feedback_104_Reflection, AppResources.Feedback_104_ShortText);
                case DebriefHint.UnnecessaryPauseInVentilation:
                    return new DebriefTextDefinition(AppResources.Feedback_107_Observation, AppResources.Feedback_107_Recommendation, AppResources.Feedback_107_Reflection, AppResources.Feedback_107_ShortText);
                case DebriefHint.NoVentilationThoughIndicated:
                    return new DebriefTextDefinition(AppResources.Feedback_108_Observation, AppResources.Feedback_108_Recommendation, AppResources.Feedback_108_Reflection, AppResources.Feedback_108_ShortText);
                case DebriefHint.ExcessiveSuctioningSeconds:
                    return new DebriefTextDefinition(AppResources.Feedback_141_Observation, AppResources.Feedback_141_Recommendation, AppResources.Feedback_141_Reflection, AppResources.Feedback_141_ShortText);
                case DebriefHint.NoDryStimulate:
                    return new DebriefTextDefinition(AppResources.Feedback_161_Observation, AppResources.Feedback_161_Recommendation, AppResources.Feedback_161_Reflection, AppResources.Feedback_161_ShortText);
                case DebriefHint.DelayedDryStimulate:
                    return new DebriefTextDefinition(AppResources.Feedback_162_Observation, AppResources.Feedback_162_Recommendation, AppResources.Feedback_162_Reflection, AppResources.Feedback_162_ShortText);
                case DebriefHint.TooEarlyCordClamp:
                    return new DebriefTextDefinition(AppResources.Feedback_181_Observation, AppResources.Feedback_181_Recommendation, AppResources.Feedback_181_Reflection, AppResources.Feedback_181_ShortText);
                case DebriefHint.NoSkinToSkin:
                    return new DebriefTextDefinition(AppResources.Feedback_191_Observation, AppResources.Feedback_191_Recommendation, AppResources.Feedback_191_Reflection, AppResources.Feedback_191_ShortText);
                case DebriefHint.DelayedSkinToSkin:
                    return new DebriefTextDefinition(AppResources.Feedback_192_Observation, AppResources.Feedback_192_Recommendation, AppResources.Feedback_192_Reflection, AppResources.Feedback_192_ShortText);
                // The WellDone hints go through the same lookup as the problem hints, and the
                // resulting object has the same four-text shape.
                case DebriefHint.WellDoneFullResuscitation:
                    return new DebriefTextDefinition(AppResources.Feedback_201_Observation, AppResources.Feedback_201_Recommendation, AppResources.Feedback_201_Reflection, AppResources.Feedback_201_ShortText);
                case DebriefHint.WellDoneLightResuscitationSuction:
                    return new DebriefTextDefinition(AppResources.Feedback_202_Observation, AppResources.Feedback_202_Recommendation, AppResources.Feedback_202_Reflection, AppResources.Feedback_202_ShortText);
                case DebriefHint.WellDoneLightResuscitationStimulation:
                    return new DebriefTextDefinition(AppResources.Feedback_203_Observation, AppResources.Feedback_203_Recommendation, AppResources.Feedback_203_Reflection, AppResources.Feedback_203_ShortText);
                case DebriefHint.WellDoneRoutineCare:
                    return new DebriefTextDefinition(AppResources.Feedback_204_Observation, AppResources.Feedback_204_Recommendation, AppResources.Feedback_204_Reflection, AppResources.Feedback_204_ShortText);

                // Any DebriefHint without a case ends here, including an integer cast to the enum
                // that is not a defined value. The Debrief constructor does not catch this
                // exception, so creating a Debrief for such a hint fails.
                default:
                    throw new Exception($"Missing texts for {hint}");
            }
        }
    }
}
