/*
 * Holds one timed activity entry. A Stop of zero or less marks it as a point in time.
 */
using Liveborn.Debrief;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView
{
	public class ActivityLayoutRegistrationViewModel
	{
		public ActivityType ActivityType;
		public int Start;
		public int Stop;
		public bool Deleted;
		public string Comment;

		public bool IsPoint => Stop <= 0;
	}
}
