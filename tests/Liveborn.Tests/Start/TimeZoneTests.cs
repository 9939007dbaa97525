/*
 * Starts the app and checks that a new Session's TimeZone is an IANA id, by requiring the runtime
 * to convert it to a Windows id.
 */
using System;
using Liveborn.Models;
using Xunit;

namespace Liveborn.Tests.Start
{
    [Collection("Start")]
    public class TimeZoneTests
    {
        [Fact]
        public void ASessionStoresTheDevicesIanaTimeZoneId()
        {
            using (new StartedApp())
            {
                var timeZone = new Session().TimeZone;
                Assert.True(TimeZoneInfo.TryConvertIanaIdToWindowsId(timeZone, out _), timeZone);
            }
        }
    }
}
