/*
 * Builds one editable row of a session's Moyo section. The row is a two-row grid with a thin
 * separator line below it. The left column holds captions, and the middle column holds the serial
 * number entry and the start date and time. The right column shows either the get-data and delete
 * buttons or a transferred-data status. Every control binds to one MoyoSectionViewModel set as
 * binding context, and its change notifications drive enabled state, colors and which right-column
 * panel shows. Date and time are chosen with pickers that sit under framed labels. Downloading and
 * deleting are handed to callbacks supplied by the caller.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Localization;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo
{
    public class MoyoSectionLine : StackLayout
    {
        /// <summary>
        /// Sentinel values loaded into the pickers when the view model has no time or date, because
        /// the pickers cannot hold null. The change handlers compare against them and skip writing
        /// such a value back. The tap handlers replace them with the current moment.
        /// </summary>
        private static readonly TimeSpan NullTimeSpan = TimeSpan.FromMilliseconds(42);
        private static readonly DateTime NullDateTime = new DateTime(1942, 1, 1);

        /// <summary>
        /// Takes the view model to bind and two callbacks that receive it. The first runs from the
        /// get-data tap once the required fields are filled. The second runs after the user
        /// confirms deletion.
        /// </summary>
        public MoyoSectionLine(MoyoSectionViewModel viewModel, Action<MoyoSectionViewModel> downloadMoyoData,
            Action<MoyoSectionViewModel> deleteMoyoData)
        {
            // Children inherit this binding context, so every binding below resolves against
            // viewModel's properties by name.
            BindingContext = viewModel;
            // Three star columns share the width in the ratio 24:35:41. Rows 0 and 1 come from the
            // child positions added below.
            var mainLine = new Grid
            {
                BindingContext = viewModel,
                ColumnSpacing = 16,
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(0.24, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(0.35, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(0.41, GridUnitType.Star)}
                }
            };
            mainLine.Children.Add(GetLabel(AppResources.ViewerInputLabelMoyoSn), 0, 0);
            mainLine.Children.Add(GetLabel(AppResources.ViewerInputLabelMoyoStartTime), 0, 1);
            var serialNumberEntry = new Entry
            {
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            // Editing turns off once the data is downloaded or uploaded, because InputEnabled is
            // false in either case. The text binding is two-way, so typing updates MoyoSerialNo
            // and with it HasMoyoSerialNumberValue.
            serialNumberEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MoyoSectionViewModel.InputEnabled));
            serialNumberEntry.SetBinding(Entry.TextProperty, nameof(MoyoSectionViewModel.MoyoSerialNo),
                BindingMode.TwoWay);
            serialNumberEntry.Placeholder = AppResources.MoyoSerialNumber;
            // This size replaces the named Large size set in the initializer.
            serialNumberEntry.FontSize = App.IsPhone ? 12 : 16;
            // Added with a transparent border, unlike the date and time frames.
            mainLine.Children.Add(FrameView(serialNumberEntry, false), 1, 0);
            // Splits the middle cell of row 1 evenly, with the date on the left and the time on
            // the right.
            var dateTimeContainer = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                        Width = new GridLength(0.5, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(0.5, GridUnitType.Star)
                    }
                }
            };

            mainLine.Children.Add(dateTimeContainer, 1, 1);

            // Date and time labels show the view model's formatted values, or the yyyy-mm-dd and
            // hh:mm placeholders when unset. They turn light gray when input is disabled.
            var dateLabel = GetLabel();
            dateLabel.SetBinding(Label.TextColorProperty, nameof(MoyoSectionViewModel.EnabledColor));
            dateLabel.SetBinding(Label.TextProperty, nameof(MoyoSectionViewModel.StartDateFormatted));
            dateLabel.SetBinding(VisualElement.IsEnabledProperty, nameof(MoyoSectionViewModel.InputEnabled));
            dateLabel.HorizontalTextAlignment = TextAlignment.Center;
            var timeLabel = GetLabel();
            timeLabel.SetBinding(Label.TextColorProperty, nameof(MoyoSectionViewModel.EnabledColor));
            timeLabel.SetBinding(Label.TextProperty, nameof(MoyoSectionViewModel.StartTimeFormatted));
            timeLabel.SetBinding(VisualElement.IsEnabledProperty, nameof(MoyoSectionViewModel.InputEnabled));
            timeLabel.HorizontalTextAlignment = TextAlignment.Center;
            // MaximumDate is the first day of the year five years after the current one. The
            // picker starts hidden and takes the sentinel date when StartDate is null.
            var datePicker = new DatePicker
            {
                MaximumDate = new DateTime(DateTime.Now.Year + 5, 1, 1),
                IsVisible = false,
                Date = viewModel.StartDate ?? NullDateTime,
                Format = MoyoSectionViewModel.DateFormat
            };
            // Runs on every property change of the picker, not only Date, and copies the date
            // whenever it differs from the sentinel. Example: with StartDate null the picker holds
            // the sentinel and nothing is written. After a tap sets the current date, the handler
            // stores it and StartDateFormatted refreshes the label.
            datePicker.PropertyChanged += (sender, args) =>
            {
                if (datePicker.Date == NullDateTime) return;

                viewModel.StartDate = datePicker.Date;
            };
            // The picker and its framed label share this cell. The label frame is added later, so
            // it is drawn over the picker and receives the taps.
            dateTimeContainer.Children.Add(datePicker, 0, 0);


            var dateFrameView = FrameView(dateLabel);
            dateFrameView.SetBinding(VisualElement.IsEnabledProperty, nameof(MoyoSectionViewModel.InputEnabled));
            dateFrameView.Padding = new Thickness(4, 0, 0, 0);
            // A tap on the label frame replaces a sentinel date with the current date, then shows
            // and focuses the picker. This work is queued onto the main thread.
            new MicroSwipeOrTapListener(dateFrameView, App.DisplayScreenWidth).MicroSwipeOrTapHasHappened +=
                (sender, args) => Device.BeginInvokeOnMainThread(() =>
                {
                    if (datePicker.Date == NullDateTime)
                    {
                        datePicker.Date = DateTime.Now;
                    }

                    datePicker.IsVisible = true;
                    datePicker.Focus();
                });
            // Unlike the date picker, it is not created hidden. The time frame added later in the
            // same cell is drawn over it.
            var timePicker = new TimePicker
            {
                Time = viewModel.StartTime ?? NullTimeSpan
            };
            // Same rule as the date handler: any property change copies the time unless it equals
            // the sentinel.
            timePicker.PropertyChanged += (sender, args) =>
            {
                if (timePicker.Time == NullTimeSpan) return;

                viewModel.StartTime = timePicker.Time;
            };
            dateTimeContainer.Children.Add(timePicker, 1, 0);

            var timeFrameView = FrameView(timeLabel);
            timeFrameView.Padding = new Thickness(4, 0, 0, 0);
            timeFrameView.SetBinding(VisualElement.IsEnabledProperty, nameof(MoyoSectionViewModel.InputEnabled));
            new MicroSwipeOrTapListener(timeFrameView, App.DisplayScreenWidth).MicroSwipeOrTapHasHappened +=
                (sender, args) => Device.BeginInvokeOnMainThread(() =>
                {
                    if (timePicker.Time == NullTimeSpan)
                    {
                        // Seeds the picker with the current hour, minute and second.
                        // StartTimeFormatted shows only hours and minutes, so 14:05:30 appears as
                        // 14:05.
                        timePicker.Time = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                    }

                    timePicker.IsVisible = true;
                    timePicker.Focus();
                });
            dateTimeContainer.Children.Add(dateFrameView, 0, 0);
            dateTimeContainer.Children.Add(timeFrameView, 1, 0);
            // Containers for the 3rd column
            var getMoyoButtonLayout = CreateGetMoyoButton(viewModel, downloadMoyoData);
            var deleteMeButton = CreateDeleteMeButton(viewModel, deleteMoyoData);
            var containerForTheTwoButtons = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    getMoyoButtonLayout,
                    deleteMeButton
                },
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = App.IsPhone ? 2 : 20
            };
            // The converter inverts MoyoDataDownloaded. This panel and the transferred-data panel
            // below share column 2 and are never visible together.
            containerForTheTwoButtons.SetBinding(VisualElement.IsVisibleProperty,
                nameof(MoyoSectionViewModel.MoyoDataDownloaded), converter: new NegateBooleanConverter());
            mainLine.Children.Add(containerForTheTwoButtons, 2, 0);
            // Spans both grid rows, like the transferred-data panel that takes its place.
            Grid.SetRowSpan(containerForTheTwoButtons, 2);

            var containerForTransferredData = new StackLayout
            {
                Margin = new Thickness(0, 0, App.IsPhone ? 8 : 32, 0),
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Spacing = App.IsPhone ? 8 : 16,
                Orientation = StackOrientation.Horizontal,
            };
            containerForTransferredData.SetBinding(VisualElement.IsVisibleProperty,
                nameof(MoyoSectionViewModel.MoyoDataDownloaded));
            mainLine.Children.Add(containerForTransferredData, 2, 0);
            Grid.SetRowSpan(containerForTransferredData, 2);

            containerForTransferredData.Children.Add(new Label
            {
                Text = AppResources.DataTransferred,
                VerticalOptions = LayoutOptions.Center,
                FontSize = App.IsPhone ? 12 : 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = StyleGuide.GreyButtonBackground
            });
            // Shows a cloud-upload icon once IsUploaded is true and a phone icon otherwise. The
            // glyph and its font family are bound separately, and both follow the same flag.
            var uploadIcon = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = App.IsPhone ? 16 : 24,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = StyleGuide.GreyButtonBackground
            };
            containerForTransferredData.Children.Add(uploadIcon);
            uploadIcon.SetBinding(Label.TextProperty, nameof(MoyoSectionViewModel.MoyoTransferIconSymbol));
            uploadIcon.SetBinding(Label.FontFamilyProperty, nameof(MoyoSectionViewModel.MoyoTransferIconFontFamily));

            // Stacks the grid above a separator one unit high, inset 72 units from the left.
            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.StartAndExpand;
            Spacing = 8;
            Padding = new Thickness(0, 8, 0, 0);
            Children.Add(mainLine);
            Children.Add(new BoxView
            {
                Margin = new Thickness(72, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 1,
                BackgroundColor = StyleGuideBase.LightGrayText
            });
        }

        /// <summary>
        /// Returns an icon label that asks for confirmation on tap, and the callback runs only if
        /// the user picks Yes. It is called from a ContinueWith continuation given no scheduler, so
        /// it runs on the default task scheduler rather than necessarily on the main thread.
        /// </summary>
        private Label CreateDeleteMeButton(MoyoSectionViewModel viewModel, Action<MoyoSectionViewModel> deleteMoyoData)
        {
            var deleteButton =
                new NeoLabel(App.IsPhone)
                {
                    Text = Icon.Delete.Symbol.ToString(),
                    FontFamily = Icon.Delete.FontName
                };
            // Tablets get 1.4 times the named Large size.
            deleteButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * (App.IsPhone ? 1 : 1.4);
            deleteButton.VerticalOptions = LayoutOptions.Center;
            new MicroSwipeOrTapListener(deleteButton, App.DisplayScreenWidth).MicroSwipeOrTapHasHappened +=
                (sender, args) => Application.Current.MainPage.DisplayAlert("", AppResources.MoyoDeleteSectionLine,
                        AppResources.Yes, AppResources.Cancel)
                    .ContinueWith(answerTask =>
                    {
                        if (answerTask.IsCompleted && answerTask.Result)
                        {
                            deleteMoyoData(viewModel);
                        }
                    });

            return deleteButton;
        }

        /// <summary>
        /// Caption style shared by the row: right-aligned next to the inputs, vertically centered,
        /// size 12 on phones and 16 otherwise. Called with no text, it returns an empty label whose
        /// text is bound afterwards.
        /// </summary>
        private Label GetLabel(string text = null)
        {
            var label = new NeoLabel(App.IsPhone) {Text = text};
            label.FontSize = App.IsPhone ? 12 : 16;
            label.HorizontalOptions = LayoutOptions.Fill;
            label.HorizontalTextAlignment = TextAlignment.End;
            label.VerticalOptions = LayoutOptions.Center;
            return label;
        }

        /// <summary>
        /// Wraps a view in a shadowless frame with zero padding by default. With showFrame false
        /// the border is transparent.
        /// </summary>
        private Frame FrameView(View view, bool showFrame = true, double padding = 0)
        {
            return new Frame
            {
                Content = view,
                BorderColor = showFrame ? StyleGuide.DarkGreyText : Color.Transparent,
                HasShadow = false,
                Padding = padding
            };
        }

        /// <summary>
        /// Builds the get-data control as a tappable frame holding a download icon and caption,
        /// placed in a horizontal stack.
        /// </summary>
        private StackLayout CreateGetMoyoButton(MoyoSectionViewModel viewModel, Action<MoyoSectionViewModel> downloadMoyoData)
        {
            var buttonBox = new StackLayout
            {
                Spacing = App.IsPhone ? 8 : 16,
                Orientation = StackOrientation.Horizontal
            };
            Grid.SetRowSpan(buttonBox, 2);

            var frameView = new Frame
            {
                Padding = App.IsPhone? new Thickness(16, 8): new Thickness(32, 16),
                Visual = VisualMarker.Material,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                GestureRecognizers =
                {
                    new TapGestureRecognizer
                    {
                        // Starts a download only when a serial number, date and time are all set.
                        // Otherwise it shows the missing-input alert, whose null accept text
                        // leaves only the OK button.
                        Command = new Command(obj =>
                        {
                            if(viewModel.RequiredFieldsForDownloadFilledOut) downloadMoyoData(viewModel);
                            else Application.Current?.MainPage?.DisplayAlert(AppResources.MissingInputTitle, AppResources.MissingInputText, null, AppResources.OK);
                        })
                    }
                }
            };
            buttonBox.Children.Add(frameView);

            var containerForIconAndLabelEtc = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Spacing = App.IsPhone ? 8 : 16
            };
            containerForIconAndLabelEtc.Children.Add(new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = App.IsPhone ? 28 : 40,
                TextColor = StyleGuideBase.LGHGreen,
                Text = Icon.DownloadTwo.Symbol.ToString(),
                FontFamily = Icon.DownloadTwo.FontName
            });
            containerForIconAndLabelEtc.Children.Add(
                new Label
                {
                    Text = AppResources.GetData,
                    VerticalOptions = LayoutOptions.Center,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = App.IsPhone ? 12 : 16,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = StyleGuide.GreyButtonBackground
                });

            frameView.Content = containerForIconAndLabelEtc;
            return buttonBox;
        }
    }
}
