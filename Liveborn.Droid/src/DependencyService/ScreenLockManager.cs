/*
 * Sets or clears the keep-screen-on flag on the main activity's window, so passing true keeps the
 * display from dimming and locking while it is shown.
 */
using Android.App;
using Android.Views;
using Liveborn.Models;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.ScreenLockManager))]
namespace Liveborn.Droid.DependencyService
{
    public class ScreenLockManager : IScreenLockManager
    {
        public void DisableScreenLock(bool disabled)
        {
            if (disabled)
            {
                MainActivity.Instance.Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
                return;
            }

            MainActivity.Instance.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }
    }
}
