/*
 * Android's orientation service; both methods are empty, so forcing landscape or portrait changes
 * nothing.
 */
using Android.OS;
using Liveborn.Models;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.OrientationHandler))]
namespace Liveborn.Droid.DependencyService
{
    public class OrientationHandler : IOrientationHandler
    {
        public void ForceLandscape()
        {
        }

        public void ForcePortrait()
        {
        }
    }
}
