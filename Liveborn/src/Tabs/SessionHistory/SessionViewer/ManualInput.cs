/*
 * Builds an editable two-column form for the manually entered details of one recorded session,
 * with labels on the left and input controls on the right, pre-filled from the Session given to
 * the constructor. For a MoyoOnly session only the newborn ID row is placed in the grid, but the
 * other controls are still created so that UpdateSession can read them. UpdateSession copies the
 * control values back onto a Session and turns radio and picker indexes into stored numbers. The
 * debrief checkbox is read-only, and RefreshDebriefStatus is the only way to change it after
 * construction.
 */
using Liveborn.Localization;
using Liveborn.Models;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Plugin.InputKit.Shared.Controls;
using System;
using System.Collections.Generic;

namespace Liveborn.Tabs.SessionHistory.SessionViewer
{
    public class ManualInput : ContentView
    {
        private readonly CheckBox _clinicalSessionCheckbox;
        private readonly Entry _newBornId;
        private readonly Entry _observerId;
        private readonly RadioButtonGroupView _outcomeRadioGroup;
        private readonly Picker _providers;
        private readonly Editor _additionalComments;
        private readonly CheckBox _debriefPerformedCheckbox;
        /// <summary>
        /// Alive is shown first and Dead second; stored numbers are found by matching these
        /// localized strings rather than by position, so reordering this list leaves stored values
        /// unchanged.
        /// </summary>
        private readonly List<string> _outcomes = new List<string>() { AppResources.OutcomeAlive, AppResources.OutcomeDead };

        /// <summary>
        /// Raised with null event args when the debrief link is tapped; this view does no
        /// navigation itself.
        /// </summary>
        public event EventHandler GotoDebriefClicked;

