/*
 * A Xamarin.Forms section that shows one editable line per Moyo episode linked to a session, and
 * lets the user add, delete and download lines. The constructor copies the session's serial
 * number, start time and type into each given view model and builds a MoyoSectionLine for each
 * one. Lines call back into DownloadMoyoData and DeleteMoyoData. Downloads run through
 * MoyoFileTransferService, whose status events are passed on to the popup view model. A database
 * subscription keeps each line's upload flag current, and SaveMoyoLivebornLinkDataAsync writes the
 * link rows for lines that have not been downloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Zalrevel.BLE;
using Zalrevel.Moyo;
using Zalrevel.Moyo.Files;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Tabs;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer;
using Zalrevel.NeoBeat.Forms;
using static Zalrevel.NeoBeat.Forms.Icon;
using Xamarin.Forms;
using Session = Liveborn.Models.Session;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo
{
    /// <summary>
    /// Children are stacked in this order: a header row, a divider, the line container and the add
    /// button.
    /// </summary>
    public class MoyoSection: StackLayout
    {
        /// <summary>
        /// Holds only MoyoSectionLine views; DeleteMoyoData finds a line here by the view model set
        /// as its BindingContext.
        /// </summary>
        private readonly StackLayout _moyoInputSectionContainer;
        /// <summary>
        /// Kept in the same order as the lines in _moyoInputSectionContainer, and read by the
        /// upload subscription, DeleteMoyoData and the save method.
        /// </summary>
        private readonly List<MoyoSectionViewModel> _viewModels;
        private readonly Session _session;
        private readonly FileTransferPopupViewModel _fileTransferPopupViewModel;
        private readonly MoyoFileTransferService _moyoFileTransferService;

        /// <summary>
        /// Exposes the live list rather than a copy, so callers see lines added or deleted after
        /// they read it.
        /// </summary>
        public IEnumerable<MoyoSectionViewModel> MoyoViewModels => _viewModels;

        public MoyoSection(Session session, List<MoyoSectionViewModel> vms, ISessionViewerPopupCallback popupCallback, FileTransferPopupViewModel fileTransferPopupViewModel)
        {
            // A new list is filled from vms, so adding or deleting lines never changes the
            // caller's list.
            _viewModels = new List<MoyoSectionViewModel>();
            _session = session;
            _fileTransferPopupViewModel = fileTransferPopupViewModel;
            _moyoFileTransferService = new MoyoFileTransferService(fileTransferPopupViewModel, popupCallback);

            // The callback matches each uploaded row to the line saved as that row; a line copied
            // in this viewer has no row id, so it takes the row of this session with its serial.
            // It runs over _viewModels, which AddNewMoyoLine and DeleteMoyoData also change, with
            // no lock.
            MoyoSessionLivebornSessionDatabaseProvider.Database.SubscribeNumberOfUploadedEpisodes((conn, moyoEpisodes) =>
            {
                _viewModels.ForEach(existingViewModel =>
                {
                    moyoEpisodes.ForEach(databaseMoyoEpisode =>
                    {
                        // For example, a line with SqliteId 5 takes its flag only from row 5. A
                        // line with no id takes it from any row whose serial matches and whose
                        // LivebornSessionId string equals the line's session id, but only once the
                        // line is marked downloaded.
                        if (existingViewModel.SqliteId.HasValue ? existingViewModel.SqliteId == databaseMoyoEpisode.Id
                            : existingViewModel.MoyoDataDownloaded && existingViewModel.MoyoSerialNo == databaseMoyoEpisode.MoyoSerialNumber
                                && existingViewModel.LivebornSessionId.ToString() == databaseMoyoEpisode.LivebornSessionId)
                            existingViewModel.IsUploaded = databaseMoyoEpisode.MoyoSessionUploaded;
                    });
                });
            });

            _moyoFileTransferService.FileTransferStatusChanged += _moyoFileTransferService_FileTransferStatusChanged;

            Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 16,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Image
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Start,
                        WidthRequest = 24,
                        Aspect = Aspect.AspectFit,
                        Source = ImageSource.FromResource("Liveborn.Tabs.SessionHistory.Images.Moyo_icon_grey.png")
                    },
                    new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Start,
                        FontSize = App.IsPhone? 12 : 16,
                        FontAttributes = FontAttributes.Bold,
                        Text = AppResources.MoyoData,
                        TextColor = StyleGuideBase.LightGrayText 
                    }
                    
                }
             });
            Children.Add(new BoxView
            {
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 1,
                BackgroundColor = StyleGuideBase.LightGrayText
            });

            _moyoInputSectionContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Spacing = 0
            };
            // The container is added before AddAddButton runs, so lines added later still appear
            // above the add button.
            Children.Add(_moyoInputSectionContainer);

            foreach (var vm in vms)
            {
                // Session values replace each view model's own values only when they are
                // non-empty; an empty serial or start time leaves the view model as it came.
                if (!string.IsNullOrEmpty(session.MoyoSerialNo))
                    vm.MoyoSerialNo = session.MoyoSerialNo;

                if (!string.IsNullOrEmpty(session.MoyoStartTime))
                {
                    // The parsed local time is split into two parts. A moment of 14:05:30 gives
                    // StartDate at midnight of that day and StartTime 14:05:30, and fractions of a
                    // second are dropped.
                    var startDateTime = FileNameParser.GetLocalDateFromTimeStamp(session.MoyoStartTime);
                    vm.StartDate = startDateTime.Date;
                    vm.StartTime = new TimeSpan(startDateTime.Hour, startDateTime.Minute, startDateTime.Second);
                }

                vm.SessionType = session.SessionType;
                _viewModels.Add(vm);
                _moyoInputSectionContainer.Children.Add(new MoyoSectionLine(vm, DownloadMoyoData, DeleteMoyoData));
            }

            AddAddButton();
        }

        private void _moyoFileTransferService_FileTransferStatusChanged(object sender, FileTransferStatus fileTransferStatus)
        {
            // Only the mode is logged; the whole status goes to the popup view model.
            Log.Debug($"Status changed: {fileTransferStatus.SessionFileTransferMode}");

            _fileTransferPopupViewModel.UpdateViewModelState(fileTransferStatus);
        }

        private void AddAddButton()
        {
            var container = new StackLayout
            {
                Children =
                {
                    new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Start,
                        FontSize = 24,
                        TextColor = StyleGuideBase.LightGrayText,
                        Text = Icon.PlusCircle.Symbol.ToString(),
                        FontFamily = Icon.PlusCircle.FontName
                    },
                    new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Start,
                        Text = AppResources.AddEpisode,
                        TextColor = StyleGuideBase.LightGrayText
                    }
                },
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(72,0,0,8)
            };
            // The recognizer is on the whole row, so tapping either the icon or the text adds a
            // line.
            container.GestureRecognizers.Add(new TapGestureRecognizer{ Command = new Command(obj => AddNewMoyoLine())});

            Children.Add(container);
        }

        private void AddNewMoyoLine()
        {
            // A new line has no SqliteId, so the first save inserts a row for it.
            var vm = new MoyoSectionViewModel(_session.Id) { SessionType = _session.SessionType };
            _viewModels.Add(vm);
            _moyoInputSectionContainer.Children.Add(
                new MoyoSectionLine(vm, DownloadMoyoData, DeleteMoyoData));
            // Both flags are set after the line is in the layout, so the line sees them as changes
            // on its bound view model.
            vm.MoyoDataDownloaded = false;
            vm.IsUploaded = false;
        }

        private void DeleteMoyoData(MoyoSectionViewModel viewModel)
        {
            // Wait blocks until the row is deleted. A line that was never saved has no row and is
            // only removed from the list and screen.
            if (viewModel.SqliteId.HasValue)
                MoyoSessionLivebornSessionDatabaseProvider.Database.DeleteSessionAsync(viewModel.SqliteId.Value).Wait();

            // Matching is by Id, so every view model sharing that Id leaves the list.
            _viewModels.RemoveAll(v => v.Id == viewModel.Id);

            //Remove the actual line
            var moyoLine = _moyoInputSectionContainer.Children.FirstOrDefault(c =>
                c.BindingContext is MoyoSectionViewModel vm && vm.Id == viewModel.Id);

            if (moyoLine != null)
            {
                // The removal is posted to the main thread, so it can happen after this method has
                // returned and logged.
                Device.BeginInvokeOnMainThread(() =>
                {
                   _moyoInputSectionContainer.Children.Remove(moyoLine);
                   _moyoInputSectionContainer.ForceLayout();
                });
            }

            Log.Info("Deleted Moyo section");
        }
        
        private void DownloadMoyoData(MoyoSectionViewModel viewModel)
        {
            // An invalid serial shows an alert that is not awaited and starts no transfer.
            if (!MoyoSerialNumberValidator.IsValid(viewModel.MoyoSerialNo))
            {
                Application.Current.MainPage.DisplayAlert(AppResources.InvalidSerialTitle,
                    AppResources.InvalidSerialMessage, AppResources.OK);
                return;
            }

            // The transfer is started without awaiting it, so this method returns at once. The
            // session's UTC start is passed in local time next to the line's own start.
            _moyoFileTransferService
                .AcquireMoyoDataAndStoreToSqliteAsync(viewModel.SqliteId, viewModel.MoyoSerialNo,
                    viewModel.GetStartDateWithTime(), _session.StartUTC.ToLocalTime(), viewModel.LivebornSessionId,
                    (byte)viewModel.SessionType)
                .ContinueWith(storedMoyoEpisodeTask =>
                {
                    // Only a non-null stored episode marks the line as downloaded; a null result
                    // leaves the flag unchanged.
                    if (storedMoyoEpisodeTask.IsCompleted && storedMoyoEpisodeTask.Result != null)
                    {
                        viewModel.MoyoDataDownloaded = true;
                    }
                })
                .SafeFireAndForget();
        }

        /// <summary>
        /// Lines are saved one after another, each database call awaited before the next line.
        /// </summary>
        internal async Task SaveMoyoLivebornLinkDataAsync(Session session)
        {
            foreach (var viewModel in _viewModels)
            {
                // Downloaded lines are skipped, so every row written here has
                // MoyoSessionDownloaded set to false.
                if (viewModel.RequiredFieldsForSaveFilledOut && !viewModel.MoyoDataDownloaded)
                {
                    // The type comes from the session passed in, not from _session, and is stored
                    // on the view model.
                    viewModel.SessionType = session.SessionType;

                    var moyoEpisode = new DbMoyoSessionLivebornSession()
                    {
                        LivebornSessionId = viewModel.LivebornSessionId.ToString(),
                        MoyoSerialNumber = viewModel.MoyoSerialNo,
                        MoyoSessionTimeStamp = viewModel.GetStartDateTimeFormattedAsMoyoTimestamp(),
                        MoyoSessionDownloaded = viewModel.MoyoDataDownloaded,
                        MoyoSessionUploaded = viewModel.IsUploaded
                    };
                    
                    // A line with a SqliteId updates its existing row, and a line without one
                    // inserts a new row, whose id the line keeps for the next save.
                    if (viewModel.SqliteId.HasValue)
                    {
                        moyoEpisode.Id = viewModel.SqliteId.Value;
                        await MoyoSessionLivebornSessionDatabaseProvider.Database.UpdateMoyoLivebornLinkAsync(
                            moyoEpisode);
                    }
                    else
                    {
                        await MoyoSessionLivebornSessionDatabaseProvider.Database.InsertMoyoLivebornLinkAsync(
                            moyoEpisode);
                        viewModel.SqliteId = moyoEpisode.Id;
                    }
                }
            }
        }
    }
}
