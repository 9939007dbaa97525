/*
 * Turns a session summary into an ordered HBB checklist, and separately into a breathing-status
 * text. GetHBBCheckListItems always starts with a stimulation item. It then chooses the remaining
 * items from HasVentilations, CryingBefore60Seconds and SuctionTime. Each private builder compares
 * millisecond times from the summary against fixed limits, mostly 30000 or 60000, and sets the
 * item's Pass, Fail or Question type and its comment. A start time of 0 is read as "never
 * happened". All methods are static and hold no state, so the result depends only on the summary
 * and the simplified flag.
 */
using System.Collections.Generic;
using Liveborn.Debrief.Localization;

namespace Liveborn.Debrief.HBB
{
    /// <summary>
    /// Resolver en liste af HBB Checklist items ud fra et sessionsresumé
    /// </summary>
    public static class HBBCheckListResolver
    {
        /// <summary>
        /// Giver vejrtrækningsstatus ud fra sessionsresuméet. 
        /// </summary>
        /// <param name="summary">Session summary</param>
        public static string GetBreathingStatus(Debrief.SessionSummary summary)
        {
            // A FirstBreathStart of 0 or below counts as no recorded breath and falls through to
            // status 3.
            if (summary.FirstBreathStart > 0)
            {
                // Bands in milliseconds: 15000 gives status 1, 20000 to 60000 inclusive gives
                // status 2, and a later breath such as 75000 gives status 3, the same as no
                // breath.
                if (summary.FirstBreathStart < 20 * 1000)
                    return AppResources.HBB_BreathingStatus_1;
                if (summary.FirstBreathStart <= 60 * 1000)
                    return AppResources.HBB_BreathingStatus_2;
            }

            return AppResources.HBB_BreathingStatus_3;
        }
        
        /// <summary>
        /// Genererer en liste af HBB Checklist items
        /// </summary>
        /// <param name="summary">Session summary</param>
        /// <param name="isSimplifiedSession">Brugeren har ikke brugt en Liveborn dukke og kun kan angive om handlingerne blev foretaget</param>
        /// <returns>En liste af HBB Checklist items</returns>
        public static List<HBBCheckListItem> GetHBBCheckListItems(Debrief.SessionSummary summary, bool isSimplifiedSession)
        {
            // Items are appended in this fixed order: stimulation, skin-to-skin, cord clamp,
            // suction, start ventilation, continue ventilation. Each item after stimulation is
            // added only when its condition holds.
            var list = new List<HBBCheckListItem>();

            // Added unconditionally, so the returned list is never empty.
            list.Add(GetStimulation(summary));

            // Hvis der ventileres eller barnet ikke græder inden 60 sek skal nedenstående ikke bruges
            if (!summary.HasVentilations && summary.CryingBefore60Seconds)
            {
                // The condition for these two items is the exact negation of the start-ventilation
                // condition below. A list therefore holds either skin-to-skin and cord clamp, or a
                // start-ventilation item, never both.
                list.Add(GetSKinToSkinItem(summary, isSimplifiedSession));
                list.Add(GetClampCordItm(summary));
            }

            // Suge hvis suget i mere end 1 sek.
            if (summary.SuctionTime > 1000)
                list.Add(GetSuctionItem(summary));

            // Start ventilation hvis der ventileres eller barnet ikke græder inden 60 sek.
            if (summary.HasVentilations || !summary.CryingBefore60Seconds)
                list.Add(GetStartVentilationItem(summary));


            // Fortsat ventilation. Hvis der ventileres skal der gennemgås
            if (summary.HasVentilations && !summary.CryingBefore60Seconds)
                list.Add(GetContinueVentilationItem(summary));

            // For example, HasVentilations true and CryingBefore60Seconds true gives stimulation,
            // then suction if SuctionTime is above 1000 ms, then start ventilation. No
            // continue-ventilation item is added in that case.
            return list;
        }

        /// <summary>
        /// Bruger ikke ventileres fortsat og der var ventilatinger og barnet ikke græde under første ventilation pause og pausen var kortere end 60 sek
        /// </summary>
        /// <param name="summary">Session summary</param>
        /// <returns>HBB Checklist item</returns>
        private static HBBCheckListItem GetContinueVentilationItem(Debrief.SessionSummary summary)
        {

            // Fails only when a pause was recorded (nonzero start) less than 60 s after
            // ventilation began and the baby was not crying at that pause. For example, a start of
            // 40000 and a pause at 85000 give a 45000 gap, which fails unless
            // CryingAtFirstVentilationPause is true.
            var wasVentilationPausedTooEarly = summary.HasVentilations && 
                                           summary.FirstVentilationPauseStart > 0 &&
                                           (summary.FirstVentilationPauseStart - summary.FirstVentilationStart < 60 * 1000) && 
                                           !summary.CryingAtFirstVentilationPause;

            var type = wasVentilationPausedTooEarly ? HBBCheckListItemType.Fail : HBBCheckListItemType.Pass;

            // A passing item carries a null comment.
            var comment = wasVentilationPausedTooEarly ? AppResources.HBB_Comment_ContinueVentilation : null;

            return new HBBCheckListItem(AppResources.HBB_Action_ContinueVentilation, AppResources.HBB_Checkpoint_ContinueVentilation, comment, type, ActivityType.Ventilation,AppResources.HBB_Action_SubTitle_Continue);
        }

