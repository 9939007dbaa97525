/*
 * Builds a full-screen overlay with a green start banner at the top, the monitor selector in the
 * middle and a bottom row holding an optional button and the bottom menu. A swipe or tap on the
 * banner raises StartClicked with the view model's SelectedNeoBeat. The optional button appears
 * only when the TransferRawDataMoyo setting is on. It creates a Moyo-only session, stores it in
 * the session database and then opens the session viewer on it.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory.SessionViewer;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionRegistration.BeforeStart
{
	public class ModalStartButton : ContentView
	{
		/// <summary>
		/// Computed once, when the type is first used, from the screen width; the icon and label
		/// fonts are fractions of it. With a width of 1200 it is 100, so the start label is 100/4 =
		/// 25 on a phone or 100/2.5 = 40 on a tablet, and the smaller label is about 14.3 or 25.
		/// </summary>
		private static readonly double StartButtonSize = App.ScreenWidth / 12;

		/// <summary>
		/// The string is read from viewModel.SelectedNeoBeat when the gesture happens, so a
		/// selection changed after construction is what gets passed on.
		/// </summary>
		public event EventHandler<string> StartClicked;
		
		public ModalStartButton(PreObservationNeoBeatSelectorViewModel viewModel)
		{
			var iconLabel = FrontPageTopPanel.GetFontIcon(Icon.Start);
			iconLabel.TextColor = Color.White;
			iconLabel.FontSize = StartButtonSize;
			iconLabel.HorizontalOptions = LayoutOptions.Center;

			var startLabel = new Label
			{
				Text = Localization.AppResources.StartPageStart,
				FontSize = StartButtonSize / (App.IsPhone ? 4 : 2.5),
				TextColor = Color.White,
			};
			
			var babyBornLabel = new Label
			{
				Text = Localization.AppResources.StartPageBabyBorn,
				FontSize = StartButtonSize / (App.IsPhone ? 7 : 4),
				TextColor = Color.White,
			};
	
			var labelStack = new StackLayout
			{
				Children = { startLabel, babyBornLabel },
				VerticalOptions = LayoutOptions.Center,
				Spacing = 0,
				HorizontalOptions = LayoutOptions.Center
			};
			
			var stack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				Spacing = App.IsPhone ? 6 : 40,
				
				Children =
				{
					iconLabel,
					labelStack
				}
			};

			var screenMargin = App.ScreenWidth / 80;
			
			var paddedStack = new StackLayout
			{
				Children = { stack },
				Padding = App.ScreenWidth / 60,
				Margin = new Thickness(screenMargin, App.ScreenWidth / 60),
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = StyleGuide.QUATELINGreen
			};

			new MicroSwipeOrTapListener(paddedStack, App.DisplayScreenWidth)
				.MicroSwipeOrTapHasHappened += (sender, e) => StartClicked?.Invoke(sender, viewModel.SelectedNeoBeat);

			var grid = new Grid();
			
			// Row 0 sizes to the banner, row 1 gives the selector all remaining height, and row 2
			// sizes to the bottom controls.
			grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
			grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

			grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0, GridUnitType.Star) });
			
			var background = new BoxView
			{
				BackgroundColor = Color.White,
				Opacity = 0.8,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			
			var neoBeatSelector = new PreObservationNeoBeatSelector
			{
				BindingContext = viewModel,
				Margin = new Thickness(screenMargin, 0)
			};

			var moyoOnlyButton = new Button
			{
				Text = Localization.AppResources.MoyoOnlyCase,
				Visual = VisualMarker.Material,
				IsVisible = App.Settings.TransferRawDataMoyo,
				TextColor = StyleGuide.DarkGreyText,
				BackgroundColor = StyleGuide.GreyBackground,
				HorizontalOptions = LayoutOptions.Start,
				Margin = new Thickness(screenMargin),
			};

			moyoOnlyButton.Clicked += MoyoOnlyCaseOnClicked;
			
			var bottomMenu = new BottomMenu(BottomMenu.MenuItem.Home);

			var bottomRowStack = new StackLayout
			{
				Children = { moyoOnlyButton, bottomMenu },
				Spacing = 20
			};
			
			// Added first and spanning all three rows, so it is drawn beneath every other child as
			// a translucent white wash over the whole overlay.
			grid.Children.Add(background, 0, 0);
			Grid.SetRowSpan(background, 3);
			grid.Children.Add(paddedStack, 0, 0);
			grid.Children.Add(neoBeatSelector, 0, 1);
			grid.Children.Add(bottomRowStack, 0, 2);
			
			Content = grid;
		}

		private void MoyoOnlyCaseOnClicked(object sender, EventArgs e)
		{
			// The click handler cannot await, so the task is started without waiting and its
			// exceptions are handled by SafeFireAndForget rather than left unobserved.
			CreateMoyoSessionAndGotoSessionViewer().SafeFireAndForget();
		}
		
		private async Task CreateMoyoSessionAndGotoSessionViewer()
		{
			// One timestamp serves as both start and stop, so the session has zero duration.
			var now = DateTime.UtcNow;
			var session = new Session()
			{
				StartUTC = now,
				Id = Guid.NewGuid(),
				MoyoOnly = true,
				ObserverId = "N/A",
				Outcome = SessionOutcome.None,
				Providers = 0,
				StopUTC = now,
				SoftwareVersion = AppInfo.VersionString
			};
			
			session.Activities.Add(new Debrief.Activity(Debrief.ActivityType.MoyoTransfer, 0, 0, null, false));

			// Awaited before the viewer is built, so the viewer opens on a session that is already
			// stored.
			await SessionDatabaseProvider.Database.InsertSession(new DbSession(session));

			var viewer = new SessionViewerPage(session, true);
			
			// The code after the await may not run on the main thread, so navigation is marshalled
			// there; the PushAsync task is not awaited.
			Device.BeginInvokeOnMainThread(() => Navigation.PushAsync(viewer));
		}
	}
}
