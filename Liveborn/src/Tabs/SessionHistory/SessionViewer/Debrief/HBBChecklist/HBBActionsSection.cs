/*
 * Stacks one checklist row per item that the resolver returns for the session summary. Every row
 * after the first gets a separator line above it. Rows are spaced further apart on tablets.
 */
using Liveborn.Debrief.Debrief;
using Liveborn.Debrief.HBB;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.Debrief.HBBChecklist
{
	public class HBBActionsSection : StackLayout
	{
		public HBBActionsSection(SessionSummary summary, bool isSimplifiedSession)
		{
			BackgroundColor = Color.White;
			Spacing = Device.Idiom == TargetIdiom.Tablet ? 30 : 5;

			var items = HBBCheckListResolver.GetHBBCheckListItems(summary, isSimplifiedSession);
			var useSeparator = false;
			foreach (var item in items)
			{
				Children.Add(new HBBCheckListItemView(item, useSeparator));
				useSeparator = true;
			}
		}

	}
}
