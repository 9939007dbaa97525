/*
 * Hosts the shared Xamarin.Forms app on Android and hands system callbacks back to shared code.
 * OnCreate initialises analytics, Essentials, InputKit and Forms, builds App, then exposes the
 * activity through Instance and App.ParentWindow. Permission and Bluetooth replies reach waiting
 * code through the three TaskCompletionSource properties, completed by OnRequestPermissionsResult
 * or OnActivityResult. A promise left null is skipped, so it must be set before the request. Other
 * activity results go to the sign-in continuation helper.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Provider;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using OxyPlot.Xamarin.Forms.Platform.Android;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Plugin.InputKit.Platforms.Droid;
using Android.Graphics;
using Android.Views;
using Android.Runtime;
using System.Linq;
using Microsoft.Identity.Client;
using Liveborn.Droid.DependencyService;

namespace Liveborn.Droid
{
    /// <summary>
    /// The listed ConfigChanges let the activity handle size and orientation changes itself instead
    /// of being recreated.
    /// </summary>
    [Activity(Label = "Liveborn",
        Theme = "@style/AppTheme.LaunchScreen",
        MainLauncher = true,
        ScreenOrientation = ScreenOrientation.Portrait,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        public App App;

        /// <summary>
        /// Null until OnCreate runs; each newly created activity overwrites it.
        /// </summary>
        public static MainActivity Instance { get; private set; }

        public TaskCompletionSource<Boolean> BluetoothEnablePromise { get; set; }

        public TaskCompletionSource<Boolean> LocationPermissionPromise { get; set; }

        public TaskCompletionSource<Boolean> StoragePermissionPromise { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Swaps the launch-screen theme for the main theme before base.OnCreate, so the splash
            // style only shows during start-up.
            SetTheme(Resource.Style.AppTheme);
            base.OnCreate(savedInstanceState);

            AppCenter.Start("<app-center-secret>", typeof(Analytics), typeof(Crashes));
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Plugin.InputKit.Platforms.Droid.Config.Init(this, savedInstanceState);

            // Forms must be initialised before LoadApplication below.
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            global::Xamarin.Forms.FormsMaterial.Init(this, savedInstanceState);

            Instance = this;

            PlotViewRenderer.Init();
            // Pixels divided by density give device-independent units, and Min/Max make width the
            // shorter side whatever the orientation, e.g. 1080x2340 pixels at density 3 gives
            // width 360 and height 780.
            Liveborn.App.DisplayScreenWidth = Math.Min(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels) / Resources.DisplayMetrics.Density;
            Liveborn.App.DisplayScreenHeight = Math.Max(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels) / Resources.DisplayMetrics.Density;

            App = new App();
            LoadApplication(App);
            Liveborn.App.ParentWindow = this;

            // White status bar with dark icons via LightStatusBar.
            Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
            Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
            Window.SetStatusBarColor(Android.Graphics.Color.White);

            if (Intent != null)
            {
                // A launch intent carrying this extra as true starts a session straight away.
                if (Intent.GetBooleanExtra(MoyoDataProvider.START_SESSION, false))
                    App.StartSession();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == PermissionHelper.StorageRequestCode)
            {
                // An empty or null result array counts as denied, and every requested permission
                // must be granted for true.
                var storageAccepted = grantResults != null && grantResults.Length > 0 && grantResults.All(g => g == Permission.Granted);
                // TrySetResult does not throw if the promise was already completed.
                StoragePermissionPromise?.TrySetResult(storageAccepted);
            }
            else if (requestCode == PermissionHelper.LocationRequestCode)
            {
                var locationAccepted = grantResults != null && grantResults.Length > 0 && grantResults.All(g => g == Permission.Granted);
                LocationPermissionPromise?.TrySetResult(locationAccepted);
            }

            // Also forwarded to Essentials so its own permission requests complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        override protected void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == PermissionHelper.EnableBluetoothRequest)
            {
                // Result.Ok counts as enabled (the system screen returns no data); cancel resolves
                // false so the waiting task never hangs.
                if (resultCode == Result.Ok)
                    BluetoothEnablePromise?.TrySetResult(true);
                else
                    BluetoothEnablePromise?.TrySetResult(false);
                // This request is handled here alone and is not forwarded to the sign-in helper.
                return;
            }

            // Any other result goes to the MSAL helper so an interactive sign-in can resume.
            AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(requestCode, resultCode, data);
        }
    }
}
