/*
 * Builds the white header of the settings screen. It holds a title block with the app version and
 * build, a tappable sign-in/sign-out frame, and a hidden notice shown when the signed-in user
 * lacks a data agreement. The constructor lays these out, then calls SetupLoginLogout, which looks
 * up the current user on the main thread. That lookup switches the frame between its signed-out
 * label and a stack with the username and logout. Tapping the frame runs LoginLogoutPressedAsync,
 * which flips the session, calls the UploadManager and then refreshes through SetupLoginLogout
 * again. Repeated taps on the title open a debug page.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Models;
using AsyncAwaitBestPractices;
using Liveborn.Localization;
using Liveborn.Tabs.Settings.DebugPage;
using Xamarin.Essentials;
using Zalrevel.BLE;
using Liveborn.Upload;
using static Zalrevel.NeoBeat.Forms.Icon;

namespace Liveborn.Tabs.Settings
{
    public class SettingsHeader : ContentView
    {
        private Label _loginLabel;
        private Label _loggedInUsernameLabel;
        private Label _logoutLabel;
        private StackLayout _loggedInUserLayout;
        private Label _userIcon;
        private readonly View _loginLayout;
        private readonly NeoLabel _missingDataAgreementLabel;
        private ActivityIndicator _activityIndicator;
        private readonly UploadManager _uploadManager;
        /// <summary>
        /// Counts taps on the title block. It is never reset, so once the threshold is passed,
        /// every further tap opens another debug page.
        /// </summary>
        private int _numberOfTimesClickedTitle = 0;

        public SettingsHeader()
        {
            _uploadManager = DependencyService.Get<UploadManager>();

            var framePadding = App.IsPhone ? 8 : 16;

            BackgroundColor = Color.White;

            var grid = new Grid
            {
                Padding = framePadding
            };

            // Row 0 holds the title and the login frame side by side. Row 1 holds the
            // data-agreement notice, which spans both columns.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });


            // The title column takes only the width it needs. The star column gives the rest to
            // the login frame, which is then aligned to that column's end.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            NeoLabel welcome = new NeoLabel(App.IsPhone)
            {
                TextColor = StyleGuide.LightGrayText,
                FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Micro : NamedSize.Medium, typeof(Label)) * 2,
                Text = AppResources.SettingsUserStatusTitle,
                HorizontalOptions = LayoutOptions.Start
            };

            NeoLabel version = new NeoLabel(App.IsPhone)
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) * App.SizeMultiplier,
                Text = $"{AppResources.SettingsUserStatusVersion} {AppInfo.VersionString} ({AppInfo.BuildString})",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            var title = new StackLayout()
            {
                Children =
                {
                    welcome,
                    version
                },
            };
            title.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ClickedTitle) });

            grid.Children.Add(title, 0, 0);

            _loginLayout = GetLoginLayout();
            _loginLayout.HorizontalOptions = LayoutOptions.End;
            grid.Children.Add(_loginLayout, 1, 0);

            _missingDataAgreementLabel = new NeoLabel(App.IsPhone)
            {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                IsVisible = false
            };

            grid.Children.Add(_missingDataAgreementLabel, 0, 1);
            Grid.SetColumnSpan(_missingDataAgreementLabel, 2);

            Content = grid;

            SetupLoginLogout();
        }

        private void ClickedTitle(object obj)
        {
            // The comparison uses the value from before the increment. Taps one to eight see 0 to
            // 7 and do nothing. The ninth sees 8 and pushes the debug page, and every tap after
            // that pushes another one.
            if (_numberOfTimesClickedTitle++ > 7)
            {
                Navigation.PushAsync(new DebugPage.DebugPage());
            }
        }

        private View GetLoginLayout()
        {
            // The spinner is created running and visible. SetupLoginLogout hides it once the user
            // lookup returns.
            _activityIndicator = new ActivityIndicator { IsRunning = true };

            _userIcon = new NeoLabel(App.IsPhone)
            {
                VerticalOptions = LayoutOptions.Center,

                FontFamily = ConnectedManikin.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * 2 * App.SizeMultiplier,
                Text = ConnectedManikin.Symbol.ToString()
            };
            // Sizes the icon box from its font: height equals the font size and width is one and a
            // half times it. For example, a 36-point glyph gets a 36 by 54 box.
            _userIcon.HeightRequest = _userIcon.FontSize;
            _userIcon.WidthRequest = _userIcon.FontSize * 1.5;


            // Starts hidden, like the signed-in stack below. Until SetupLoginLogout decides which
            // state applies, only the icon and spinner show.
            _loginLabel = new NeoLabel(App.IsPhone)
            {
                Text = AppResources.SettingsLogin,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) * App.SizeMultiplier
            };

            _loggedInUsernameLabel = new NeoLabel(App.IsPhone)
            {
                TextColor = StyleGuide.DarkGreyText,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) * App.SizeMultiplier
            };

            _logoutLabel = new NeoLabel(App.IsPhone)
            {
                Text = AppResources.SettingsLogout,
                TextColor = StyleGuide.DeletedColor,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * App.SizeMultiplier,
            };


            _loggedInUserLayout = new StackLayout
            {
                IsVisible = false,
                Children = { _loggedInUsernameLabel, _logoutLabel }
            };

            var labelLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { _userIcon, _activityIndicator, _loginLabel, _loggedInUserLayout }
            };

            var frm = new Frame { Content = labelLayout, HasShadow = false, Visual = VisualMarker.Material };
            // The command lambda cannot await, so the toggle task is handed to SafeFireAndForget
            // and the tap handler returns at once.
            frm.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => LoginLogoutPressedAsync(frm).SafeFireAndForget()) });

            return frm;
        }

        /// <summary>
        /// Toggles the session: signs out when a user is signed in, otherwise signs in, then tries
        /// to upload and refreshes the header. A failure is logged, and the header is refreshed all
        /// the same.
        /// </summary>
        private async Task LoginLogoutPressedAsync(Frame frm)
        {
            // The flash from white to light gray and back is queued on the main thread and not
            // awaited. It plays while the sign-in or sign-out below proceeds.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await frm.ColorTo(Color.White, StyleGuide.LighterGray, c => frm.BackgroundColor = c, 50);
                await frm.ColorTo(StyleGuide.LighterGray, Color.White, c => frm.BackgroundColor = c, 50);
            });

            try
            {
                _loginLabel.IsVisible = false;
                _loggedInUserLayout.IsVisible = false;
                _activityIndicator.IsVisible = true;

                // A non-null user means someone is signed in, so the tap signs out; otherwise it
                // starts a sign-in.
                var user = await App.GetLoggedInUserAsync();
                if (user != null)
                {
                    await App.LogOut();
                }
                else
                {
                    await App.LoginAsync();
                }

                // This is awaited before the refresh, so the header is redrawn only after this
                // call returns or throws.
                await _uploadManager.StartUploadIfLoggedIn();

                SetupLoginLogout();
            }
            catch (Exception exception)
            {
                // Any exception from the lookup, the session call or the upload lands here. The
                // spinner was left showing by the steps above, and the refresh below recomputes
                // every part of the header from the current user.
                Log.Error($"Login or logout failed", exception, "LGN01");
                SetupLoginLogout();
            }
        }

        private void SetupLoginLogout()
        {
            // The whole body, including the user lookup, is queued on the main thread. Callers
            // therefore return before the header changes.
            Device.BeginInvokeOnMainThread(async () => {
                _loginLabel.IsVisible = false;
                _loggedInUserLayout.IsVisible = false;
                _activityIndicator.IsVisible = true;

                LivebornUser user = await App.GetLoggedInUserAsync();

                _activityIndicator.IsVisible = false;

                bool loggedIn = user != null;

                // The && short-circuits, so IsDataAgreementMissing is only called on a non-null
                // user. When signed out, the notice stays hidden.
                bool missingDataAgreement = loggedIn && user.IsDataAgreementMissing(App.Settings);
                _missingDataAgreementLabel.IsVisible = missingDataAgreement;
                if (missingDataAgreement)
                {
                    _missingDataAgreementLabel.Text = user.GetMissingAgreementText();
                }

                _loginLabel.IsVisible = !loggedIn;
                _loggedInUserLayout.IsVisible = loggedIn;
                _loggedInUsernameLabel.Text = user?.UserName;

                // When signed out, the icon is green on a white frame; when signed in, it is dark
                // gray on a gray frame.
                _userIcon.TextColor = loggedIn ? StyleGuide.DarkGreyText : StyleGuide.LGHGreen;
                _loginLayout.BackgroundColor = loggedIn ? StyleGuide.GreyBackground : Color.White;
            });
        }
    }
}
