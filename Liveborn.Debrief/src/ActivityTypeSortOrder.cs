/*
 * Ranks activity types for ordering: breathing states and breath markers share 0, resuscitation
 * steps run 1 to 7 with both ventilation types at 4, and unlisted types get 111.
 */
namespace Liveborn.Debrief
{
	public static class ActivityTypeSortOrder
	{
		public static int GetSortOrder(ActivityType type)
		{
			switch(type)
			{
				case ActivityType.NotBreathing: //Not breathing, gasping and breathing share the same order
				case ActivityType.Gasping:
				case ActivityType.Breathing:
				case ActivityType.Caress:
				case ActivityType.StartBreath:
				case ActivityType.FinishBreath:
					return 0;

				case ActivityType.SkinToSkin: //Resuscitation order
					return 1;
				case ActivityType.DryStimulate:
					return 2;
				case ActivityType.Suction:
					return 3;
				case ActivityType.Ventilation:
				case ActivityType.ImproveVentilation:
					return 4;
				case ActivityType.ClampCord:
					return 5;
				case ActivityType.CheckHr:
					return 6;
				case ActivityType.Other:
					return 7;
				// 111 exceeds every listed rank, so unlisted types rank after Other.
				default:
					return 111;
			}
		}
	}
}
