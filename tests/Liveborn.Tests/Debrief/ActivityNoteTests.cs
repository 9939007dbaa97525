/*
 * Checks that a note containing the field separator ';' survives a round trip through ToCsv and
 * the CSV constructor as ':', and that the deleted flag is kept.
 */
using Liveborn.Debrief;
using Xunit;

namespace Liveborn.Tests.Debrief
{
    public class ActivityNoteTests
    {
        [Fact]
        public void ANoteWithTheFieldSeparatorKeepsItsTextAndTheDeletedFlagWhenStored()
        {
            var stored = new Activity(new Activity(ActivityType.Suction, 1000, 4000, "mouth; then nose", true).ToCsv());

            Assert.Equal("mouth: then nose", stored.Note);
            Assert.True(stored.Deleted);
        }
    }
}
