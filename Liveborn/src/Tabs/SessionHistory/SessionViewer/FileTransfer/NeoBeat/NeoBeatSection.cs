/*
 * Builds the NeoBeat raw-data panel for one session: a header row, a divider, and a row showing
 * the device ID next to either a get-data button or a transferred status. The panel binds to a
 * NeoBeatSectionViewModel seeded from the session. A database subscription keeps the view model's
 * uploaded and downloaded flags in step with the stored episode whose Id matches the session's
 * episode Id. Tapping get-data downloads through NeoBeatFileTransferService, records the episode
 * on the session, saves it, and starts background uploads of episodes and then sessions. When the
 * session's Id comes back among the uploaded sessions, it saves again with the upload flags set.
 */
using System;
using System.Linq;

using Zalrevel.NeoBeat.Forms;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;

using SQLite;

using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.NeoBeat
{
	public class NeoBeatSection : StackLayout
	{
		/// <summary>
		/// Assigned in CreateBottomSection rather than the constructor; it shows the serial number,
		/// prefixed by its alias when one is stored.
		/// </summary>
		private Label _neoBeatIdValueLabel;
		/// <summary>
		/// The single binding context for every binding in the panel; its flags are set both by the
		/// database callback and by a successful download.
		/// </summary>
		private readonly NeoBeatSectionViewModel _neoBeatSectionViewModel;

		private readonly Session _session;
		private readonly FileTransferPopupViewModel _fileTransferPopupViewModel;
		/// <summary>
		/// Built from the same popup view model, callback, session and serial number passed to the
		/// constructor; the get-data tap awaits its DownloadAndSaveFileAsync.
		/// </summary>
		private readonly NeoBeatFileTransferService _neoBeatFileTransferService;

		public NeoBeatSection(Session session, string serialNumber, ISessionViewerPopupCallback popupCallback, FileTransferPopupViewModel fileTransferPopupViewModel)
		{
			// Each batch of stored episodes is scanned for the first one whose Id equals the
			// session's NeoBeatEpisodeId, and that episode's flags are copied into the view model;
			// a batch with no match leaves the view model unchanged.
			SessionDatabaseProvider.Database.SubscribeUploadedEpisodes((arg1, dbEpisodes) =>
			{
				foreach (var dbEpisode in dbEpisodes)
				{
					if (_session.NeoBeatEpisodeId == dbEpisode.Id)
					{
						_neoBeatSectionViewModel.IsUploaded = dbEpisode.IsUploaded;
						_neoBeatSectionViewModel.NeoBeatDataDownloaded = dbEpisode.NeoBeatEpisodeDownloaded;
						break;
					}
				}
			});

			_neoBeatFileTransferService = new NeoBeatFileTransferService(fileTransferPopupViewModel, popupCallback, session, serialNumber);

			_fileTransferPopupViewModel = fileTransferPopupViewModel;


			_session = session;

			_neoBeatSectionViewModel = new NeoBeatSectionViewModel(session);

			// Every SetBinding path below is a property name on this view model, resolved through
			// this inherited binding context.
			BindingContext = _neoBeatSectionViewModel;

			CreateTopSection();
			// Divider between the header row and the ID row.
			Children.Add(new BoxView {HorizontalOptions = LayoutOptions.Fill, HeightRequest = 2, BackgroundColor = StyleGuideBase.LightGrayText});
			CreateBottomSection(serialNumber);
		}

		private void CreateTopSection()
		{
			// The icon is drawn as text: the symbol character rendered in the icon's own font.
			var neoBeatIconLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start,
				FontSize = 24,
				TextColor = StyleGuideBase.LightGrayText,
				Text = Icon.NeoBeatIconNoHeart.Symbol.ToString(),
				FontFamily = Icon.NeoBeatIconNoHeart.FontName
			};

			var neoBeatLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start,
				FontSize = App.IsPhone ? 14 : 16,
				FontAttributes = FontAttributes.Bold,
				Text = AppResources.NeoBeatRawData,
				TextColor = StyleGuideBase.LightGrayText
			};

			var neoBeatRawDataStackLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Center,
				Spacing = 16,
				Orientation = StackOrientation.Horizontal,
				Children = { neoBeatIconLabel, neoBeatLabel },
			};

			Children.Add(neoBeatRawDataStackLayout);
		}

		private void CreateBottomSection(string serialNumber)
		{
			var neoBeatGrid = new Grid
			{
				Padding = new Thickness(0,16),
			};

			// Star weights 0.24 and 0.76 split the width left after column spacing 24:76 between
			// the ID caption and its value.
			neoBeatGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.24, GridUnitType.Star) });
			neoBeatGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.76, GridUnitType.Star) });

			// End-aligned so the caption sits flush against the value in the next column.
			var neoBeatIdLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Fill,
				HorizontalTextAlignment = TextAlignment.End,
				FontSize = App.IsPhone ? 12 : 16,
				Text = AppResources.NeoBeatId,
				TextColor = StyleGuideBase.LightGrayText
			};

			neoBeatGrid.Children.Add(neoBeatIdLabel, 0, 0);

			_neoBeatIdValueLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start,
				FontSize = App.IsPhone ? 12 : 16,
				Text = serialNumber,
				TextColor = StyleGuideBase.LightGrayText
			};

			// With a stored alias, the serial shows as the alias followed by the serial in
			// parentheses; a null alias leaves only the serial.
			var alias = App.Settings.GetAlias(serialNumber);

			if (alias != null)
			{
				_neoBeatIdValueLabel.Text = $"{alias} ({serialNumber})";
			}

			var neoBeatIdGrid = new Grid
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
			};

			var neoBeatDataTransferStatusStackLayout = CreateDataTransferredContainer();
			var getNeoBeatDataContainer = CreateGetNeoBeatData();

			// Both children share cell (0,0) and overlap, but their IsVisible bindings are
			// opposite on NeoBeatDataDownloaded, so only one of them shows at a time.
			neoBeatIdGrid.Children.Add(getNeoBeatDataContainer, 0, 0);
			neoBeatIdGrid.Children.Add(neoBeatDataTransferStatusStackLayout, 0, 0);

			var neoBeatIdStackLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Start,
				Orientation = StackOrientation.Horizontal,
				Children = { _neoBeatIdValueLabel, neoBeatIdGrid }
			};

			neoBeatGrid.Children.Add(neoBeatIdStackLayout, 1, 0);

			Children.Add(neoBeatGrid);
		}

		/// <summary>
		/// Status shown after a download: "data transferred" text plus a bound icon that switches
		/// between a phone glyph and a cloud-upload glyph as IsUploaded changes.
		/// </summary>
		private StackLayout CreateDataTransferredContainer()
		{
			var neoBeatDataTransferStatusStackLayout = new StackLayout
			{
				Spacing = App.IsPhone ? 8 : 16,
				Margin = new Thickness(0, 0, App.IsPhone ? 8 : 32, 0),
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Orientation = StackOrientation.Horizontal,
			};

			// Visible only while NeoBeatDataDownloaded is true.
			neoBeatDataTransferStatusStackLayout.SetBinding(IsVisibleProperty, nameof(NeoBeatSectionViewModel.NeoBeatDataDownloaded));

			neoBeatDataTransferStatusStackLayout.Children.Add( new Label
			{
				Text = AppResources.DataTransferred,
				VerticalOptions = LayoutOptions.Center,
				FontSize = App.IsPhone ? 12 : 16,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				TextColor = StyleGuide.GreyButtonBackground
			});

			var neoBeatTransferIconLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				FontSize = App.IsPhone ? 16 : 24,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				TextColor = StyleGuide.GreyButtonBackground,
			};
		
			neoBeatDataTransferStatusStackLayout.Children.Add(neoBeatTransferIconLabel);

			// Text and font family are both bound because the glyph character only renders
			// correctly in its matching icon font.
			neoBeatTransferIconLabel.SetBinding(Label.TextProperty, nameof(NeoBeatSectionViewModel.NeoBeatTransferIconSymbol));
			neoBeatTransferIconLabel.SetBinding(Label.FontFamilyProperty, nameof(NeoBeatSectionViewModel.NeoBeatTransferIconFontFamily));

			return neoBeatDataTransferStatusStackLayout;
		}

		/// <summary>
		/// Tappable frame that starts the download; it stays visible until the data has been
		/// downloaded.
		/// </summary>
		private Frame CreateGetNeoBeatData()
		{
			var getNeoBeatDataContainer = new Frame
			{
				Padding = App.IsPhone ? new Thickness(16, 8) : new Thickness(32, 16),
				Visual = VisualMarker.Material,
				HasShadow = false,
				HorizontalOptions = LayoutOptions.EndAndExpand,
			};

			getNeoBeatDataContainer.GestureRecognizers.Add(
				new TapGestureRecognizer
				{
					Command = new Command(async (obj) =>
					{
						// A null result means no episode came back; the session is then left
						// untouched, and this code does not hide the progress popup.
						var neoBeatEpisode = await _neoBeatFileTransferService.DownloadAndSaveFileAsync();

						// The session and view-model changes run on the main thread because the
						// view model raises property changes that update bound labels.
						Device.BeginInvokeOnMainThread(async () =>
						{
							if (neoBeatEpisode != null)
							{
								// Set NeoBeapEpisodeDownloaded = true
								// Upload file to server by setting IsUploaded to false

								_fileTransferPopupViewModel.IsProgressPopupIsVisible = false;
								_neoBeatSectionViewModel.NeoBeatDataDownloaded = true;

								_session.NeoBeapEpisodeDownloaded = true;
								// The episode Id links this session to the episode and is the key
								// the constructor's subscription matches on.
								_session.NeoBeatEpisodeId = neoBeatEpisode.Id;
								_session.NeoBeatUnixTime = neoBeatEpisode.TimeStamp;
								_session.IsUploaded = false;

								// Captures the session after the download fields are set; this
								// same instance is saved again after the upload.
								var dbSession = new DbSession(_session);

								var sessionRepo = new SessionRepository();

								await sessionRepo.SaveDbSessionToDevice(dbSession);

								// ContinueWith runs the session upload once the episode upload
								// task finishes, whatever its outcome.
								await DependencyService.Get<Upload.UploadManager>().UploadCompleteEpisodesInBackgroundIfLoggedInAsync()
									.ContinueWith(async (task) =>
									{
										var uploadedSessionGuids = await DependencyService.Get<Upload.UploadManager>().UploadCompleteSessionsInBackgroundIfLoggedInAsync();

										// Only a session whose Id is in the returned list is
										// marked uploaded; a null list or a missing Id leaves the
										// first save as the stored state.
										if (uploadedSessionGuids != null && uploadedSessionGuids.Contains(_session.Id))
										{
											// The episode upload may have failed, so its own row says whether it went through.
											_session.NeoBeapEpisodeUploaded = (await SessionDatabaseProvider.Database.GetEpisodeAsync(neoBeatEpisode.Id))?.IsUploaded == true;
											dbSession.NeoBeapEpisodeUploaded = _session.NeoBeapEpisodeUploaded;
											_session.IsUploaded = true;
											dbSession.IsUploaded = true;
											// The same DbSession instance is saved again, so the
											// saved row holds both the download fields set above
											// and the uploaded flags the upload has just set.
											await sessionRepo.SaveDbSessionToDevice(dbSession);
										}
									});
							}
						});
					})
				});

			// NegateBooleanConverter inverts the flag, so the button shows only while
			// NeoBeatDataDownloaded is false.
			getNeoBeatDataContainer.SetBinding(IsVisibleProperty, nameof(NeoBeatSectionViewModel.NeoBeatDataDownloaded), converter: new NegateBooleanConverter());

			var getNeoBeatDataStackLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Spacing = 16
			};

			// Green download glyph, drawn in the icon's font like the header icon.
			var getNeoBeatDataIcon = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start,
				FontSize = App.IsPhone ? 28 : 40,
				TextColor = StyleGuideBase.LGHGreen,
				Text = Icon.DownloadTwo.Symbol.ToString(),
				FontFamily = Icon.DownloadTwo.FontName
			};

			getNeoBeatDataStackLayout.Children.Add(getNeoBeatDataIcon);

			getNeoBeatDataStackLayout.Children.Add(new Label
			{
				Text = AppResources.GetData,
				FontSize = App.IsPhone ? 12 : 16,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center,
				TextColor = StyleGuideBase.LightGrayText
			});

			getNeoBeatDataContainer.Content = getNeoBeatDataStackLayout;

			return getNeoBeatDataContainer;
		}
	}
}
