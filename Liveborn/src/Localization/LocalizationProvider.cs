using System;
using System.Globalization;
using Xamarin.Forms;

namespace Liveborn.Localization
{
    /// <summary>
    /// Chooses the language of the app's texts and of the debrief texts, and tells the pages
    /// that rebuild themselves when it changes.
    /// </summary>
    public static class LocalizationProvider
    {
        private const string LanguageChangedMessage = "LanguageChanged";

        /// <summary>
        /// French when the device's language is French, otherwise English.
        /// </summary>
        public static Language GetDeviceLanguage()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? Language.French : Language.English;
        }

        public static Language GetLanguage()
        {
            return App.Settings.Language;
        }

        /// <summary>
        /// Stores the language, points both resource classes at it and then calls the subscribers.
        /// </summary>
        public static void SetLanguage(Language language)
        {
            App.Settings.Language = language;
            var culture = new CultureInfo(language == Language.French ? "fr" : "en");
            AppResources.Culture = culture;
            Debrief.Localization.AppResources.Culture = culture;
            MessagingCenter.Send<object>(language, LanguageChangedMessage);
        }

        /// <summary>
        /// File name of the language's flag image under Liveborn.Images.Flags.
        /// </summary>
        public static string GetFlag(Language language)
        {
            return language == Language.French ? "fr.png" : "en.png";
        }

        /// <summary>
        /// The callback's owner is held weakly, so a page that is gone stops being called.
        /// </summary>
        public static void SubscribeToLanguageChange(Action<object> onLanguageChanged)
        {
            MessagingCenter.Subscribe(onLanguageChanged.Target, LanguageChangedMessage, onLanguageChanged);
        }
    }
}
