using Liveborn.Util;
using System;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.TimeZoneProvider))]
namespace Liveborn.Droid.DependencyService
{
    public class TimeZoneProvider : ITimeZoneProvider
    {
        public string GetLocalIanaTimezoneName()
        {
            // Returns the standard-time name of the device's local zone.
            return TimeZoneInfo.Local.StandardName;
        }
    }
}
