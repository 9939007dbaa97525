/*
 * Lays out the debrief body as a vertical stack: three titled text blocks, the performed checkbox
 * with its label, and a bold green link. Every value comes from a binding path. The views
 * therefore stay empty until the page gives them a DebriefPageViewModel as BindingContext, which
 * they inherit.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.Debrief
{
    /// <summary>
    /// Body of the debrief page: observation, recommendation and discussion texts, the "debrief
    /// performed" box and the link to the HBB checklist, all bound to DebriefPageViewModel.
    /// </summary>
    public class DebriefSection : StackLayout
    {
        public DebriefSection()
        {
            BackgroundColor = Color.White;
            Spacing = 16;

            Children.Add(GetTextBlock(nameof(DebriefPageViewModel.ObservationLabel), nameof(DebriefPageViewModel.Observation)));
            Children.Add(GetTextBlock(nameof(DebriefPageViewModel.RecommendationLabel), nameof(DebriefPageViewModel.Recommendation)));
            Children.Add(GetTextBlock(nameof(DebriefPageViewModel.DiscussionLabel), nameof(DebriefPageViewModel.Discussion)));

            var debriefPerformed = new CheckBox
            {
                Color = StyleGuide.LGHGreen,
                Visual = VisualMarker.Material,
                VerticalOptions = LayoutOptions.Center
            };
            // The binding is two-way, so ticking the box writes DebriefPerformed back to the view
            // model.
            debriefPerformed.SetBinding(CheckBox.IsCheckedProperty, nameof(DebriefPageViewModel.DebriefPerformed), BindingMode.TwoWay);
            var debriefPerformedLabel = GetLabel(nameof(DebriefPageViewModel.DebriefPerformedLabel));
            // Centres the label against the checkbox in the horizontal row.
            debriefPerformedLabel.VerticalOptions = LayoutOptions.Center;
            Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { debriefPerformed, debriefPerformedLabel }
            });

            var hbbLink = GetLabel(nameof(DebriefPageViewModel.GotoHBBLabel));
            hbbLink.TextColor = StyleGuide.LGHGreen;
            hbbLink.FontAttributes = FontAttributes.Bold;
            var hbbTap = new TapGestureRecognizer();
            // The tap runs the view model's GotoHBBChecklist command. It is bound like the texts,
            // so it follows the BindingContext.
            hbbTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(DebriefPageViewModel.GotoHBBChecklist));
            hbbLink.GestureRecognizers.Add(hbbTap);
            Children.Add(hbbLink);
        }

        /// <summary>
        /// Places a bold title label above its text label, 4 apart; titlePath and textPath are
        /// property names on the binding context.
        /// </summary>
        private static View GetTextBlock(string titlePath, string textPath)
        {
            var title = GetLabel(titlePath);
            title.FontAttributes = FontAttributes.Bold;
            return new StackLayout { Spacing = 4, Children = { title, GetLabel(textPath) } };
        }

        private static Label GetLabel(string path)
        {
            // Shared look for every label here: dark grey text, size 14 on phones and 16 on larger
            // screens.
            var label = new NeoLabel(App.IsPhone)
            {
                TextColor = StyleGuide.DarkGreyText,
                FontSize = App.IsPhone ? 14 : 16
            };
            label.SetBinding(Label.TextProperty, path);
            return label;
        }
    }
}
