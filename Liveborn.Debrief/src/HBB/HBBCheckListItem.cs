namespace Liveborn.Debrief.HBB
{
    /// <summary>
    /// Et item i HBB Checkliste
    /// </summary>
    public class HBBCheckListItem
    {
        /// <summary>
        /// Builds one immutable checklist row. Checkpoint comment and subtitle may be null; the
        /// stimulation row passes an empty string instead of null when it passes, so callers should
        /// treat both null and empty as no comment.
        /// </summary>
        public HBBCheckListItem(string actionText, string checkPointText, string checkPointComment, HBBCheckListItemType type, ActivityType activityType, string activitySubTitle)
        {
            ActionText = actionText;
            CheckPointText = checkPointText;
            CheckPointComment = checkPointComment;
            Type = type;
            ActivityType = activityType;
            // Only the two ventilation rows set a subtitle, which tells the start row apart from
            // the continue row since both share ActivityType.Ventilation.
            ActivitySubTitle = activitySubTitle;
        }

        /// <summary>
        /// En beskrivelse af den handling der foretages
        /// </summary>
        public string ActionText { get; }

        /// <summary>
        /// En tjekpunktstekst knyttet til handlingen (hvis nogen)
        /// </summary>
        public string CheckPointText { get; }

        /// <summary>
        /// Kommentar til tjekpunktet (hvis nogen) 
        /// </summary>
        public string CheckPointComment { get; }

        /// <summary>
        /// Status for tjekpunktet
        /// </summary>
        public HBBCheckListItemType Type { get; }
        
        /// <summary>
        /// Activity type
        /// </summary>
        public ActivityType ActivityType { get; }

        /// <summary>
        /// Subtitle on debrief. used when start and end of a type
        /// </summary>
        public string ActivitySubTitle { get; }
    }
}
