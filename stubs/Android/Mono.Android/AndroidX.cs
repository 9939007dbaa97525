// Stands in for AndroidX.Core (ContextCompat, ActivityCompat) and the namespaces Liveborn.Droid imports without using.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// Shows the system's permission dialog; the user's answer goes to OnRequestPermissionsResult.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => activity.RequestPermissions(permissions, requestCode);
    }
}

namespace Android.Locations
{
    internal static class Namespace
    {
    }
}

namespace Android.Provider
{
    internal static class Namespace
    {
    }
}
