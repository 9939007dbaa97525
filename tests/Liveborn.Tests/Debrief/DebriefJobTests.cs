/*
 * Checks the debrief texts, the HBB checklist and token formatting in English and French. Activity
 * lines are turned into a SessionSummary by SummaryResolver, and Debrief and HBBCheckListResolver
 * read that summary. Texts are chosen by the static AppResources.Culture, so the DebriefCulture
 * collection runs these tests one at a time and each test sets the culture back to null in
 * finally.
 */
using System.Globalization;
using System.Linq;
using Liveborn.Debrief;
using Liveborn.Debrief.Debrief;
using Liveborn.Debrief.HBB;
using Liveborn.Debrief.Localization;
using Xunit;

namespace Liveborn.Tests.Debrief
{
    /// <summary>
    /// Tests that set the static AppResources.Culture run one at a time.
    /// </summary>
    [CollectionDefinition("DebriefCulture", DisableParallelization = true)]
    public class DebriefCultureCollection
    {
    }

    [Collection("DebriefCulture")]
    public class DebriefJobTests
    {
        /// <summary>
        /// Stored activity lines (type;start;stop;note;deleted) of a made-up session: stimulation
        /// 10-30 s, ventilation from 75 s with a 10 s pause at 120 s, breathing from 140 s, and a
        /// deleted suction that must not count.
        /// </summary>
        private static readonly string[] SessionLines =
        {
            "2;10000;30000;;0",
            "3;31000;70000;;1",
            "4;75000;120000;mask;0",
            "4;130000;150000;;0",
            "32;140000;160000;;0",
        };

        [Fact]
        public void SessionGivesHintTextsAndChecklistInEnglishAndFrench()
        {
            // Each line is parsed by the same CSV constructor that reads stored activities.
            var activities = SessionLines.Select(line => new Activity(line)).ToList();
            // The summary does not depend on the culture, so it is built once and reused; only the
            // Debrief and the checklist are built again after the switch to French.
            var summary = SummaryResolver.GetSummary(activities);

            AppResources.Culture = new CultureInfo("en");
            var english = new Liveborn.Debrief.Debrief.Debrief(summary, false);
            // Ventilation starts at 75000 ms, past the 60 s limit; 75 s reads as "1 minute and 15
            // seconds".
            Assert.Equal(DebriefHint.DelayedVentilationStart, english.Hint);
            Assert.Equal("Ventilation started after 1 minute and 15 seconds, and the baby did not cry in the first minute.", english.Observation);
            Assert.Equal("Start ventilation within 60 seconds of birth if the baby is not breathing.", english.Recommendation);
            Assert.Equal("What delayed the start of ventilation?", english.Reflection);

            var items = HBBCheckListResolver.GetHBBCheckListItems(summary, false);
            // Stimulation from 10 to 30 s passes. The two ventilation rows fail: the first for
            // starting at 75 s, the second for the pause from 120 to 130 s. The deleted suction
            // adds no row.
            Assert.Equal(new[] { ActivityType.DryStimulate, ActivityType.Ventilation, ActivityType.Ventilation }, items.Select(i => i.ActivityType));
            Assert.Equal(new[] { HBBCheckListItemType.Pass, HBBCheckListItemType.Fail, HBBCheckListItemType.Fail }, items.Select(i => i.Type));
            Assert.Equal("Ventilation started later than 60 seconds after birth.", items[1].CheckPointComment);
            // The subtitle "start" marks the first ventilation row apart from the pause row.
            Assert.Equal("start", items[1].ActivitySubTitle);
            Assert.Equal("Ventilation was paused while the baby was not crying.", items[2].CheckPointComment);

            try
            {
                AppResources.Culture = new CultureInfo("fr");
                var french = new Liveborn.Debrief.Debrief.Debrief(summary, false);
                Assert.Equal(DebriefHint.DelayedVentilationStart, french.Hint);
                Assert.Equal("La ventilation a commencé après 1 minute et 15 secondes, et le bébé n'a pas crié dans la première minute.", french.Observation);
                Assert.Equal("Qu'est-ce qui a retardé le début de la ventilation ?", french.Reflection);
                var frenchItems = HBBCheckListResolver.GetHBBCheckListItems(summary, false);
                Assert.Equal("Sécher et stimuler", frenchItems[0].ActionText);
                Assert.Equal("La ventilation a commencé plus de 60 secondes après la naissance.", frenchItems[1].CheckPointComment);
            }
            finally
            {
                // The culture is reset even when a French assertion fails, so other tests get the
                // default texts.
                AppResources.Culture = null;
            }
        }

        [Fact]
        public void EveryHintHasFourTextsInBothLanguagesWithEveryTokenFilled()
        {
            // Every time a token in an observation may use is set to a non-zero value, so an
            // unfilled token would stay in the text as a literal brace.
            var summary = new SessionSummary
            {
                FirstVentilationStart = 61000, FirstVentilationPauseStart = 90000, SuctionBeforeFirstVentilationDuration = 2000,
                StimulationBeforeFirstVentilationDuration = 3000, SuctionTime = 4000, FirstStimulationStart = 5000,
                FirstCordClampedStart = 6000, FirstSkinToSkinStart = 7000,
            };
            try
            {
                foreach (var culture in new[] { "en", "fr" })
                {
                    AppResources.Culture = new CultureInfo(culture);
                    // All DebriefHint values are checked in both cultures, each needing four
                    // non-blank texts.
                    foreach (var hint in System.Enum.GetValues(typeof(DebriefHint)).Cast<DebriefHint>())
                    {
                        var texts = DebriefTextDefinition.GetTextsForHint(hint);
                        foreach (var text in new[] { texts.Observation, texts.Recommendation, texts.Reflection, texts.ShortText })
                            Assert.False(string.IsNullOrWhiteSpace(text), $"{culture} {hint}");
                        var observation = TokenStringFormat.Format(texts.Observation, summary);
                        // An unknown token is left as written (see TokensAndReadableTimes), so any
                        // '{' left over means a token had no matching value.
                        Assert.DoesNotContain("{", observation);
                    }
                }
                // The second designer class reads the same resources.
                AppResources_fr.Culture = AppResources.Culture;
                // After the loop the culture is French, the last culture in the loop, so the
                // French text is expected.
                Assert.Equal("Le bébé a reçu des soins de routine.", AppResources_fr.Feedback_204_Observation);
            }
            finally
            {
                AppResources.Culture = null;
            }
        }

        [Fact]
        public void TokensAndReadableTimes()
        {
            try
            {
                AppResources.Culture = new CultureInfo("en");
                // 125400 ms reads as 2 minutes and 5 seconds with the 400 ms dropped, and 61000 ms
                // as "1 minute and 1 second" in the singular. 999 ms, less than one whole second,
                // gives an empty text, and {Unknown} stays as written.
                var summary = new SessionSummary { FirstStimulationStart = 125400, SuctionTime = 61000, FirstSkinToSkinStart = 999 };
                Assert.Equal("2 minutes and 5 seconds, 1 minute and 1 second, , {Unknown}",
                    TokenStringFormat.Format("{FirstStimulationStartSecondsReadable}, {SuctionTimeSecondsReadable}, {FirstSkinToSkinStartSecondsReadable}, {Unknown}", summary));
                // A token without the Readable suffix gives the plain number.
                Assert.Equal("5", TokenStringFormat.Format("{StimulationPeriods}", new SessionSummary { StimulationPeriods = 5 }));
                // A null format gives null and does not throw.
                Assert.Null(TokenStringFormat.Format(null, summary));
            }
            finally
            {
                AppResources.Culture = null;
            }
        }
    }
}
