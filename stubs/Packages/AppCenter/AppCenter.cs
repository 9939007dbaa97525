// Stands in for Microsoft.AppCenter (analytics and crash reporting): a plain service that records nothing.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// Starts the given services; with no AppCenter service to report to, nothing is sent or kept.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
