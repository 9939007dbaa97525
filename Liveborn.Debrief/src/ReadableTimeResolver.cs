/*
 * Formats a millisecond count as readable minutes and seconds, using localized unit words and
 * joining text.
 */
using Liveborn.Debrief.Localization;

namespace Liveborn.Debrief
{
	public class ReadableTimeResolver
	{ 
		public static string GetReadableTimeFromMilliseconds(int milliSeconds)
		{
			// Integer division drops leftover milliseconds, so 125999 becomes 2 minutes and 5
			// seconds.
			var seconds = milliSeconds / 1000;
			var minutes = seconds / 60;
			var remainingSeconds = seconds % 60;

			var secondsOutput = "";
			if (remainingSeconds > 0)
				secondsOutput = string.Format("{0} {1}", remainingSeconds, remainingSeconds > 1 ? AppResources.seconds : AppResources.second);

			var minutesOutput = "";
			if (minutes > 0)
				minutesOutput = string.Format("{0} {1}", minutes, minutes > 1 ? AppResources.minutes : AppResources.minute);

			// The joining word is added only when both parts exist, and under one second the
			// result is an empty string.
			var separation = "";
			if (!string.IsNullOrEmpty(secondsOutput) && !string.IsNullOrEmpty(minutesOutput))
				separation = " " + AppResources.and + " ";

			return minutesOutput + separation + secondsOutput;
		}
	}
}
