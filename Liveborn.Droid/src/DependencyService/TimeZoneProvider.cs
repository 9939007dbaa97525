using Liveborn.Util;
using System;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.TimeZoneProvider))]
namespace Liveborn.Droid.DependencyService
{
    public class TimeZoneProvider : ITimeZoneProvider
    {
        public string GetLocalIanaTimezoneName()
        {
            // The zone's id, such as "Europe/Oslo"; StandardName is only a display name.
            return TimeZoneInfo.Local.Id;
        }
    }
}
