using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Liveborn.Models;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Upload;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: InternalsVisibleTo("Liveborn.Tests")]

namespace Liveborn
{
    /// <summary>
    /// The application: registers the shared services, then shows the registration page inside a
    /// NavigationPage, which the bottom menu and the viewer navigate in.
    /// </summary>
    public class App : Application
    {
        private readonly SessionRegistrationPage _sessionRegistrationPage;

        public App()
        {
            // Pages fetch these in their constructors, so they are registered before MainPage.
            DependencyService.RegisterSingleton(Settings);
            DependencyService.Register<B2CUserProvider>();
            DependencyService.Register<UploadManager>();
            DependencyService.Register<BottomMenuViewModel>();

            // The stored language holds from the first page on, also after a restart.
            Localization.LocalizationProvider.SetLanguage(Localization.LocalizationProvider.GetLanguage());
            _sessionRegistrationPage = new SessionRegistrationPage();
            MainPage = new NavigationPage(_sessionRegistrationPage);
        }

        /// <summary>
        /// The one settings object; DependencyService hands out the same instance.
        /// </summary>
        public static LivebornSettings Settings { get; } = new LivebornSettings();

        public static bool IsPhone => Device.Idiom == TargetIdiom.Phone;

        /// <summary>
        /// The shorter side of the screen in pixels, whatever the orientation.
        /// </summary>
        public static double ScreenWidth => Math.Min(Device.Info.PixelScreenSize.Width, Device.Info.PixelScreenSize.Height);

        public static double ScreenHeight => Math.Max(Device.Info.PixelScreenSize.Width, Device.Info.PixelScreenSize.Height);

        /// <summary>
        /// The shorter side in density-independent units, set by the platform before App is built.
        /// </summary>
        public static double DisplayScreenWidth { get; set; }

        public static double DisplayScreenHeight { get; set; }

        /// <summary>
        /// Font scale for texts read at arm's length on a tablet.
        /// </summary>
        public static double SizeMultiplier => IsPhone ? 1.0 : 1.5;

        public static bool IsOnline => Connectivity.NetworkAccess == NetworkAccess.Internet;

        /// <summary>
        /// One upload at a time: set by UploadManager while it sends.
        /// </summary>
        public static bool IsUploading { get; set; }

        /// <summary>
        /// The user of the last fetch; null when nobody is signed in.
        /// </summary>
        public static LivebornUser LoggedInUser { get; private set; }

        /// <summary>
        /// The window the interactive sign-in opens over, set by the platform.
        /// </summary>
        public static object ParentWindow { get; set; }

        /// <summary>
        /// While on, pages colour their layouts so their bounds can be seen.
        /// </summary>
        public static bool DebugRainbow { get; set; }

        public static async Task<LivebornUser> GetLoggedInUserAsync()
        {
            LoggedInUser = await DependencyService.Get<UploadManager>().GetLoggedInUserAsync();
            return LoggedInUser;
        }

        public static async Task LoginAsync()
        {
            await DependencyService.Get<B2CUserProvider>().LoginAsync(ParentWindow);
            await GetLoggedInUserAsync();
        }

        public static async Task LogOut()
        {
            await DependencyService.Get<B2CUserProvider>().LogOutAsync();
            LoggedInUser = null;
        }

        /// <summary>
        /// Starts a session as the start button does, locked to no NeoBeat.
        /// </summary>
        public void StartSession()
        {
            _sessionRegistrationPage.StartSession(this, string.Empty);
        }

        protected override void OnStart()
        {
            // Knowing the user at start lets the history page upload without a visit to Settings.
            GetLoggedInUserAsync().SafeFireAndForget();
        }
    }
}
