/*
 * Builds one list row for a heart-rate sensor. It is a five-column grid (icon with heart rate and
 * signal/connecting indicators, serial number, alias, edit pencil, link switch) inside an absolute
 * layout that also holds a hidden translucent overlay. The constructor fills the grid column by
 * column and exposes every control as a public field, so a list or page can set texts, visibility
 * and state directly. User actions leave the cell only through the public handler fields. The
 * pencil raises EditAliasClickedCallback, and taps on the switch area raise the bond, unbond or
 * remove-bond handler chosen from the bound NeoBeatViewModel.
 */
using System;
using System.Linq;
using Liveborn.Debrief;
using Liveborn.Tabs.Settings.NeoBeat.NeoBeatIcon;
using Liveborn.Views;
using Liveborn.Localization;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;

using Xamarin.Forms;

namespace Liveborn.Tabs.Settings.NeoBeat
{
    public class NeobeatViewCell : ViewCell
    {
        /// <summary>
        /// Static, so the named size is read once when the type is first used: phones get the
        /// Medium label size, other devices Large.
        /// </summary>
        private static readonly double PencilSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Medium : NamedSize.Large , typeof(Label));
        /// <summary>
        /// Computed once at type initialization from the screen width: a 320-wide screen gives 2, a
        /// 1280-wide one gives 8. Later changes to App.ScreenWidth are not picked up.
        /// </summary>
        private static readonly double Padding = App.ScreenWidth / 160;

        public Label AliasLabel;
        public Label SetAliasLabel;
        public Label SerialNumberLabel;
        public Label HeartRateLabel;
        public Label EditAliasIcon;
        public CustomSwitch NeoBeatLinkedStatus;
        public StackLayout NeoBeatLinkedStatusClickable;

        public SignalStrengthIndicator SignalStrengthIndicator;
        public ActivityIndicator ConnectingIndicator;
    
        public NeoBeatIcon.NeoBeatIcon NeoBeatIcon;

        /// <summary>
        /// Padding above and below plus 50 on phones or 120 otherwise, e.g. 2 + 2 + 50 = 54 on a
        /// 320-wide phone. It is a mutable static shared by every cell.
        /// </summary>
        public static double RowHeight = Padding * 2 + (App.IsPhone ? 50 : 120);
        /// <summary>
        /// Added to the container after the grid, so when made visible it draws over the row
        /// content.
        /// </summary>
        public readonly StackLayout ModalOverlay;
        public readonly AbsoluteLayout CellContainer;

        /// <summary>
        /// Handlers start as empty lambdas so raising them needs no subscriber. They are plain
        /// delegate fields that callers assign or combine, and the cell invokes them itself.
        /// </summary>
        public EventHandler<NeoBeatViewModel> EditAliasClickedCallback = (s, e) => { };

        public EventHandler<DiscoveredNeobeatViewModel> BondNeoBeatClicked = (a, b) => { };
        public EventHandler<DiscoveredNeobeatViewModel> UnBondNeoBeatClicked = (a, b) => { };
        public EventHandler<string> RemoveBondedNeoBeatClicked = (a, b) => { };

        /// <summary>
        /// Scaled default label size, shared by the row's text and used to size the signal
        /// indicator.
        /// </summary>
        private readonly double _fontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * App.SizeMultiplier;

        public NeobeatViewCell()
        {
            CellContainer = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Each InitColumn step creates its controls, stores them in the public fields and
            // places them in grid columns 0 to 4 in turn.
            var cellGrid = InitCellGrid();
            InitColumnOne(cellGrid);
            InitColumnTwo(cellGrid);
            InitColumnThree(cellGrid);
            InitColumnFour(cellGrid);
            InitColumnFive(cellGrid);

            ModalOverlay = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#C0FFFFFF"),
                IsVisible = false
            };
            // Proportional bounds: full height and about 82% of the container's width from the
            // left edge, so the right-hand end of the row, toward the switch column, is left
            // uncovered.
            AbsoluteLayout.SetLayoutBounds(ModalOverlay, new Rectangle(0, 0, 0.8239700374531835,  1));
            AbsoluteLayout.SetLayoutFlags(ModalOverlay, AbsoluteLayoutFlags.All);

