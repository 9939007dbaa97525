/*
 * Builds MoyoData once from string and boolean extras on the main activity's launch Intent, caches
 * it statically and clears the Intent so the same launch is not read twice. NullifyMoyoData drops
 * both, so the next GetMoyoData call returns null unless a new Intent has been set.
 */
using Android.Content;
using Liveborn.Moyo;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.MoyoDataProvider))]
namespace Liveborn.Droid.DependencyService
{
    public class MoyoDataProvider : IMoyoDataProvider
    {
        /// <summary>
        /// Shared by all instances; it stays null until a successful read, and NullifyMoyoData
        /// resets it to null.
        /// </summary>
        private static MoyoData _moyoData;
        private static readonly string STUDY_ID_KEY = "STUDY_ID_KEY";
        private static readonly string OBSERVER_ID_KEY = "OBSERVER_ID_KEY";
        private static readonly string MOYO_SN_KEY = "MOYO_SN_KEY";
        private static readonly string MOYO_START_TIME_KEY = "MOYO_START_TIME_KEY";
        public static readonly string START_SESSION = "START_SESSION";

        public MoyoData GetMoyoData()
        {
            if (_moyoData == null)
            {
                Intent intent = MainActivity.Instance.Intent;
                // Nullify intent, so MoyoData only gets initialized once and never again.
                MainActivity.Instance.Intent = null;

                if (intent == null) {
                    // Nothing is cached on this path, so a later call can still succeed if the
                    // activity gets a new Intent.
                    return null; 
                }
                
                string studyId = intent.GetStringExtra(STUDY_ID_KEY);
                string observerId = intent.GetStringExtra(OBSERVER_ID_KEY);
                string moyoSN = intent.GetStringExtra(MOYO_SN_KEY);
                string moyoStartTime = intent.GetStringExtra(MOYO_START_TIME_KEY);
                // A missing string extra comes back null, and a missing START_SESSION flag
                // defaults to false.
                bool startSession = intent.GetBooleanExtra(START_SESSION, false);

                _moyoData = new MoyoData(studyId, observerId, moyoSN, moyoStartTime, startSession);
            }
                       
            return _moyoData;
        }

        public void NullifyMoyoData()
        {
            MainActivity.Instance.Intent = null;
            _moyoData = null;
        }
    }
}