        public ManualInput( Session session)
        {
            Grid grid = new Grid();
            // The label column takes 0.24 of the width and the input column 0.76, so about one
            // quarter to three quarters.
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.24, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.76, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            // The extra auto row is defined only when debriefing is turned on in settings.
            if (App.Settings.DebriefEnabled)
            {
                grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            }
            // MoyoOnly sessions show only the session ID row; every other label and control is
            // left out of the grid.
            if (!session.MoyoOnly)
            {
                grid.Children.Add(GetLabel(AppResources.ViewerInputLabelClinicalSession), 0, 0);
            }
            grid.Children.Add(GetLabel(AppResources.ViewerInputLabelSessionID), 0, 1);
            if (!session.MoyoOnly)
            {
                grid.Children.Add(GetLabel(AppResources.ViewerInputLabelSessionOutcome), 0, 2);
                grid.Children.Add(GetLabel(AppResources.ViewerInputLabelNumberOfProviders), 0, 3);
                grid.Children.Add(GetLabel(AppResources.ViewerInputLabelObserverId), 0, 4);
                grid.Children.Add(GetLabel(AppResources.ViewerInputLabelAdditionalComments), 0, 5);
            }
            if (App.Settings.DebriefEnabled&&!session.MoyoOnly)
            {
                grid.Children.Add(GetLabel(AppResources.DebriefPerformedLabel), 0, 6);
            }

            // A single switch applied to each editable control below; the debrief checkbox is
            // handled separately and is always disabled.
            bool enabled = true;

            _clinicalSessionCheckbox = GetCheckBox();
            // Checked only when SessionType is exactly 1; UpdateSession writes it back as 1 or 0,
            // so any other stored type becomes 0 once a non-MoyoOnly session is saved.
            _clinicalSessionCheckbox.IsChecked = session.SessionType == 1;
            if (!session.MoyoOnly)
            {
                grid.Children.Add(_clinicalSessionCheckbox, 1, 0);
            }

            // The font size set here is replaced two lines later by the phone or tablet size of 14
            // or 16.
            _newBornId = new Entry() { FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
            _newBornId.Text = session.NewbornId;
            _newBornId.FontSize = App.IsPhone ? 14 : 16;
            _newBornId.IsEnabled = enabled;
            grid.Children.Add(FrameView(_newBornId), 1, 1);

            _outcomeRadioGroup = new RadioButtonGroupView();
            _outcomeRadioGroup.Margin = new Thickness(0, 6, 0, 6);
            _outcomeRadioGroup.Orientation = StackOrientation.Horizontal;

            foreach (var item in _outcomes)
            {
                var radioButton = new Plugin.InputKit.Shared.Controls.RadioButton { Text = item, TextFontSize = App.IsPhone ? 14 : 16, TextColor = StyleGuide.DarkGreyText, Color = StyleGuide.LGHGreen ,VerticalOptions=LayoutOptions.Start};
                _outcomeRadioGroup.Children.Add(radioButton);
            }

            // Stored 0 selects the Dead button and stored 1 the Alive button; any other value
            // gives -1, so no radio button starts selected.
            var storedOutcomeSelectedIndex = GetOutcomeSelectedIndexFromStoredValue(session.Outcome);
            _outcomeRadioGroup.SelectedIndex = storedOutcomeSelectedIndex;
            _outcomeRadioGroup.IsEnabled = enabled;
            if (!session.MoyoOnly)
            {
                grid.Children.Add(new StackLayout { Children = { _outcomeRadioGroup } }, 1, 2);
            }
            // The picker is always created but is filled and placed only for non-MoyoOnly
            // sessions, which matches UpdateSession reading it only in that case.
            _providers = new Picker();
            if (!session.MoyoOnly)
            {
                // The items are provider counts from 1 to 5+, so the index plus one is the stored
                // count and 5+ is stored as 5.
                _providers.Items.Add("1");
                _providers.Items.Add("2");
                _providers.Items.Add("3");
                _providers.Items.Add("4");
                _providers.Items.Add("5+");

                _providers.SelectedIndex = GetProvidersSelectedIndexFromStoredValue(session.Providers);
                _providers.IsEnabled = enabled;
                grid.Children.Add(FrameView(_providers), 1, 3);
            }

            // Always created, but filled from the session and shown only for non-MoyoOnly
            // sessions, the same sessions for which UpdateSession reads it.
            _observerId = new Entry() { FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
            if (!session.MoyoOnly)
            {
                _observerId.Text = session.ObserverId;
                _observerId.IsEnabled = enabled;
                _observerId.FontSize = App.IsPhone ? 14 : 16;
                grid.Children.Add(FrameView(_observerId), 1, 4);
            }

            // Created and pre-filled even for MoyoOnly sessions, where it stays hidden, so
            // UpdateSession writes the loaded text back unchanged.
            _additionalComments = new Editor();
            _additionalComments.HeightRequest = 60;
            _additionalComments.Text = session.Comments;
            _additionalComments.FontSize = App.IsPhone ? 14 : 16;
            _additionalComments.IsEnabled = enabled;
            if (!session.MoyoOnly)
            {
                grid.Children.Add(FrameView(_additionalComments), 1, 5);
            }

            // The link and the checkbox share the cell at column 1, row 6: the link is pushed to
            // the end and the checkbox starts at the left.
            if (App.Settings.DebriefEnabled&&!session.MoyoOnly)
            {
                var debriefLink = GetDebriefLink();             
                debriefLink.HorizontalOptions = LayoutOptions.End;
                debriefLink.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(debriefLink, 1, 6);

                _debriefPerformedCheckbox = GetCheckBox();
                // Disabled so the user cannot toggle it; its state comes only from the session,
                // here and in RefreshDebriefStatus.
                _debriefPerformedCheckbox.IsEnabled = false;
                _debriefPerformedCheckbox.IsChecked = session.DebriefPerformed;
                grid.Children.Add(_debriefPerformedCheckbox, 1, 6);
            }

            Content = grid;
        }

        /// <summary>
        /// Builds a fixed 24 by 24 Material-style checkbox in the app green, used for both the
        /// clinical-session and debrief checkboxes.
        /// </summary>
        private CheckBox GetCheckBox()
        {
            var checkBox = new CheckBox()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Color = StyleGuide.LGHGreen,
                Visual = VisualMarker.Material,
                HeightRequest = 24,
                WidthRequest = 24
            };
            return checkBox;
        }

        /// <summary>
        /// Returns a tappable horizontal row of an icon glyph, the localized Debrief text and a
        /// second glyph, all at the Large named size; a tap is passed on as GotoDebriefClicked.
        /// </summary>
        private View GetDebriefLink()
        {
            var stack = new StackLayout() { Orientation = StackOrientation.Horizontal };
            double fontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            stack.Children.Add(new NeoLabel(App.IsPhone) { Text = '\uF086'.ToString(), FontFamily = IconFont.FontAwesomeRegular, FontSize = fontSize, TextColor = StyleGuide.LGHGreen });
            stack.Children.Add(new NeoLabel(App.IsPhone) { Text = AppResources.Debrief, FontSize = fontSize, TextColor = StyleGuide.LGHGreen });
            stack.Children.Add(new NeoLabel(App.IsPhone) { Text = '\uF054'.ToString(), FontFamily = IconFont.FontAwesomeSolid, FontSize = fontSize, TextColor = StyleGuide.LGHGreen });
            stack.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                 {
                     GotoDebriefClicked?.Invoke(this, null);
                 })
            });
            return stack;
        }

        /// <summary>
        /// Stored counts start at 1 and picker indexes at 0, so 3 becomes index 2; values below 1,
        /// such as -1 for no selection, are returned unchanged.
        /// </summary>
        private int GetProvidersSelectedIndexFromStoredValue(int storedProviders)
        {
            if (storedProviders < 1)
            {
                return storedProviders;
            }
            else
            {
                return storedProviders - 1;
            }
        }

        /// <summary>
        /// Looks up the index by string so the result follows the list order: stored 0 finds
        /// OutcomeDead at index 1, and stored 1 finds OutcomeAlive at index 0.
        /// </summary>
        private int GetOutcomeSelectedIndexFromStoredValue(int outcome)
        {
            if (outcome == 0)
            {
                return _outcomes.IndexOf(AppResources.OutcomeDead);
            }
            else if (outcome == 1)
            {
                return _outcomes.IndexOf(AppResources.OutcomeAlive);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Wraps a control in a frame with no shadow and zero padding; the border is dark grey on
        /// iOS and transparent on other platforms.
        /// </summary>
        private View FrameView(View view)
        {
            var frame = new Frame()
            {
                Content = view,
                HasShadow = false
            };
            frame.BorderColor = (Device.RuntimePlatform == Device.iOS) ? StyleGuide.DarkGreyText : Color.Transparent;
            frame.Padding = 0;
            return frame;
        }

        /// <summary>
        /// Labels fill their column and are right-aligned, so the text sits against the input
        /// column.
        /// </summary>
        private Label GetLabel(string label)
        {
            var labelView = new NeoLabel(App.IsPhone) { Text = label };
            labelView.FontSize = App.IsPhone ? 14 : 16;
            labelView.HorizontalOptions = LayoutOptions.Fill;
            labelView.HorizontalTextAlignment = TextAlignment.End;
            labelView.VerticalOptions = LayoutOptions.Center;
            return labelView;
        }

        /// <summary>
        /// Copies the form back onto the given session. Newborn ID, outcome and comments are
        /// written for every session, which for MoyoOnly sessions restores the values loaded in the
        /// constructor; the other fields are written only when the session is not MoyoOnly.
        /// </summary>
        internal void UpdateSession(Session session)
        {
            session.NewbornId = _newBornId.Text;
            // Outcome round-trips through the index: stored 0 selects index 1, and index 1 maps
            // back to 0; a stored value other than 0 or 1 comes back as -1.
            session.Outcome = GetOutcomeValueFromIndex(_outcomeRadioGroup.SelectedIndex);
            session.Comments = _additionalComments.Text;
            if (!session.MoyoOnly)
            {
                session.SessionType = _clinicalSessionCheckbox.IsChecked ? 1 : 0;
                // Index 2 (shown as 3) is stored as 3, and no selection (-1) is stored as -1.
                session.Providers = _providers.SelectedIndex < 0 ? -1 : (_providers.SelectedIndex + 1);
                session.ObserverId = _observerId.Text;
            }
        }

        /// <summary>
        /// Any index outside the list, including -1 for no selection, gives -1; inside the list
        /// Dead gives 0 and any other entry gives 1.
        /// </summary>
        private int GetOutcomeValueFromIndex(int selectedIndex)
        {
            if (selectedIndex >= 0 && selectedIndex < _outcomes.Count)
            {
                if (_outcomes[selectedIndex] == AppResources.OutcomeDead)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Reloads DebriefPerformed into the disabled checkbox and does nothing for MoyoOnly
        /// sessions, for which that checkbox is never created.
        /// </summary>
        public void RefreshDebriefStatus(Session session)
        {
            if (!session.MoyoOnly)
            {
                _debriefPerformedCheckbox.IsChecked = session.DebriefPerformed;
            }
        }
    }
}
