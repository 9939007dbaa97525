/*
 * Draws a session's heart-rate trace as a fixed-height chart that ignores touch, made of three
 * views overlaid in one grid cell: a layer of gridlines and labels, an OxyPlot chart, and a
 * start-icon overlay. Readings are split into separate line series wherever a reading is zero or
 * less, the signal quality changes, or the time gap exceeds six, so breaks show as gaps instead of
 * joined lines. Time runs from zero to the session end in milliseconds. Heart rate runs from zero
 * to 200, or to 250 when any reading is above 200; the gridline layer and the icon get that same
 * flag so their spacing matches the chart.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms.Views;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.HeartRates
{
    class Plot : ContentView
    {
        /// <summary>
        /// Compared against raw TimeStamp values, which GetDataPoint treats as seconds; timestamps
        /// 10 then 17 (gap 7) start a new series, while 10 then 16 continue the same one.
        /// </summary>
        private const int MaxSecondGapInSequence = 6;
        public static double PlotHeight = 100;

        public Plot(int neobeatOffset, int sessionEndMs, List<HeartRateParametrized> heartRates)
        {
            // Lets touches pass through the chart to whatever lies beneath it.
            InputTransparent = true;
            Margin = 0;
            Padding = 0;

            var lineSeriesList = SplitHeartRatesIntoSeries(heartRates, neobeatOffset);

            // One reading of 201 is enough to switch every layer to the 0–250 scale.
            var hrOver200 = heartRates.Any(hr => hr.HeartRate > 200);
            var yAxis = new LinearAxis
            {
                IsAxisVisible = false,
                MaximumPadding = 0,
                TickStyle = TickStyle.None,
                TextColor = OxyColors.Transparent,
                Maximum = hrOver200 ? 250 : 200,
                Minimum = 0,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                MajorStep = 50,
                MajorGridlineColor = StyleGuide.GreyBackground.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
            };

            var plotView = new PlotView { Margin = 0 };
            plotView.Model = new PlotModel
            {
                Padding = new OxyThickness(0),
                PlotAreaBorderThickness = new OxyThickness(0),
            };
            plotView.Model.Axes.Add(yAxis);
            // Horizontal axis in milliseconds, matching the X values that GetDataPoint produces,
            // so the session's end lands at the right edge.
            plotView.Model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = sessionEndMs,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false
            });
            plotView.VerticalOptions = LayoutOptions.Fill;
            plotView.HorizontalOptions = LayoutOptions.Fill;
            plotView.HeightRequest = PlotHeight;

            foreach (var lineSeries in lineSeriesList)
            {
                plotView.Model.Series.Add(lineSeries);
            }

            // All three children share cell (0,0) and overlap; later children draw on top, so the
            // labels sit under the line series and the icon sits above both.
            var heartRatesGraph = new Grid();
            heartRatesGraph.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            heartRatesGraph.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            heartRatesGraph.Children.Add(new PlotLabelsAndGridlines(hrOver200, PlotHeight), 0, 0);
            heartRatesGraph.Children.Add(plotView, 0, 0);
            heartRatesGraph.Children.Add(new NeobeatIconAtHrStart(heartRates, hrOver200, PlotHeight, sessionEndMs, neobeatOffset), 0, 0);

            Content = heartRatesGraph;
        }

        /// <summary>
        /// Example: readings (t=1,q=2,hr=120), (2,2,0), (3,2,125), (4,1,130) give three series. The
        /// zero reading closes [1] and is not plotted. The t=3 reading starts a new series
        /// unchecked because the current one is empty. The quality change at t=4 closes [3] and
        /// starts [4].
        /// </summary>
        private IEnumerable<Series> SplitHeartRatesIntoSeries(List<HeartRateParametrized> heartRates, int neobeatOffset)
        {
            var lineSeriesList = new List<Series>();
            var currentLineSeries = new LineSeries();
            // Start values are never used in a comparison, because the split check only runs once
            // the current series has a point.
            var previousSignalQuality = -100;
            var previousTimeStamp = -1000;
            foreach (var heartRate in heartRates)
            {
                var validHeartRate = heartRate.HeartRate > 0;

                if (currentLineSeries.Points.Any())
                {
                    if (!validHeartRate || heartRate.SignalQuality != previousSignalQuality || heartRate.TimeStamp - previousTimeStamp > MaxSecondGapInSequence)
                    {
                        SetupSeries(currentLineSeries, previousSignalQuality);
                        lineSeriesList.Add(currentLineSeries);
                        currentLineSeries = new LineSeries();
                    }
                }

                // Updated for every reading, including invalid ones, so the gap is measured from
                // the last reading of any kind.
                previousTimeStamp = heartRate.TimeStamp;
                previousSignalQuality = heartRate.SignalQuality;
                if (validHeartRate)
                {
                    currentLineSeries.Points.Add(GetDataPoint(heartRate, neobeatOffset));
                }
            }

            // Flushes the final run, which the loop only closes when a later reading breaks it.
            if (currentLineSeries.Points.Any())
            {
                SetupSeries(currentLineSeries, previousSignalQuality);
                lineSeriesList.Add(currentLineSeries);
            }

            return lineSeriesList;
        }

        private DataPoint GetDataPoint(HeartRateParametrized hr, int neobeatOffset)
        {
            // TimeStamp in seconds plus an offset in milliseconds; for example, 30 s with offset
            // 500 gives x = 30500.
            return new DataPoint(hr.TimeStamp * 1000 + neobeatOffset, hr.HeartRate);
        }

        private void SetupSeries(LineSeries lineSeries, int signalQuality)
        {
            // Quality 2 gets the normal graph colour; every other value is drawn in the uncertain
            // colour.
            lineSeries.Color = signalQuality == 2 ? StyleGuide.BpmGraphColor.ToOxyColor() : StyleGuide.BpmGraphUncertainColor.ToOxyColor(); ;
            lineSeries.StrokeThickness = 6;
            lineSeries.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
        }
    }

    class PlotLabelsAndGridlines : RelativeLayout
    {
        private static double FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

        public PlotLabelsAndGridlines(bool hrOver200, double plotHeight)
        {
            HeightRequest = plotHeight;
            // Five lines mark 0, 50, 100, 150 and 200 bpm; the sixth extends to 250 when the
            // taller scale is in use.
            var lines = hrOver200 ? 6 : 5;

            for (int i = 0; i < lines; i++)
            {
                var gridLine = new BoxView { HeightRequest = 1, Color = StyleGuide.HeartRateGridLines };
                var gridLineNumber = i;
                // A null X constraint places the line at the left edge, and the width constraint
                // stretches it across the parent.
                Children.Add(gridLine,
                    null,
                    Constraint.RelativeToParent(parent => GetLineYOffset(parent, gridLineNumber, lines)),
                    Constraint.RelativeToParent(parent => parent.Width));
            }

            for (var i = 0; i < 3; i++)
            {
                // Only 0, 100 and 200 are labelled, even on the 250 scale.
                var label = new NeoLabel(App.IsPhone) {Text = $"{i * 100}", TextColor = StyleGuide.DarkGreyText, FontSize = FontSize };
                label.WidthRequest = 2 * FontSize;
                label.HorizontalTextAlignment = TextAlignment.End;
                var gridlineNumber = i;
                Children.Add(label,
                    Constraint.RelativeToParent(parent => GetLabelXOffset(parent)),
                    Constraint.RelativeToParent(parent => GetLabelYOffset(parent, gridlineNumber, hrOver200)));
            }
        }

        private double GetLineYOffset(View parent, int gridLineNumber, int totalLines)
        {
            var parentHeight = parent.Height;
            var lineSpacing = parentHeight / (totalLines - 1);
            return parentHeight - (gridLineNumber * lineSpacing);
        }

        private double GetLabelXOffset(RelativeLayout parent)
        {
            // Labels are right-aligned in a box two font sizes wide, ending 5 units left of the
            // layout's X; with FontSize 14 and X 0, the box starts at -33.
            return parent.X - (2 * FontSize) - 5;
        }
        private double GetLabelYOffset(RelativeLayout parent, int gridlineNumber, bool hrOver200)
        {
            var parentHeight = parent.Height;
            // On the 250 scale the top fifth is the 200–250 band; with a height of 100, the
            // spacing is 40, so the labels sit at 100, 60 and 20 before being raised by half the
            // font size to centre them on their lines.
            var overageYSpace = hrOver200 ? parentHeight / 5 : 0;
            var lineSpacing = (parentHeight - overageYSpace) / 2;
            return parentHeight - (gridlineNumber * lineSpacing) - FontSize / 2;
        }
    }
}