        private static HBBCheckListItem GetStartVentilationItem(Debrief.SessionSummary summary)
        {
            var type = HBBCheckListItemType.Pass;
            string comment = null;
            // This branch fires only when there was no ventilation although the baby did not cry
            // before 60 s, which is exactly why the caller added the item.
            if (!summary.CryingBefore60Seconds && !summary.HasVentilations)
            {
                type = HBBCheckListItemType.Fail;
                comment = AppResources.HBB_Comment_StartVentilationNoVentilation;
            }
            else if (summary.FirstVentilationStart > 60000)
            {
                type = HBBCheckListItemType.Fail;
                comment = AppResources.HBB_Comment_StartVentilationDelay;
            }
            return new HBBCheckListItem(AppResources.HBB_Action_StartVentilation, AppResources.HBB_Checkpoint_StartVentilation, comment, type, ActivityType.Ventilation, AppResources.HBB_Action_SubTitle_Start);
        }

        private static HBBCheckListItem GetSuctionItem(Debrief.SessionSummary sessionSummary)
        {
            // The suction item is always of type Question, and the caller adds it only for
            // SuctionTime above 1000. The inclusive 30000 limit picks variant 1 (for example,
            // exactly 30000) or variant 2 (for example, 30001) of both the checkpoint and the
            // comment.
            var atMost30Seconds = sessionSummary.SuctionTime <= 30 * 1000;
            var checkpoint = atMost30Seconds ? AppResources.HBB_Checkpoint_Suctioning1 : AppResources.HBB_Checkpoint_Suctioning2;
            var comment = atMost30Seconds ? AppResources.HBB_Comment_Suctioning1 : AppResources.HBB_Comment_Suctioning2;
            return new HBBCheckListItem(AppResources.HBB_Action_Suctioning, checkpoint, comment, HBBCheckListItemType.Question, ActivityType.Suction, null);            
        }

        private static HBBCheckListItem GetClampCordItm(Debrief.SessionSummary sessionSummary)
        {
            // 0 means no clamp was recorded. A time at or after
            // HintResolver.SuggestedMiniumWaitForCordClampMilliSeconds passes. A missing clamp
            // gives Question, and any earlier nonzero time gives Fail with the too-early comment.
            var hasNoValue = sessionSummary.FirstCordClampedStart == 0;
            var isAfter60 = sessionSummary.FirstCordClampedStart >= Debrief.HintResolver.SuggestedMiniumWaitForCordClampMilliSeconds;
            var type = isAfter60 ? HBBCheckListItemType.Pass : hasNoValue ? HBBCheckListItemType.Question : HBBCheckListItemType.Fail;
            var comment = isAfter60 ? null : hasNoValue ? AppResources.HBB_Comment_ClampCord_Question : AppResources.HBB_Comment_ClampCord_TooEarly;
                
            return new HBBCheckListItem(AppResources.HBB_Action_ClampCord, AppResources.HBB_Checkpoint_ClampCord, comment, type, ActivityType.ClampCord, null);
        }
        
        private static HBBCheckListItem GetSKinToSkinItem(Debrief.SessionSummary sessionSummary, bool isSimplifiedSession)
        {
            // Simplified sessions skip all timing checks and always return a Question item with
            // the question comment.
            if (isSimplifiedSession)
                return new HBBCheckListItem(AppResources.HBB_Action_SkinToSkin, AppResources.HBB_Checkpoint_SkinToSkin, AppResources.HBB_Comment_SkinToSkin_Question, HBBCheckListItemType.Question, ActivityType.SkinToSkin,null);

            var type = HBBCheckListItemType.Pass;
            string comment = null;

            // A start of 0 fails as missing, anything above 60000 fails as delayed, and 1 to 60000
            // inclusive passes with a null comment.
            if (sessionSummary.FirstSkinToSkinStart == 0)
            {
                type = HBBCheckListItemType.Fail;
                comment = AppResources.HBB_Comment_SkinToSkin_Missing;
            }
            else if (sessionSummary.FirstSkinToSkinStart > 60000)
            {
                type = HBBCheckListItemType.Fail;
                comment = AppResources.HBB_Comment_SkinToSkin_Delayed;
            }
            return new HBBCheckListItem(AppResources.HBB_Action_SkinToSkin, AppResources.HBB_Checkpoint_SkinToSkin, comment, type, ActivityType.SkinToSkin, null);
        }
        
        private static HBBCheckListItem GetStimulation(Debrief.SessionSummary summary)
        {
            // The timed yes/no check runs when there was no ventilation, or when stimulation
            // before the first ventilation lasted at most 30000 ms. Longer stimulation before
            // ventilation takes the else branch, which returns a Question item.
            if (!summary.HasVentilations || summary.StimulationBeforeFirstVentilationDuration <= 30 * 1000)
            {
                var type = HBBCheckListItemType.Pass;
                // Unlike the other builders, a passing stimulation item gets an empty string as
                // its comment, not null.
                var comment = "";
                // No stimulation periods fails first. Otherwise a first stimulation starting after
                // 30000 fails, so 31000 fails and 30000 passes.
                if (summary.StimulationPeriods == 0)
                {
                    comment = AppResources.HBB_Comment_Stimulation_None;
                    type = HBBCheckListItemType.Fail;
                }
                else if (summary.FirstStimulationStart > 30 * 1000)
                {
                    comment = AppResources.HBB_Comment_Stimulation_More_30s;
                    type = HBBCheckListItemType.Fail;
                }
                return new HBBCheckListItem(AppResources.HBB_Action_Stimulation,AppResources.HBB_Checkpoint_Stimulation_YesNo, comment, type, ActivityType.DryStimulate, null);
            }
            else
                return new HBBCheckListItem(AppResources.HBB_Action_Stimulation, AppResources.HBB_Checkpoint_Stimulation_Question,AppResources.HBB_Comment_Stimulation_Question, HBBCheckListItemType.Question, ActivityType.DryStimulate, null);
        }
    }
}
