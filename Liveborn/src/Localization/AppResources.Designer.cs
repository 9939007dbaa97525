namespace Liveborn.Localization {
    using System.Reflection;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class AppResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Liveborn.Localization.AppResources", typeof(AppResources).GetTypeInfo().Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ActivityNameBreathing => ResourceManager.GetString("ActivityNameBreathing", resourceCulture);
        public static string ActivityNameCheckHr => ResourceManager.GetString("ActivityNameCheckHr", resourceCulture);
        public static string ActivityNameClampCord => ResourceManager.GetString("ActivityNameClampCord", resourceCulture);
        public static string ActivityNameDryStimulate => ResourceManager.GetString("ActivityNameDryStimulate", resourceCulture);
        public static string ActivityNameGasping => ResourceManager.GetString("ActivityNameGasping", resourceCulture);
        public static string ActivityNameImproveVentilation => ResourceManager.GetString("ActivityNameImproveVentilation", resourceCulture);
        public static string ActivityNameNotBreathing => ResourceManager.GetString("ActivityNameNotBreathing", resourceCulture);
        public static string ActivityNameOther => ResourceManager.GetString("ActivityNameOther", resourceCulture);
        public static string ActivityNameSkinToSkin => ResourceManager.GetString("ActivityNameSkinToSkin", resourceCulture);
        public static string ActivityNameSuction => ResourceManager.GetString("ActivityNameSuction", resourceCulture);
        public static string ActivityNameVentilation => ResourceManager.GetString("ActivityNameVentilation", resourceCulture);
        public static string AddAlias => ResourceManager.GetString("AddAlias", resourceCulture);
        public static string AddEpisode => ResourceManager.GetString("AddEpisode", resourceCulture);
        public static string Alias => ResourceManager.GetString("Alias", resourceCulture);
        public static string BreathingAssessmentPopupText => ResourceManager.GetString("BreathingAssessmentPopupText", resourceCulture);
        public static string Cancel => ResourceManager.GetString("Cancel", resourceCulture);
        public static string CancellingFileTransfer => ResourceManager.GetString("CancellingFileTransfer", resourceCulture);
        public static string DataTransferred => ResourceManager.GetString("DataTransferred", resourceCulture);
        public static string Debrief => ResourceManager.GetString("Debrief", resourceCulture);
        public static string DebriefDiscussion => ResourceManager.GetString("DebriefDiscussion", resourceCulture);
        public static string DebriefObservation => ResourceManager.GetString("DebriefObservation", resourceCulture);
        public static string DebriefPerformedLabel => ResourceManager.GetString("DebriefPerformedLabel", resourceCulture);
        public static string DebriefRecommendation => ResourceManager.GetString("DebriefRecommendation", resourceCulture);
        public static string DebriefSettingsDescription => ResourceManager.GetString("DebriefSettingsDescription", resourceCulture);
        public static string DebriefSettingsTitle => ResourceManager.GetString("DebriefSettingsTitle", resourceCulture);
        public static string FirmwareTimeRemaining => ResourceManager.GetString("FirmwareTimeRemaining", resourceCulture);
        public static string GetData => ResourceManager.GetString("GetData", resourceCulture);
        public static string HBBActionTitle => ResourceManager.GetString("HBBActionTitle", resourceCulture);
        public static string HistoryMissingInternet => ResourceManager.GetString("HistoryMissingInternet", resourceCulture);
        public static string HistoryNotLoggedIn => ResourceManager.GetString("HistoryNotLoggedIn", resourceCulture);
        public static string HistoryTableHeaderDuration => ResourceManager.GetString("HistoryTableHeaderDuration", resourceCulture);
        public static string HistoryTableHeaderSessionId => ResourceManager.GetString("HistoryTableHeaderSessionId", resourceCulture);
        public static string HistoryTableHeaderStart => ResourceManager.GetString("HistoryTableHeaderStart", resourceCulture);
        public static string HistoryTableHeaderStatus => ResourceManager.GetString("HistoryTableHeaderStatus", resourceCulture);
        public static string HistoryUploadFiles => ResourceManager.GetString("HistoryUploadFiles", resourceCulture);
        public static string HistoryXSessionsMissingInfoPlural => ResourceManager.GetString("HistoryXSessionsMissingInfoPlural", resourceCulture);
        public static string HistoryXSessionsMissingInfoSingle => ResourceManager.GetString("HistoryXSessionsMissingInfoSingle", resourceCulture);
        public static string HistoryXSessionsWithoutMoyoEpisodesPlural => ResourceManager.GetString("HistoryXSessionsWithoutMoyoEpisodesPlural", resourceCulture);
        public static string HistoryXSessionsWithoutMoyoEpisodesSingle => ResourceManager.GetString("HistoryXSessionsWithoutMoyoEpisodesSingle", resourceCulture);
        public static string HistoryXSessionsWithoutNeoBeatEpisodesPlural => ResourceManager.GetString("HistoryXSessionsWithoutNeoBeatEpisodesPlural", resourceCulture);
        public static string HistoryXSessionsWithoutNeoBeatEpisodesSingle => ResourceManager.GetString("HistoryXSessionsWithoutNeoBeatEpisodesSingle", resourceCulture);
        public static string InvalidSerialMessage => ResourceManager.GetString("InvalidSerialMessage", resourceCulture);
        public static string InvalidSerialTitle => ResourceManager.GetString("InvalidSerialTitle", resourceCulture);
        public static string Link => ResourceManager.GetString("Link", resourceCulture);
        public static string LinkNeoBeatErrorMessage => ResourceManager.GetString("LinkNeoBeatErrorMessage", resourceCulture);
        public static string LinkedNeoBeatPlural => ResourceManager.GetString("LinkedNeoBeatPlural", resourceCulture);
        public static string LinkedNeoBeatSingle => ResourceManager.GetString("LinkedNeoBeatSingle", resourceCulture);
        public static string LinkingNeobeatsMessage => ResourceManager.GetString("LinkingNeobeatsMessage", resourceCulture);
        public static string LockNeoBeatFirstDetected => ResourceManager.GetString("LockNeoBeatFirstDetected", resourceCulture);
        public static string LockNeoBeatSelectedLabel => ResourceManager.GetString("LockNeoBeatSelectedLabel", resourceCulture);
        public static string MenuHistory => ResourceManager.GetString("MenuHistory", resourceCulture);
        public static string MenuHome => ResourceManager.GetString("MenuHome", resourceCulture);
        public static string MenuSettings => ResourceManager.GetString("MenuSettings", resourceCulture);
        public static string MissingDataAgreement => ResourceManager.GetString("MissingDataAgreement", resourceCulture);
        public static string MissingInputText => ResourceManager.GetString("MissingInputText", resourceCulture);
        public static string MissingInputTitle => ResourceManager.GetString("MissingInputTitle", resourceCulture);
        public static string MissingMoyoDateTimeMessage => ResourceManager.GetString("MissingMoyoDateTimeMessage", resourceCulture);
        public static string MissingMoyoDateTimeTitle => ResourceManager.GetString("MissingMoyoDateTimeTitle", resourceCulture);
        public static string MoyoData => ResourceManager.GetString("MoyoData", resourceCulture);
        public static string MoyoDeleteSectionLine => ResourceManager.GetString("MoyoDeleteSectionLine", resourceCulture);
        public static string MoyoOnlyCase => ResourceManager.GetString("MoyoOnlyCase", resourceCulture);
        public static string MoyoSerialNumber => ResourceManager.GetString("MoyoSerialNumber", resourceCulture);
        public static string NeoBeatFileTransferFileNoFilesFound => ResourceManager.GetString("NeoBeatFileTransferFileNoFilesFound", resourceCulture);
        public static string NeoBeatFileTransferFileNotCloseEnough => ResourceManager.GetString("NeoBeatFileTransferFileNotCloseEnough", resourceCulture);
        public static string NeoBeatId => ResourceManager.GetString("NeoBeatId", resourceCulture);
        public static string NeoBeatRawData => ResourceManager.GetString("NeoBeatRawData", resourceCulture);
        public static string NeoBeatSwitchLabel => ResourceManager.GetString("NeoBeatSwitchLabel", resourceCulture);
        public static string Neobeat => ResourceManager.GetString("Neobeat", resourceCulture);
        public static string Neobeats => ResourceManager.GetString("Neobeats", resourceCulture);
        public static string No => ResourceManager.GetString("No", resourceCulture);
        public static string NoLinkedNeoBeats => ResourceManager.GetString("NoLinkedNeoBeats", resourceCulture);
        public static string OK => ResourceManager.GetString("OK", resourceCulture);
        public static string OutcomeAlive => ResourceManager.GetString("OutcomeAlive", resourceCulture);
        public static string OutcomeDead => ResourceManager.GetString("OutcomeDead", resourceCulture);
        public static string PickerTextSecondSection => ResourceManager.GetString("PickerTextSecondSection", resourceCulture);
        public static string RawDataHeading => ResourceManager.GetString("RawDataHeading", resourceCulture);
        public static string RawDataMoyo => ResourceManager.GetString("RawDataMoyo", resourceCulture);
        public static string RawDataNeoBeat => ResourceManager.GetString("RawDataNeoBeat", resourceCulture);
        public static string RegistrationCancelConfirmation => ResourceManager.GetString("RegistrationCancelConfirmation", resourceCulture);
        public static string RegistrationCompleteConfirmation => ResourceManager.GetString("RegistrationCompleteConfirmation", resourceCulture);
        public static string RegistrationInactivityMessage => ResourceManager.GetString("RegistrationInactivityMessage", resourceCulture);
        public static string RegistrationInactivityTitle => ResourceManager.GetString("RegistrationInactivityTitle", resourceCulture);
        public static string RegistrationReminderCancel => ResourceManager.GetString("RegistrationReminderCancel", resourceCulture);
        public static string RegistrationReminderContinue => ResourceManager.GetString("RegistrationReminderContinue", resourceCulture);
        public static string RegistrationReminderMessage => ResourceManager.GetString("RegistrationReminderMessage", resourceCulture);
        public static string RegistrationReminderTitle => ResourceManager.GetString("RegistrationReminderTitle", resourceCulture);
        public static string RetentionDaysDescription => ResourceManager.GetString("RetentionDaysDescription", resourceCulture);
        public static string RetentionDaysFootNote => ResourceManager.GetString("RetentionDaysFootNote", resourceCulture);
        public static string RetentionDaysTitle => ResourceManager.GetString("RetentionDaysTitle", resourceCulture);
        public static string Save => ResourceManager.GetString("Save", resourceCulture);
        public static string SerialNumber => ResourceManager.GetString("SerialNumber", resourceCulture);
        public static string SessionHistoryHeader => ResourceManager.GetString("SessionHistoryHeader", resourceCulture);
        public static string SessionHistoryLoading => ResourceManager.GetString("SessionHistoryLoading", resourceCulture);
        public static string SessionTypeClinical => ResourceManager.GetString("SessionTypeClinical", resourceCulture);
        public static string SettingsBreathingAssessmentPopupBefore => ResourceManager.GetString("SettingsBreathingAssessmentPopupBefore", resourceCulture);
        public static string SettingsBreathingAssessmentReminderTitle => ResourceManager.GetString("SettingsBreathingAssessmentReminderTitle", resourceCulture);
        public static string SettingsBreathingAssessmentSeconds => ResourceManager.GetString("SettingsBreathingAssessmentSeconds", resourceCulture);
        public static string SettingsChangeAlias => ResourceManager.GetString("SettingsChangeAlias", resourceCulture);
        public static string SettingsLogin => ResourceManager.GetString("SettingsLogin", resourceCulture);
        public static string SettingsLogout => ResourceManager.GetString("SettingsLogout", resourceCulture);
        public static string SettingsMoyoMaxTimeDeviation => ResourceManager.GetString("SettingsMoyoMaxTimeDeviation", resourceCulture);
        public static string SettingsNeoBeatMaxTimeDeviation => ResourceManager.GetString("SettingsNeoBeatMaxTimeDeviation", resourceCulture);
        public static string SettingsSelectLanguage => ResourceManager.GetString("SettingsSelectLanguage", resourceCulture);
        public static string SettingsSessionLength => ResourceManager.GetString("SettingsSessionLength", resourceCulture);
        public static string SettingsTitle => ResourceManager.GetString("SettingsTitle", resourceCulture);
        public static string SettingsUserStatusTitle => ResourceManager.GetString("SettingsUserStatusTitle", resourceCulture);
        public static string SettingsUserStatusVersion => ResourceManager.GetString("SettingsUserStatusVersion", resourceCulture);
        public static string ShowReminder => ResourceManager.GetString("ShowReminder", resourceCulture);
        public static string SimplifiedDescription => ResourceManager.GetString("SimplifiedDescription", resourceCulture);
        public static string SimplifiedTitle => ResourceManager.GetString("SimplifiedTitle", resourceCulture);
        public static string StartPageBabyBorn => ResourceManager.GetString("StartPageBabyBorn", resourceCulture);
        public static string StartPageStart => ResourceManager.GetString("StartPageStart", resourceCulture);
        public static string TurnOnBluetoothPrompt => ResourceManager.GetString("TurnOnBluetoothPrompt", resourceCulture);
        public static string TurnOnBluetoothTitle => ResourceManager.GetString("TurnOnBluetoothTitle", resourceCulture);
        public static string UnexpectedError => ResourceManager.GetString("UnexpectedError", resourceCulture);
        public static string ViewNeoBeatList => ResourceManager.GetString("ViewNeoBeatList", resourceCulture);
        public static string ViewerBreathing => ResourceManager.GetString("ViewerBreathing", resourceCulture);
        public static string ViewerCommentsLabel => ResourceManager.GetString("ViewerCommentsLabel", resourceCulture);
        public static string ViewerCommentsSubTitle => ResourceManager.GetString("ViewerCommentsSubTitle", resourceCulture);
        public static string ViewerEvents => ResourceManager.GetString("ViewerEvents", resourceCulture);
        public static string ViewerHeartRate => ResourceManager.GetString("ViewerHeartRate", resourceCulture);
        public static string ViewerInputLabelAdditionalComments => ResourceManager.GetString("ViewerInputLabelAdditionalComments", resourceCulture);
        public static string ViewerInputLabelClinicalSession => ResourceManager.GetString("ViewerInputLabelClinicalSession", resourceCulture);
        public static string ViewerInputLabelMoyoSn => ResourceManager.GetString("ViewerInputLabelMoyoSn", resourceCulture);
        public static string ViewerInputLabelMoyoStartTime => ResourceManager.GetString("ViewerInputLabelMoyoStartTime", resourceCulture);
        public static string ViewerInputLabelNumberOfProviders => ResourceManager.GetString("ViewerInputLabelNumberOfProviders", resourceCulture);
        public static string ViewerInputLabelObserverId => ResourceManager.GetString("ViewerInputLabelObserverId", resourceCulture);
        public static string ViewerInputLabelSessionID => ResourceManager.GetString("ViewerInputLabelSessionID", resourceCulture);
        public static string ViewerInputLabelSessionOutcome => ResourceManager.GetString("ViewerInputLabelSessionOutcome", resourceCulture);
        public static string ViewerSummaryDelete => ResourceManager.GetString("ViewerSummaryDelete", resourceCulture);
        public static string ViewerSummaryDeleteQuestion => ResourceManager.GetString("ViewerSummaryDeleteQuestion", resourceCulture);
        public static string ViewerSummaryDeleteTitle => ResourceManager.GetString("ViewerSummaryDeleteTitle", resourceCulture);
        public static string ViewerSummarySave => ResourceManager.GetString("ViewerSummarySave", resourceCulture);
        public static string ViewerSummaryTitle => ResourceManager.GetString("ViewerSummaryTitle", resourceCulture);
        public static string ViewerTime => ResourceManager.GetString("ViewerTime", resourceCulture);
        public static string VisibleNeoBeat => ResourceManager.GetString("VisibleNeoBeat", resourceCulture);
        public static string Yes => ResourceManager.GetString("Yes", resourceCulture);
    }
}
