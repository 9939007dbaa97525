/*
 * Builds one checklist row. It is an optional 1-unit separator line above a three-column grid. The
 * columns hold the activity icon, the checkpoint text, and an outcome glyph with its comment. The
 * outcome column's glyph, colour and text depend on whether the item is a question, a fail or a
 * pass.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Liveborn.Debrief.HBB;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.Debrief.HBBChecklist
{
	public class HBBCheckListItemView : StackLayout
	{
		public HBBCheckListItemView(HBBCheckListItem item, bool includeTopSeparator)
		{
			if (includeTopSeparator)
			{
				Children.Add(new BoxView
				{
					Color = StyleGuide.DarkGreyText,
					HeightRequest = 1f,
					HorizontalOptions = LayoutOptions.FillAndExpand
				});
			}

			var result = new Grid()
			{
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition
					{
						// The widths 1:3:3 give the icon column one seventh of the row and each
						// text column three sevenths.
						Width = new GridLength(1,GridUnitType.Star)
					},
					new ColumnDefinition
					{
						Width = new GridLength(3, GridUnitType.Star)
					},
					new ColumnDefinition
					{
						Width = new GridLength(3, GridUnitType.Star)
					}
				}
			};

			result.Children.Add(GetHBBIcon(item), 0, 0);
			result.Children.Add(GetHBBContext(item), 1, 0);
			result.Children.Add(GetHBBComment(item), 2, 0);
			Children.Add(result);
		}

		private View GetHBBComment(HBBCheckListItem item)
		{
			// Each outcome type chooses its own glyph and colour.
			switch (item.Type)
			{
				case HBBCheckListItemType.Question:
					{
						// Questions show a glyph in dark grey, with the checkpoint comment in the
						// same colour.
						return GetIconAndText('\uF128', IconFont.FontAwesomeSolid, StyleGuide.DarkGreyText,
							App.IsPhone ? 20 : 50, item.CheckPointComment, StyleGuide.DarkGreyText);
					}
				case HBBCheckListItemType.Fail:
					{

						return GetIconAndText((char)IconFont.Times, IconFont.FontAwesomeSolid, StyleGuide.DeletedColor,
							App.IsPhone ? 20 : 50, item.CheckPointComment, StyleGuide.DeletedColor);
					}
				case HBBCheckListItemType.Pass:
					{
						// Passes show a larger check glyph and no text, since null is passed as
						// the label text.
						return GetIconAndText((char)IconFont.Check, IconFont.FontAwesomeSolid, StyleGuide.LGHGreen,
							App.IsPhone ? 30 : 80, null, StyleGuide.LGHGreen);
					}
				default:
					{
						// Any item type outside these three cases throws instead of drawing an
						// empty column.
						throw new Exception($"Unknown checklist item type {item.Type}");
					}
			}
		}

		private View GetIconAndText(char iconSymbol, string iconFont, Color iconColor, int iconSize, string text,
			Color textColor)
		{

			// The glyph is drawn as a one-character label using the icon font.
			var icon = new Label
			{
				FontSize = iconSize,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
				FontFamily = iconFont,
				VerticalTextAlignment = TextAlignment.Center,
				Text = iconSymbol.ToString(),
				TextColor = iconColor
			};

			var label = new Zalrevel.NeoBeat.Forms.Views.NeoLabel(App.IsPhone)
			{
				Text = text,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Medium : NamedSize.Large, typeof(Label)),
				TextColor = textColor
			};

			var result = new StackLayout { VerticalOptions = LayoutOptions.Center };
			result.Children.Add(icon);
			result.Children.Add(label);
			return result;
		}

		private View GetHBBContext(HBBCheckListItem item)
		{
			var result = new Zalrevel.NeoBeat.Forms.Views.NeoLabel(App.IsPhone)
			{
				Text = item.CheckPointText,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Medium : NamedSize.Large, typeof(Label)),
			};

			return result;
		}

		private View GetHBBIcon(HBBCheckListItem item)
		{
			var icon = ActivityDefinitions.GetIcon(item.ActivityType);
			// Scales the activity icon's requested size by the same 1.6 factor used for icons on
			// the activity row.
			icon.WidthRequest *= 1.6f;
			icon.HeightRequest *= 1.6f;

			// Without a subtitle the bare icon is returned; with one, the icon is stacked above a
			// centred subtitle label.
			if (string.IsNullOrEmpty(item.ActivitySubTitle))
			{
				return icon;
			}

			var result = new StackLayout();
			result.Children.Add(icon);
			result.Children.Add(new Zalrevel.NeoBeat.Forms.Views.NeoLabel(App.IsPhone)
			{
				Text = item.ActivitySubTitle,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center
			});
			return result;
		}
	}
}
