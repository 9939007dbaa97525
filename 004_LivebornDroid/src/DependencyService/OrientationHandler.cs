using Android.OS;
using Liveborn.Models;

namespace Liveborn.Droid.DependencyService
{
    public class OrientationHandler : IOrientationHandler
    {
        /// <summary>
        /// Both methods return without changing the orientation.
        /// </summary>
        public void ForceLandscape()
        {
        }

        public void ForcePortrait()
        {
        }
    }
}
