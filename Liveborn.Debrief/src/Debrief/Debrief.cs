namespace Liveborn.Debrief.Debrief
{
    /// <summary>
    /// Et debriefobjekt der indeholder observation, recommendation og reflection baseret på et Session Summary.
    /// </summary>
    public class Debrief
    {
        /// <summary>
        /// observation
        /// </summary>
        public string Observation { get; }

        /// <summary>
        /// recommendation
        /// </summary>
        public string Recommendation { get; }
        
        /// <summary>
        /// reflection
        /// </summary>
        public string Reflection { get; }

        /// <summary>
        /// Det hint der er valgt til debriefingen
        /// </summary>
        public DebriefHint Hint { get; }

        /// <summary>
        /// Opretter en debrief ud fra et sessionsresumé
        /// </summary>
        public Debrief(SessionSummary summary, bool simpleMode)
        {
            // The hint must be resolved first, since it decides which text set is loaded;
            // simpleMode is passed on to the resolver.
            Hint = HintResolver.GetHint(summary, simpleMode);
            var debriefTexts = DebriefTextDefinition.GetTextsForHint(Hint);

            Recommendation = debriefTexts.Recommendation;
            Reflection = debriefTexts.Reflection;
            // Only the observation is run through token formatting with the summary;
            // recommendation and reflection are used as stored.
            Observation = TokenStringFormat.Format(debriefTexts.Observation, summary);
        }
    }
}
