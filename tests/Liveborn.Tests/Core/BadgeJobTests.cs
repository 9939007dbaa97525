/*
 * Starts the app, saves one session waiting for upload and one already uploaded, and then polls
 * until the badge in the bottom menu of the session registration page is visible and shows the
 * number of not-uploaded sessions.
 */
using System;
using System.Linq;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tests.Start;
using Zalrevel.NeoBeat.Forms.Views;
using Xunit;

namespace Liveborn.Tests.Core
{
    [Collection("Start")]
    public class BadgeJobTests
    {
        [Fact]
        public void TheHistoryBadgeShowsHowManySessionsAreNotUploaded()
        {
            using (var app = new StartedApp())
            {
                var page = app.WaitForPage<SessionRegistrationPage>();
                var database = SessionDatabaseProvider.Database;
                database.InsertSession(SessionDatabaseTests.CompleteSession(DateTime.UtcNow)).Wait();
                database.InsertSession(SessionDatabaseTests.CompleteSession(DateTime.UtcNow, uploaded: true)).Wait();
                // The expected text is counted from the whole database rather than fixed at 1, so
                // sessions saved earlier in the same shared database also count toward it.
                var expected = database.GetSessionsSortedByDateDescAsync().Result.Count(s => !s.IsUploaded).ToString();

                Badge badge = null;
                // The menu and badge are looked up again on every poll because they may not exist
                // yet; Single requires exactly one badge under the menu.
                StartedApp.WaitUntil(() => (badge = page.Descendants().OfType<BottomMenu>().FirstOrDefault()?.Descendants().OfType<Badge>().Single()) != null
                    && badge.IsVisible && badge.Text == expected);
            }
        }
    }
}
