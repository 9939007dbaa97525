/*
 * Maps an activity type to a six-digit hex color string with no leading hash.
 */
namespace Liveborn.Debrief
{
	public static class ActivityColors
	{
		public static string DefaultActivityColorHex = "88BDE0";

		public static string GetColorHex(ActivityType activityType)
		{
			switch(activityType)
			{
				case ActivityType.NotBreathing:
					return "FEC5C3";
				case ActivityType.Gasping:
					return "FFF9C1";
				case ActivityType.Breathing:
					return "DDE9BF";
				case ActivityType.ImproveVentilation:
					return "496EAE";
				// Ventilation, Other and any unlisted type share this default.
				default:
					return DefaultActivityColorHex;
			}
		}
	}
}