            CellContainer.Children.Add(cellGrid);
            CellContainer.Children.Add(ModalOverlay);
            View = CellContainer;
        }

        // BUILD THE CELL GRID THE ELEMENTS WILL BE ADDED TO FOR KEEPING TRACK OF THE COLUMNS
        private Grid InitCellGrid()
        {
            var grid = new Grid
            {
                Margin = new Thickness(App.IsPhone ? 3 : 40, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(Padding )
            };
            // Fills the whole container, because AbsoluteLayoutFlags.All makes all four values
            // proportions.
            AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(0,0 , 1.0, 1.0));
            AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            // Star widths are relative weights. These five add to about 1.004, so each column gets
            // almost exactly its own value as a fraction of the width, e.g. the serial-number
            // column gets about 40%.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.18726591760299627374531835205993, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.4007490636704119850187265917603, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.1891385767790262172284644194756, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.06367041198501872659176029962547, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.16292134831460674157303370786517, GridUnitType.Star) });

            return grid;
        }

        private void InitColumnOne(Grid grid)
        {
            // The parameterless constructor picks the device-dependent height, which the
            // constraints below read back through IconHeight.
            NeoBeatIcon = new NeoBeatIcon.NeoBeatIcon();
   
            HeartRateLabel = new Label()
            {

                VerticalOptions = LayoutOptions.StartAndExpand,
                VerticalTextAlignment = TextAlignment.Start,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
    
                TextColor = StyleGuide.NeoBeatBlue,
                FontSize = _fontSize
            };


            var iconLayout = new RelativeLayout // HORIZONTALLY ALIGN THE ICONS
            {

                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Icon and heart-rate label share one IconHeight square. The icon is centred
            // vertically, e.g. a 70-high parent and a 50-high icon give y = 35 - 25 = 10.
            iconLayout.Children.Add(
                NeoBeatIcon,
                xConstraint: Constraint.RelativeToParent(parent => parent.X ),
                yConstraint: Constraint.RelativeToParent(parent => parent.Height /2 - NeoBeatIcon.IconHeight / 2),//vertical center
                widthConstraint: Constraint.RelativeToParent(parent => NeoBeatIcon.IconHeight),
                heightConstraint: Constraint.RelativeToParent(parent => NeoBeatIcon.IconHeight)
            );
            // Added second, so the heart-rate text draws on top of the icon, anchored at the top
            // edge.
            iconLayout.Children.Add(//anchor at top
                HeartRateLabel,
                xConstraint: Constraint.RelativeToParent(parent => parent.X),
                yConstraint: Constraint.RelativeToParent(parent => parent.Y),
                widthConstraint: Constraint.RelativeToParent(parent => NeoBeatIcon.IconHeight),
                heightConstraint: Constraint.RelativeToParent(parent => NeoBeatIcon.IconHeight)
            );
            
            // Width is 4 and height 2 times the scaled font size. With PositionProportional, y =
            // 0.75 places it three-quarters of the way down the free vertical space of its layout.
            SignalStrengthIndicator = new SignalStrengthIndicator(App.IsPhone ? 20 : 30)
            {
                HeightRequest = _fontSize * 2,
                WidthRequest = _fontSize * 4,

                HorizontalOptions = LayoutOptions.StartAndExpand,
            };

            // HERE WE SET THE RELATIVE SIZE AND POSITION OF THE SIGNAL STRENGTH INDICATOR
            AbsoluteLayout.SetLayoutBounds(SignalStrengthIndicator, new Rectangle(0, .75, SignalStrengthIndicator.WidthRequest, SignalStrengthIndicator.HeightRequest));
            AbsoluteLayout.SetLayoutFlags(SignalStrengthIndicator, AbsoluteLayoutFlags.PositionProportional); // WE ONLY WANT THE POSITION TO BE RELATIVE

            // Starts running but hidden. It fills the same layout as the signal indicator and is
            // added after it, so showing it draws the spinner over the bars.
            ConnectingIndicator = new ActivityIndicator
            {
                IsRunning = true,
                IsVisible = false,
                Color = StyleGuide.BluetoothColor,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };


            // HERE WE SET THE RELATIVE SIZE AND POSITION OF THE CONNECTING INDICATOR
            AbsoluteLayout.SetLayoutBounds(ConnectingIndicator, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ConnectingIndicator, AbsoluteLayoutFlags.All);

            var indicatorLayout = new AbsoluteLayout // HORIZONTALLY ALIGN THE INDICATORS
            {

                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            indicatorLayout.Children.Add(SignalStrengthIndicator);
            indicatorLayout.Children.Add(ConnectingIndicator);

            // Placing icons and status indicators side by side

            var columnOne = new StackLayout
            {

                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 0
            };
            // Icon block first, indicators directly to its right with no spacing, and the whole
            // stack goes in grid column 0.
            columnOne.Children.Add(iconLayout);
            columnOne.Children.Add(indicatorLayout);

            grid.Children.Add(columnOne, 0, 0);

        }

        private void InitColumnTwo(Grid grid)
        {
            SerialNumberLabel = new NeoLabel(App.IsPhone)
            {
   
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,

                FontSize = _fontSize
            };
            // Serial number fills column 1 and is centred within it.
            grid.Children.Add(SerialNumberLabel, 1, 0);
        }

        private void InitColumnThree(Grid grid)
        {
            AliasLabel = new NeoLabel(App.IsPhone)
            {
       
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,

                FontSize = _fontSize
            };

            // HERE WE SET THE RELATIVE SIZE AND POSITION OF THE ALIAS LABEL
            AbsoluteLayout.SetLayoutBounds(AliasLabel, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(AliasLabel, AbsoluteLayoutFlags.All);

            // Placeholder prompt in italic light grey, built with the same layout as AliasLabel.
            SetAliasLabel = new NeoLabel(App.IsPhone)
            {
                Text = AppResources.AddAlias,

                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,

                TextColor = StyleGuideBase.LightGrayText,
                FontAttributes = FontAttributes.Italic,
                FontSize = _fontSize
            };
            // HERE WE SET THE RELATIVE SIZE AND POSITION OF THE SET ALIAS LABEL
            AbsoluteLayout.SetLayoutBounds(SetAliasLabel, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(SetAliasLabel, AbsoluteLayoutFlags.All);

            var column3 = new AbsoluteLayout() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand

            };

            // Both labels get identical full-column bounds in the same absolute layout, so they
            // overlap, and showing one in place of the other leaves the row layout unchanged.
            column3.Children.Add(AliasLabel);
            column3.Children.Add(SetAliasLabel);

            // Grid indices are zero-based, so this third column goes to index 2.
            grid.Children.Add(column3, 2, 0);
        }

        private void InitColumnFour(Grid grid)
        {

            EditAliasIcon = ActivityDefinitions.GetFontIcon(Icon.EditPen);
            EditAliasIcon.FontSize = PencilSize;
            EditAliasIcon.TextColor = StyleGuideBase.LightGrayText;

            EditAliasIcon.VerticalOptions = LayoutOptions.FillAndExpand;
            EditAliasIcon.HorizontalOptions = LayoutOptions.FillAndExpand;
            EditAliasIcon.VerticalTextAlignment = TextAlignment.Center;
            EditAliasIcon.HorizontalTextAlignment = TextAlignment.Center;
            // Tapping the pencil runs EditAliasClicked, which flashes the icon before raising the
            // callback.
            EditAliasIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(EditAliasClicked) });

            grid.Children.Add(EditAliasIcon,3,0);
        }

        private void InitColumnFive( Grid grid)
        {
            NeoBeatLinkedStatus = new CustomSwitch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TintColor = StyleGuide.LGHGreen
            };



            // HERE WE SET THE RELATIVE SIZE AND POSITION OF THE LINKED STATUS SWITCH
            AbsoluteLayout.SetLayoutBounds(NeoBeatLinkedStatus, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(NeoBeatLinkedStatus, AbsoluteLayoutFlags.All);

            // Tap layer over the switch. It is added after the switch so it lies on top, and its
            // handler sets IsToggled itself.
            NeoBeatLinkedStatusClickable = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // HERE WE SET THE RELATIVE SIZE AND POSITION OF THE CLICKABLE AREA
            AbsoluteLayout.SetLayoutBounds(NeoBeatLinkedStatusClickable, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(NeoBeatLinkedStatusClickable, AbsoluteLayoutFlags.All);
            NeoBeatLinkedStatusClickable.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // Taps do nothing unless the cell is bound to a NeoBeatViewModel.
                    if (this.BindingContext is NeoBeatViewModel viewModel)
                    {
                        // The switch is flipped first and its new state selects the action: on
                        // means link, off means unlink.
                        this.NeoBeatLinkedStatus.IsToggled = !this.NeoBeatLinkedStatus.IsToggled;
                        if (this.NeoBeatLinkedStatus.IsToggled)
                        {
                            // Linking is refused while the sensor is off its stand or not seen at
                            // all: the switch is flipped back before the alert so it never shows as
                            // linked.
                            if (viewModel.DiscoveredNeobeat == null || viewModel.DiscoveredNeobeat.IsNotOnStand)
                            {
                                this.NeoBeatLinkedStatus.IsToggled = !this.NeoBeatLinkedStatus.IsToggled;
                                await Xamarin.Forms.Application.Current.MainPage?.DisplayAlert(AppResources.Neobeat, AppResources.LinkNeoBeatErrorMessage, AppResources.OK);
                            }
                            else
                            {
                                BondNeoBeatClicked?.Invoke(this, viewModel.DiscoveredNeobeat);
                            }
                        }
                        else
                        {
                            // When turning off with no discovered sensor, or with one that is
                            // linked but out of range, the bond is removed by serial number alone.
                            // Otherwise the discovered sensor goes to UnBondNeoBeatClicked. In
                            // every branch the switch stays off.
                            if (viewModel.DiscoveredNeobeat == null)
                            {
                                RemoveBondedNeoBeatClicked?.Invoke(this, viewModel.SerialNumber);
                            }
                            else if (viewModel.IsLinkedNotInRange)
                            {
                                RemoveBondedNeoBeatClicked?.Invoke(this, viewModel.SerialNumber);
                            }
                            else
                            {
                                UnBondNeoBeatClicked?.Invoke(this, viewModel.DiscoveredNeobeat);
                            }
                        }
                    }
                })
            });

            // Switch and tap layer share one absolute layout placed in grid column 4.
            var indicatorStackLayout = new AbsoluteLayout() { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions =LayoutOptions.FillAndExpand };
            indicatorStackLayout.Children.Add(NeoBeatLinkedStatus);
            indicatorStackLayout.Children.Add(NeoBeatLinkedStatusClickable);

            grid.Children.Add(indicatorStackLayout , 4, 0);
        }

        private async void EditAliasClicked()
        {
            // Does nothing when the cell is not bound to a NeoBeatViewModel. Because the method is
            // async void, the tap command does not wait for it.
            var viewModel = this.BindingContext as NeoBeatViewModel;
            if (viewModel != null)
            {
                // Two colour animations of length 50 take the background from white to light grey
                // and back as tap feedback. The callback is raised only after both finish, with
                // the icon as sender.
                await EditAliasIcon.ColorTo(Color.White, StyleGuideBase.LighterGray, c => EditAliasIcon.BackgroundColor = c, 50);
                await EditAliasIcon.ColorTo(StyleGuideBase.LighterGray, Color.White, c => EditAliasIcon.BackgroundColor = c, 50);
                EditAliasClickedCallback?.Invoke(EditAliasIcon, viewModel);
            }
        }
    }
}
