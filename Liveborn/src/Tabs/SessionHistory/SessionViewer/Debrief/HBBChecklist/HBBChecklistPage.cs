/*
 * Shows the checklist page for a session. It stacks the session header above the checklist section
 * on a grey background.
 */
using Zalrevel.NeoBeat.Forms;
using Liveborn.Debrief.Debrief;
using Liveborn.Models;
using Liveborn.Services;
using Liveborn.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.Debrief.HBBChecklist
{
	public class HBBChecklistPage : BaseContentPage
	{
		public HBBChecklistPage(Session session, SessionSummary summary)
		{
			var content = new StackLayout
			{
				Margin = 0,
				Padding = 0,
				Spacing = SessionHistoryListViewCell.Padding,
				BackgroundColor = StyleGuide.GreyBackground
			};

			var header = new SessionViewerHeader(session, Localization.AppResources.HBBActionTitle, true);
			content.Children.Add(header);

			var section = new HBBActionsSection(summary, session.SimpleMode)
			{
				Padding = new Thickness(App.IsPhone ? 2 : SessionHistoryListViewCell.Padding)
			};
			content.Children.Add(section);
			// Wrapped in a ScrollView because the checklist rows can exceed the screen height.
			Content = new ScrollView
			{
				Content = content
			};
		}
	}
}
