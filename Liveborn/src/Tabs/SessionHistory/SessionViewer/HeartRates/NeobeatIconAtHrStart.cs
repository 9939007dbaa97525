/*
 * Draws one heart-beat font icon on a heart-rate plot, at the point where the session's heart-rate
 * trace starts. Its horizontal position comes from the earliest reading with signal quality above
 * -2, and its vertical position from the earliest reading with a positive heart rate. The icon is
 * centred on that point by subtracting half the font size on both axes. Both offsets are layout
 * constraints, so they are recomputed from the parent's current size.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;
using static Zalrevel.NeoBeat.Forms.Icon;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.HeartRates
{
    internal class NeobeatIconAtHrStart : RelativeLayout
    {
        private static readonly double FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

        public NeobeatIconAtHrStart(List<HeartRateParametrized> heartRates, bool hrOver200, double plotHeight, int sessionDuration, int neoOffset)
        {
            HeightRequest = plotHeight;

            // Both earliest readings are needed; if either is missing, no icon is added and the
            // layout stays empty at the plot height.
            var firstSignalQualityOk = heartRates.Where(hr => hr.SignalQuality > -2).OrderBy(hr => hr.TimeStamp).FirstOrDefault();
            var firstRealHeartRate = heartRates.Where(hr => hr.HeartRate > 0).OrderBy(hr => hr.TimeStamp).FirstOrDefault();
            if (firstRealHeartRate != null && firstSignalQualityOk != null)
            {
                var neoLabel = new NeoLabel(App.IsPhone)
                {
                    Text = NeoBeatIconWithHeart.Symbol.ToString(),
                    FontFamily = NeoBeatIconWithHeart.FontName,
                    TextColor = StyleGuideBase.LightGrayText,
                    FontSize = FontSize,
                    HeightRequest = FontSize
                };
                Children.Add(
                    neoLabel,
                    Constraint.RelativeToParent(parent => GetXOffset(parent, firstSignalQualityOk, sessionDuration, neoOffset)),
                    Constraint.RelativeToParent(parent => GetYOffset(parent, hrOver200, firstRealHeartRate)));
            }
        }

        private double GetYOffset(RelativeLayout parent, bool hrOver200, HeartRateParametrized firstRealHeartRate)
        {
            var hrMax = hrOver200 ? 250.0 : 200.0;
            // The y axis spans 0 to 250 bpm when hrOver200 is set, otherwise 0 to 200, with zero
            // at the bottom. For example, 100 bpm on a 300-high plot with a 200 maximum gives 300
            // - 150 - FontSize/2.
            return parent.Height - (firstRealHeartRate.HeartRate / hrMax * parent.Height) - (FontSize / 2);
        }

        private double GetXOffset(RelativeLayout parent, HeartRateParametrized firstSignalQualityOk, int sessionDuration, int neoOffset)
        {      //scale to milliseconds, add NeoBeat offset
            var hrStartTimeInMillis = firstSignalQualityOk.TimeStamp * 1000.0;
            // The timestamp plus offset must share sessionDuration's unit. For example, a
            // timestamp of 30, offset 0, duration 600000 and width 600 give 30000 * 600 / 600000 =
            // 30, minus FontSize/2.
            return (hrStartTimeInMillis + neoOffset) * parent.Width / sessionDuration - FontSize / 2.0;
        }
    }
}
