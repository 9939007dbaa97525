using System.Collections.Generic;
using Liveborn.Localization;

namespace Liveborn.Models
{
    /// <summary>
    /// The signed-in user as the backend's "User" endpoint returns it: the name and which data the
    /// user has agreed to share.
    /// </summary>
    public class LivebornUser
    {
        public string UserName { get; set; }

        public bool ApprovedLiveBorn { get; set; }

        public bool ApprovedNeoBeat { get; set; }

        public bool ApprovedMoyo { get; set; }

        /// <summary>
        /// True when sessions may not be shared, or a raw-data transfer switched on in the settings
        /// lacks its agreement.
        /// </summary>
        public bool IsDataAgreementMissing(LivebornSettings settings)
        {
            return !ApprovedLiveBorn
                   || (settings.TransferRawDataNeoBeat && !ApprovedNeoBeat)
                   || (settings.TransferRawDataMoyo && !ApprovedMoyo);
        }

        /// <summary>
        /// Names each data kind whose agreement is missing, raw data only when its transfer is on.
        /// </summary>
        public string GetMissingAgreementText()
        {
            var missing = new List<string>();
            if (!ApprovedLiveBorn)
            {
                missing.Add(AppResources.SessionHistoryHeader);
            }
            if (App.Settings.TransferRawDataNeoBeat && !ApprovedNeoBeat)
            {
                missing.Add(AppResources.NeoBeatRawData);
            }
            if (App.Settings.TransferRawDataMoyo && !ApprovedMoyo)
            {
                missing.Add(AppResources.MoyoData);
            }
            return string.Format(AppResources.MissingDataAgreement, string.Join(", ", missing));
        }
    }
}
