/*
 * Fixes the rules of the debrief: which single hint HintResolver picks, the rows and results
 * HBBCheckListResolver produces, and how SummaryResolver turns activities and heart-rate samples
 * into timings. Summaries are built from short "Property=value" strings so each case names only
 * the values it depends on. Times are in milliseconds, and the boundary cases test values one
 * millisecond on either side of 30 s and 60 s limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Liveborn.Debrief;
using Liveborn.Debrief.Debrief;
using Liveborn.Debrief.HBB;
using Xunit;
using Zalrevel.NeoBeat;

namespace Liveborn.Tests.Debrief
{
    public class DebriefRuleTests
    {
        /// <summary>
        /// Builds a summary from "Property=value;..." (ints and bools).
        /// </summary>
        private static SessionSummary Summary(string spec)
        {
            // Splitting with RemoveEmptyEntries makes an empty spec give a default summary and
            // allows a trailing ';', as in Cried. Each name must match a property exactly;
            // otherwise GetProperty returns null and SetValue throws. Convert.ChangeType turns
            // "true" into a bool and digits into an int.
            var summary = new SessionSummary();
            foreach (var pair in spec.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')))
            {
                var property = typeof(SessionSummary).GetProperty(pair[0]);
                property.SetValue(summary, Convert.ChangeType(pair[1], property.PropertyType));
            }
            return summary;
        }

        /// <summary>
        /// Crying before 60 s with stimulation at 5 s passes the early rules, so the rows that
        /// append to it reach the later hints; the trailing ';' lets more pairs be added.
        /// </summary>
        private const string Cried = "CryingBefore60Seconds=true;FirstStimulationStart=5000;";

        /// <summary>
        /// The rows follow the priority order in the test name. An empty summary (no crying, no
        /// ventilation) gives NoVentilationThoughIndicated. The pairs of rows fix the limits:
        /// suction 30001 ms is excessive while 30000 is not, cord clamping at 59999 ms is too early
        /// and at 60000 is not, skin-to-skin at 60001 is delayed and at 60000 is not, and a first
        /// breath at 30001 instead of 30000 turns routine care into light resuscitation by
        /// stimulation.
        /// </summary>
        [Theory]
        [InlineData("FirstVentilationStart=70000;SuctionBeforeFirstVentilationDuration=40000;StimulationBeforeFirstVentilationDuration=10000;PauseBeforeFirstVentilationDuration=20000", false, DebriefHint.TooMuchTimeSpentOnSuctionBeforeVentilation)]
        [InlineData("FirstVentilationStart=70000;SuctionBeforeFirstVentilationDuration=10000;StimulationBeforeFirstVentilationDuration=40000;PauseBeforeFirstVentilationDuration=20000", false, DebriefHint.TooMuchTimeSpentOnStimulationBeforeVentilation)]
        [InlineData("FirstVentilationStart=70000;VentilationPeriods=1;PauseBeforeFirstVentilationDuration=50000", false, DebriefHint.DelayedVentilationStart)]
        [InlineData("VentilationPeriods=2;FirstVentilationStart=20000;FirstVentilationPauseStart=50000", false, DebriefHint.UnnecessaryPauseInVentilation)]
        [InlineData("", false, DebriefHint.NoVentilationThoughIndicated)]
        [InlineData(Cried + "StoppedBreathingFor60SecondsWithoutVentilations=true", false, DebriefHint.DelayedVentilationStartAfterBreathingStopped)]
        [InlineData(Cried + "SuctionTime=30001", false, DebriefHint.ExcessiveSuctioningSeconds)]
        [InlineData("CryingBefore60Seconds=true;SuctionTime=30000", false, DebriefHint.NoDryStimulate)]
        [InlineData("CryingBefore60Seconds=true;FirstStimulationStart=30001", false, DebriefHint.DelayedDryStimulate)]
        [InlineData(Cried + "FirstCordClampedStart=59999", false, DebriefHint.TooEarlyCordClamp)]
        [InlineData(Cried + "FirstCordClampedStart=60000", false, DebriefHint.NoSkinToSkin)]
        [InlineData(Cried + "FirstSkinToSkinStart=60001", false, DebriefHint.DelayedSkinToSkin)]
        [InlineData(Cried + "VentilationPeriods=1;FirstVentilationStart=20000", false, DebriefHint.WellDoneFullResuscitation)]
        [InlineData(Cried + "FirstSkinToSkinStart=60000;SuctionPeriods=1", false, DebriefHint.WellDoneLightResuscitationSuction)]
        [InlineData(Cried + "FirstSkinToSkinStart=9000;StimulationPeriods=1;FirstBreathStart=30001", false, DebriefHint.WellDoneLightResuscitationStimulation)]
        [InlineData(Cried + "FirstSkinToSkinStart=9000;StimulationPeriods=1;FirstBreathStart=30000", false, DebriefHint.WellDoneRoutineCare)]
        // Simple mode records no skin-to-skin, so its absence is not judged.
        [InlineData(Cried, true, DebriefHint.WellDoneRoutineCare)]
        public void HintFollowsPriorityOrder(string spec, bool simpleMode, DebriefHint expected)
        {
            Assert.Equal(expected, HintResolver.GetHint(Summary(spec), simpleMode));
        }

        [Fact]
        public void ChecklistResults()
        {
            // The local helper returns the result of the only row of the given type, and throws if
            // that row is missing or appears twice.
            HBBCheckListItemType TypeOf(string spec, ActivityType type, bool simple = false) =>
                HBBCheckListResolver.GetHBBCheckListItems(Summary(spec), simple).Single(i => i.ActivityType == type).Type;

            // Skin-to-skin and cord rows appear only for an unventilated baby that cried.
            Assert.Equal(HBBCheckListItemType.Question, TypeOf(Cried, ActivityType.SkinToSkin, simple: true));
            // Outside simple mode a missing skin-to-skin fails instead of raising a question;
            // 60000 ms passes and 60001 fails. For the cord, no time gives Question, 59999 fails
            // and 60000 passes.
            Assert.Equal(HBBCheckListItemType.Fail, TypeOf(Cried, ActivityType.SkinToSkin));
            Assert.Equal(HBBCheckListItemType.Fail, TypeOf(Cried + "FirstSkinToSkinStart=60001", ActivityType.SkinToSkin));
            Assert.Equal(HBBCheckListItemType.Pass, TypeOf(Cried + "FirstSkinToSkinStart=60000", ActivityType.SkinToSkin));
            Assert.Equal(HBBCheckListItemType.Question, TypeOf(Cried, ActivityType.ClampCord));
            Assert.Equal(HBBCheckListItemType.Fail, TypeOf(Cried + "FirstCordClampedStart=59999", ActivityType.ClampCord));
            Assert.Equal(HBBCheckListItemType.Pass, TypeOf(Cried + "FirstCordClampedStart=60000", ActivityType.ClampCord));
            // A baby who cried and was not ventilated gets no ventilation row.
            Assert.DoesNotContain(HBBCheckListResolver.GetHBBCheckListItems(Summary(Cried), false), i => i.ActivityType == ActivityType.Ventilation);

            // Not crying and not ventilated: stimulation fails when none was done, start ventilation fails.
            var items = HBBCheckListResolver.GetHBBCheckListItems(Summary("SuctionTime=1001"), false);
            // A SuctionTime of 1001 ms adds a Suction row as Question, while 1000 ms adds none, so
            // the row appears only above one second.
            Assert.Equal(new[] { ActivityType.DryStimulate, ActivityType.Suction, ActivityType.Ventilation }, items.Select(i => i.ActivityType));
            Assert.Equal(new[] { HBBCheckListItemType.Fail, HBBCheckListItemType.Question, HBBCheckListItemType.Fail }, items.Select(i => i.Type));
            Assert.DoesNotContain(HBBCheckListResolver.GetHBBCheckListItems(Summary("SuctionTime=1000"), false), i => i.ActivityType == ActivityType.Suction);

            // Long stimulation before ventilation is asked about; a pause after 60 s of ventilation passes.
            var ventilated = "VentilationPeriods=2;StimulationPeriods=1;FirstStimulationStart=1000;FirstVentilationStart=40000;";
            // Stimulation before ventilation of 30001 ms raises a question; 30000 ms passes.
            Assert.Equal(HBBCheckListItemType.Question, TypeOf(ventilated + "StimulationBeforeFirstVentilationDuration=30001", ActivityType.DryStimulate));
            Assert.Equal(HBBCheckListItemType.Pass, TypeOf(ventilated + "StimulationBeforeFirstVentilationDuration=30000", ActivityType.DryStimulate));
            // The test takes the last row as the ventilation pause row; the pause at 100 s comes
            // 60 s after ventilation started at 40 s.
            var continueRow = HBBCheckListResolver.GetHBBCheckListItems(Summary(ventilated + "FirstVentilationPauseStart=100000"), false).Last();
            Assert.Equal(HBBCheckListItemType.Pass, continueRow.Type);
        }

        [Fact]
        public void SummaryTiming()
        {
            var activities = new List<Activity>
            {
                new Activity(ActivityType.DryStimulate, 2000, 8000),
                new Activity(ActivityType.Suction, 6000, 12000),
                new Activity(ActivityType.Ventilation, 10000, 20000),
                new Activity(ActivityType.Ventilation, 25000, 40000), // a 5 s gap is no pause
                new Activity(ActivityType.DryStimulate, 41000, 44000),
                new Activity(ActivityType.Ventilation, 46000, 50000), // a 6 s gap is
                new Activity(ActivityType.Breathing, 50000, 55000),
                new Activity(ActivityType.NotBreathing, 56000, 60000),
                new Activity(ActivityType.Breathing, 130000, 140000),
            };
            // Each sample is a time stamp in seconds and a rate, followed by a third field;
            // samples with rate 0 are not taken as heart rates, so the first rate is 120 and the
            // last is 140.
            var heartRates = new[] { "3;0;-1", "5;120;2", "9;140;2", "10;0;-1" }.Select(csv => new HeartRateParametrized(csv)).ToList();

            // 7000 is the session time in milliseconds at which the first sample arrived.
            var summary = SummaryResolver.GetSummary(activities, heartRates, 7000);

            // The 5 s gap from 20 to 25 s does not end the first period, but the 6 s gap from 40
            // to 46 s does, so the pause starts at 40 s. Stimulation from 41 to 44 s falls inside
            // it and no suction does. VentilationTime is 10 + 15 + 4 = 29 s.
            Assert.Equal(10000, summary.FirstVentilationStart);
            Assert.Equal(40000, summary.FirstVentilationPauseStart);
            Assert.True(summary.StimulationDuringFirstVentilationPause);
            Assert.False(summary.SuctionDuringFirstVentilationPause);
            Assert.Equal(3, summary.VentilationPeriods);
            Assert.Equal(29000, summary.VentilationTime);
            // Before ventilation starts at 10 s, stimulation covers 2 to 8 s (6 s) and suction
            // covers 6 to 10 s (4 s), because suction is cut off at the ventilation start.
            Assert.Equal(6000, summary.StimulationBeforeFirstVentilationDuration);
            Assert.Equal(4000, summary.SuctionBeforeFirstVentilationDuration);
            // Overlapping stimulation and suction cover 2-10 s once, leaving 2 s idle.
            Assert.Equal(2000, summary.PauseBeforeFirstVentilationDuration);
            Assert.True(summary.CryingBefore60Seconds);
            // The first breathing activity starts at 50 s.
            Assert.Equal(50000, summary.FirstBreathStart);
            // Not breathing from 56 s until breathing at 130 s, with no ventilation.
            Assert.True(summary.StoppedBreathingFor60SecondsWithoutVentilations);
            // The first sample (time stamp 3 s) arrived at 7 s of the session; the first rate is at 5 s.
            Assert.Equal(9000, summary.TimeToFirstHeartRate);
            Assert.Equal(120, summary.FirstHeartRate);
            Assert.Equal(140, summary.LastHeartRate);
        }
    }
}
