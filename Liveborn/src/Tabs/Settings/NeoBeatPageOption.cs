/*
 * Shows a settings entry with a title, a count of linked NeoBeat devices and a text row ending in
 * a chevron. The view builds its layout first and then sets a NeoBeatPageOptionViewModel as
 * BindingContext; the count label's text and colour are bound to view-model properties by name.
 * UpdateLinkedNeoBeats copies the count of App.Settings.BondedNeoBeats into the view model, whose
 * setter raises change notifications so the bound label updates. Until the first update the count
 * is zero, so the label shows the no-linked text in the deleted colour.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Localization;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    public class NeoBeatPageOption : ContentView
    {
        private NeoBeatPageOptionViewModel _viewModel;
        public NeoBeatPageOption()
        {
            InitViewComponents();
            // The bindings made in InitViewComponents resolve once this context is set, because
            // children inherit the BindingContext of this view.
            _viewModel = new NeoBeatPageOptionViewModel();
            BindingContext = _viewModel;
        }

        private void InitViewComponents()
        {
            StackLayout topSection = CreateTopSection();
            StackLayout bottomSection = CreateBottomSection();

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = App.IsPhone ? 8 : 16,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    topSection,
                    bottomSection,
                }
            };
        }

        private StackLayout CreateTopSection()
        {
            var titleLabel = new NeoLabel(App.IsPhone)
            {
                Text = AppResources.Neobeats,
                FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Small : NamedSize.Medium, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
                TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGrayText
            };

            var linkedConnectedDevicesCountLabel = new NeoLabel(App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center
            };

            // Paths come from nameof, so renaming a view-model property keeps these bindings in
            // step.
            linkedConnectedDevicesCountLabel.SetBinding(Label.TextColorProperty, nameof(NeoBeatPageOptionViewModel.LinkedNeoBeatColorState));
            linkedConnectedDevicesCountLabel.SetBinding(Label.TextProperty, nameof(NeoBeatPageOptionViewModel.LinkedNeoBeatsCount));

            var viewNeoBeatCountStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Children = { linkedConnectedDevicesCountLabel }
            };
            return new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { titleLabel, viewNeoBeatCountStack }
            };
        }

        private StackLayout CreateBottomSection()
        {
            var label = new NeoLabel(App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = AppResources.ViewNeoBeatList
            };

            // The chevron is drawn as text: FontFamily comes from the icon font and Text is its
            // single symbol character.
            var icon = Zalrevel.NeoBeat.Forms.Icon.ChevronRight;

            var secondSection = new NeoLabel(App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontFamily = icon.FontName,
                Text = icon.Symbol.ToString(),
                TextColor = StyleGuide.QUATELINGreen
            };

            return new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                Children = { label, secondSection }
            };
        }

        /// <summary>
        /// The label does not follow BondedNeoBeats by itself; it changes only when this method is
        /// called.
        /// </summary>
        public void UpdateLinkedNeoBeats()
        {
            _viewModel.LinkedNeoBeats = App.Settings.BondedNeoBeats.Count;
        }
    }

    public class NeoBeatPageOptionViewModel : BindableObject
    {
        public int _linkedNeoBeats;
        public int LinkedNeoBeats 
        {
            get => _linkedNeoBeats;
            // The two derived properties have no setters, so their notifications are raised here
            // whenever the count changes.
            set 
            {
                _linkedNeoBeats = value;
                OnPropertyChanged(nameof(LinkedNeoBeatColorState));
                OnPropertyChanged(nameof(LinkedNeoBeatsCount));
                OnPropertyChanged(nameof(LinkedNeoBeats));
            }
        }
        /// <summary>
        /// A count of 0 gives DeletedColor; any other value gives DarkerGrayText.
        /// </summary>
        public Color LinkedNeoBeatColorState => LinkedNeoBeats == 0 ? StyleGuide.DeletedColor : StyleGuideBase.DarkerGrayText;
        /// <summary>
        /// Worked cases: 0 gives NoLinkedNeoBeats; 1 gives "1 " followed by the singular text; 3
        /// gives "3 " followed by the plural text.
        /// </summary>
        public string LinkedNeoBeatsCount => LinkedNeoBeats != 0 ? $"{LinkedNeoBeats} {(LinkedNeoBeats != 1 ? 
            AppResources.LinkedNeoBeatPlural :
            AppResources.LinkedNeoBeatSingle)}" : AppResources.NoLinkedNeoBeats;
    }
}
