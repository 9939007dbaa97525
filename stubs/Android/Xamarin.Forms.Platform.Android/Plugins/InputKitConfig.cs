// Stands in for Xamarin.Forms.InputKit's Android start-up (Plugin.InputKit.Platforms.Droid.Config).
using Android.App;
using Android.OS;

namespace Plugin.InputKit.Platforms.Droid
{
    public static class Config
    {
        /// <summary>
        /// InputKit's controls are plain Forms views here, so no Android renderers need setting up.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
        }
    }
}
