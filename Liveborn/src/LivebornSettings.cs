/*
 * Typed wrapper over the cross-platform key-value settings store, where each property uses its own
 * name as the key and supplies a default when nothing is stored. Scalar settings are read and
 * written straight through. NeoBeat aliases and bonded NeoBeats are stored as JSON-serialized
 * dictionaries keyed by serial number and changed by read, modify and write back. Only the bonded
 * dictionary is cached in memory after its first read.
 */
using System.Collections.Generic;
using Liveborn.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Liveborn
{
    public class LivebornSettings
    {
        /// <summary>
        /// Filled on the first read of BondedNeoBeats and replaced on each write, so later reads
        /// skip deserialization.
        /// </summary>
        private Dictionary<string, long> _cachedBondedNeoBeats;
        private ISettings AppSettings => CrossSettings.Current;

        public int SessionDurationReminderAfterMinutes
        {
            get => AppSettings.GetValueOrDefault(nameof(SessionDurationReminderAfterMinutes), 10);
            set => AppSettings.AddOrUpdateValue(nameof(SessionDurationReminderAfterMinutes), value);
        }
        
        public bool SessionDurationReminderEnabled
        {
            get => AppSettings.GetValueOrDefault(nameof(SessionDurationReminderEnabled), false);
            set => AppSettings.AddOrUpdateValue(nameof(SessionDurationReminderEnabled), value);
        }
        
        public bool BreathingAssessmentReminderEnabled
        {
            get => AppSettings.GetValueOrDefault(nameof(BreathingAssessmentReminderEnabled), false);
            set => AppSettings.AddOrUpdateValue(nameof(BreathingAssessmentReminderEnabled), value);
        }

        public int BreathingAssessmentDurationSeconds
        {
            get => AppSettings.GetValueOrDefault(nameof(BreathingAssessmentDurationSeconds), 180);
            set => AppSettings.AddOrUpdateValue(nameof(BreathingAssessmentDurationSeconds), value);
        }

        /// <summary>
        /// When a settings object is serialized with Json.NET, the language is written by enum name
        /// rather than number; in the store it is kept as an int whose default is the device
        /// language.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Language Language
        {
            get => (Language)AppSettings.GetValueOrDefault(nameof(Language), (int)LocalizationProvider.GetDeviceLanguage());
            set => AppSettings.AddOrUpdateValue(nameof(Language), (int)value);
        }

        /// <summary>
        /// Returns null when no alias is stored for the serial number.
        /// </summary>
        public string GetAlias(string serialNumber)
        {
            if (NeobeatAliases.TryGetValue(serialNumber, out string alias))
                return alias;
            return null;
        }

        /// <summary>
        /// A null, empty or whitespace alias removes the entry instead of storing it, and the whole
        /// dictionary is then written back as JSON.
        /// </summary>
        public void SetAlias(string serialNumber, string alias)
        {
            var neobeatAliases = NeobeatAliases;
            neobeatAliases[serialNumber] = alias;
            if (string.IsNullOrWhiteSpace(alias))
                neobeatAliases.Remove(serialNumber);
            NeobeatAliases = neobeatAliases;
        }
        
        /// <summary>
        /// Deserialized anew on every access, so changes made to a returned dictionary are lost
        /// unless it is assigned back.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, string> NeobeatAliases
        {
            get
            {
                var json = AppSettings.GetValueOrDefault(nameof(NeobeatAliases), "{}");
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }
            set
            {
                var json = JsonConvert.SerializeObject(value);
                AppSettings.AddOrUpdateValue(nameof(NeobeatAliases), json);
            }
        }
        
        public bool HasNeoBeatBeenBonded(string serialNumber)
        {
            return BondedNeoBeats.TryGetValue(serialNumber, out var _);
        }

        /// <summary>
        /// Stores the current local time in ticks; only the presence of the key is checked by
        /// HasNeoBeatBeenBonded.
        /// </summary>
        public void MarkNeoBeatAsHasBonded(string serialNumber)
        {
            var bondedNeoBeats = BondedNeoBeats;
            bondedNeoBeats[serialNumber] = System.DateTime.Now.Ticks;
            BondedNeoBeats = bondedNeoBeats;
        }
        
        public void RemoveBondedNeoBeat(string serialNumber)
        {
            var bondedNeoBeats = BondedNeoBeats;
            bondedNeoBeats.Remove(serialNumber);
            BondedNeoBeats = bondedNeoBeats;
        }
        
        /// <summary>
        /// The getter hands out the cached instance itself, so the mark and remove methods change
        /// that instance in place before assigning it back to persist it.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, long> BondedNeoBeats
        {
            get
            {
                if (_cachedBondedNeoBeats != null)
                    return _cachedBondedNeoBeats;
                var json = AppSettings.GetValueOrDefault(nameof(BondedNeoBeats), "{}");
                _cachedBondedNeoBeats = JsonConvert.DeserializeObject<Dictionary<string, long>>(json);
                return _cachedBondedNeoBeats;
            }
            set
            {
                _cachedBondedNeoBeats = value;
                var json = JsonConvert.SerializeObject(value);
                AppSettings.AddOrUpdateValue(nameof(BondedNeoBeats), json);
            }
        }
        
        public bool TransferRawDataMoyo
        {
            get => AppSettings.GetValueOrDefault(nameof(TransferRawDataMoyo), false);
            set => AppSettings.AddOrUpdateValue(nameof(TransferRawDataMoyo), value);
        }
        
        public bool TransferRawDataNeoBeat
        {
            get => AppSettings.GetValueOrDefault(nameof(TransferRawDataNeoBeat), false);
            set => AppSettings.AddOrUpdateValue(nameof(TransferRawDataNeoBeat), value);
        }
        
        public bool SimplifiedRegistrationPage
        {
            get => AppSettings.GetValueOrDefault(nameof(SimplifiedRegistrationPage), false);
            set => AppSettings.AddOrUpdateValue(nameof(SimplifiedRegistrationPage), value);
        }
        
        public bool DebriefEnabled
        {
            get => AppSettings.GetValueOrDefault(nameof(DebriefEnabled), false);
            set => AppSettings.AddOrUpdateValue(nameof(DebriefEnabled), value);
        }
       
        public bool IsInDebugMode
        {
            get => AppSettings.GetValueOrDefault(nameof(IsInDebugMode), false);
            set => AppSettings.AddOrUpdateValue(nameof(IsInDebugMode), value);
        }
        
        public bool HasMarkedPotentiallyFailedObservationsAsNotUploadedNOT153
        {
            get => AppSettings.GetValueOrDefault(nameof(HasMarkedPotentiallyFailedObservationsAsNotUploadedNOT153), false);
            set => AppSettings.AddOrUpdateValue(nameof(HasMarkedPotentiallyFailedObservationsAsNotUploadedNOT153), value);
        }
        
        /// <summary>
        /// Stored in minutes with a default of 30, while the NeoBeat limit below is in seconds with
        /// a default of 120.
        /// </summary>
        public int MoyoMaxTimeDeviationMinutes
        {
            get => AppSettings.GetValueOrDefault(nameof(MoyoMaxTimeDeviationMinutes), 30);
            set => AppSettings.AddOrUpdateValue(nameof(MoyoMaxTimeDeviationMinutes), value);
        }
        
        public int NeoBeatMaxTimeDeviationSeconds
        {
            get => AppSettings.GetValueOrDefault(nameof(NeoBeatMaxTimeDeviationSeconds), 120);
            set => AppSettings.AddOrUpdateValue(nameof(NeoBeatMaxTimeDeviationSeconds), value);
        }
        
        /// <summary>
        /// No default value exists; it stays null until something assigns it.
        /// </summary>
        public string DeviceId
        {
            get => AppSettings.GetValueOrDefault(nameof(DeviceId), (string) null);
            set => AppSettings.AddOrUpdateValue(nameof(DeviceId), value);
        }
        
        /// <summary>
        /// Default retention is 30 days.
        /// </summary>
        public int DataRetentionDays
        {
            get => AppSettings.GetValueOrDefault(nameof(DataRetentionDays), 30);
            set => AppSettings.AddOrUpdateValue(nameof(DataRetentionDays), value);
        }
    }
}
