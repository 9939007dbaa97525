// Stands in for Xamarin.Essentials on Android: Platform, Connectivity and AppInfo.
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Connectivity and AppInfo need no activity here.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
        }

        /// <summary>
        /// Completes Essentials' own permission requests; the project starts none.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        private static EventHandler<ConnectivityChangedEventArgs> _changed;

        /// <summary>
        /// Internet while a network interface other than loopback is up, as the machine reports it.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                if (_changed == null)
                    NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
                _changed += value;
            }
            remove
            {
                _changed -= value;
                if (_changed == null)
                    NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
            }
        }

        private static void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            var args = new ConnectivityChangedEventArgs(e.IsAvailable ? NetworkAccess.Internet : NetworkAccess.None);
            Looper.MainLooper.Post(() => _changed?.Invoke(null, args));
        }
    }

    /// <summary>
    /// Read from the app's AndroidManifest.xml (versionName, versionCode), as Android's package manager does.
    /// </summary>
    public static class AppInfo
    {
        private static readonly XNamespace _android = "http://schemas.android.com/apk/res/android";
        private static readonly Lazy<XElement> _manifest = new Lazy<XElement>(() => XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")));

        public static string VersionString => (string)_manifest.Value.Attribute(_android + "versionName");

        public static string BuildString => (string)_manifest.Value.Attribute(_android + "versionCode");
    }
}
