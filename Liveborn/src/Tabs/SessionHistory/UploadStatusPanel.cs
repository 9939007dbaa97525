/*
 * Builds a white status panel: a header row with a title, a tappable upload control and a
 * one-space label, and below it a grey frame that holds a one-column grid of icon-and-text warning
 * rows. Every changing part binds by property name to the UploadStatusViewModel passed in, which
 * becomes the panel's BindingContext and is inherited by all children. The view model's flags
 * decide whether each warning row, the upload control and the whole message frame are visible.
 * Tapping the upload control only raises UploadClicked, and the subscriber does the actual work.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory
{
	public class UploadStatusPanel : ContentView
	{
		/// <summary>
		/// Grid row index for the next AddMessage call. It is reset to 0 before the rows are built
		/// and goes up by one per call, so the six calls fill rows 0 to 5 in call order.
		/// </summary>
		private int _currentGridRow;

        /// <summary>
        /// Static, so it is computed once for the type: Small on phones, Large otherwise.
        /// </summary>
        static readonly double MessageFontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Small : NamedSize.Large, typeof(Label));

		public UploadStatusPanel(UploadStatusViewModel viewModel)
		{
			BindingContext = viewModel;

			var mainLayout = new StackLayout
			{
				BackgroundColor = Color.White
			};
			// Margin and spacing are 2 on a phone and 20 on other devices.
			var labelLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Margin = App.IsPhone ? 2 : 20,
				Spacing = App.IsPhone ? 2 : 20
			};
			mainLayout.Children.Add(labelLayout);

			// The font is twice the named size: Default on a phone, Large otherwise.
			var historyLabel =new NeoLabel(App.IsPhone)
			{
				Text = Localization.AppResources.SessionHistoryHeader,
				TextColor = StyleGuideBase.LightGrayText,
				FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Default : NamedSize.Large, typeof(Label)) * 2,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Center
			};
			labelLayout.Children.Add(historyLabel);
			
			var uploadButton = new StackLayout { Orientation = StackOrientation.Horizontal };

			// The icon comes from the shared icon helper and is tinted green afterwards.
			var uploadIconFontImage = ActivityDefinitions.GetFontIcon(Icon.CloudUpload);
			uploadIconFontImage.TextColor = StyleGuide.QUATELINGreen;
			uploadButton.Children.Add(uploadIconFontImage);

			var uploadTextLabel = new NeoLabel(App.IsPhone)
			{
				FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Small : NamedSize.Large, typeof(Label)),
				VerticalOptions = LayoutOptions.Center
			};
			// The text comes from UploadButtonText, which the view model builds with the remaining
			// file count.
			uploadTextLabel.SetBinding(Label.TextProperty, "UploadButtonText");
			uploadButton.Children.Add(uploadTextLabel);

			var uploadButtonFrame = new Frame
			{
				Visual = VisualMarker.Material,
				HasShadow = false,
				Content = uploadButton,
				GestureRecognizers =
				{
					new TapGestureRecognizer
					{
						// Raises UploadClicked with null EventArgs, so handlers must not read the
						// args. If there is no subscriber, a tap does nothing.
						Command = new Command(() => UploadClicked?.Invoke(this, null))
					}
				}
			};
			// The whole upload control is hidden whenever the view model's ShowUploadButton is
			// false.
			uploadButtonFrame.SetBinding(IsVisibleProperty, "ShowUploadButton");

			labelLayout.Children.Add(uploadButtonFrame);
			labelLayout.Children.Add(new Label{Text = " "});

			var statusOverview = new Grid();
			_currentGridRow = 0;
			// Adds one warning row: an embedded-resource icon and a label in a horizontal stack.
			// It binds the stack's visibility and the label's text to the given property names,
			// appends an Auto-height row definition and places the stack at column 0 of the
			// current row. It always returns true, and the callers ignore the result.
			bool AddMessage(string icon, string visibilityBindingAttribute, string textBindingAttribute, Grid layoutToAddMessageTo)
			{
				var contentLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
				contentLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
				contentLayout.Padding = App.IsPhone ? 3 : 8;
				contentLayout.Spacing = SessionHistoryListViewCell.IconSize / 2;
			
				// The icon name is put into the resource path, e.g. "wifi_icon_red" gives
				// Liveborn.Tabs.SessionHistory.Images.StatusOverview.wifi_icon_red.png.
				var img = new Image
				{
					Source = ImageSource.FromResource(
						$"Liveborn.Tabs.SessionHistory.Images.StatusOverview.{icon}.png"),
					WidthRequest = SessionHistoryListViewCell.IconSize,
					HeightRequest = SessionHistoryListViewCell.IconSize,
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center,
					Aspect = Aspect.AspectFit,
				};
				contentLayout.Children.Add(img);
				
				var label = new NeoLabel(App.IsPhone)
				{
					FontSize = MessageFontSize,
					VerticalOptions = LayoutOptions.Center,
					VerticalTextAlignment = TextAlignment.Center,
				};
				contentLayout.Children.Add(label);

				contentLayout.SetBinding(IsVisibleProperty, visibilityBindingAttribute);
				label.SetBinding(Label.TextProperty, textBindingAttribute);
				// The row definition is added before the child, so the row index used next already
				// exists in the grid.
				layoutToAddMessageTo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				layoutToAddMessageTo.Children.Add(contentLayout, 0, _currentGridRow++);
				return true;
			}

			// The call order fixes the on-screen order of the warnings. The user icon serves both
			// the data agreement row and the not-logged-in row.
			AddMessage("user_icon_red", "ShowMissingDataAgreement", "MissingDataAgreementText", statusOverview);
			AddMessage("wifi_icon_red", "MissingInternetConnection", "MissingInternetText", statusOverview);
			AddMessage("user_icon_red", "ShowUserNotLoggedInWarning", "NotLoggedInText", statusOverview);
			AddMessage("Liveborn_icon_red", "HasIncompleteSessions", "NumberOfIncompleteSessionsText", statusOverview);
			AddMessage("NeoBeat_icon_red", "HasSessionsMissingNeoBeatEpisodes", "MissingNeoBeatEpisodesText", statusOverview);
			AddMessage("Moyo_icon_red", "HasSessionsMissingMoyoEpisodes", "MissingMoyoEpisodesText", statusOverview);
			
			var messageFrame = new Frame
			{
				BackgroundColor = StyleGuide.GreyBackground,
				CornerRadius = 4,
				HasShadow = false,
				Content = statusOverview,
				Margin = App.IsPhone ? 1 : 20
			};
			// The frame's own visibility comes from ShowMessagePanel, separate from the visibility
			// of each row inside it.
			messageFrame.SetBinding(IsVisibleProperty, "ShowMessagePanel");

			mainLayout.Children.Add(messageFrame);
			
			Content = mainLayout;
		}

		/// <summary>
		/// Raised from the upload control's tap command.
		/// </summary>
		public event System.EventHandler UploadClicked;
	}
}
