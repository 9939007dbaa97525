/*
 * Holds the data for one activity row: session length, uploaded state and registrations.
 */
using System.Collections.Generic;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView
{
	public class ActivityLayoutViewModel
	{
		public int SessionEndTime;
		public string Name;
		public bool IsUploaded;
		public List<ActivityLayoutRegistrationViewModel> Registrations;
	}
}
