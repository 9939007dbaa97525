/*
 * Shows NeoBeat monitors in a list. Rows for bonded serial numbers are created first and marked as
 * linked but not in range. The Discoverer's events then add rows, refresh them or bring them back
 * into range, matching by serial number, and mark a bonded row as absent when its device goes
 * quiet. Cell events link, unlink, remove or rename a device through NeoBeatUpdateHelper and
 * App.Settings. A warning label stays visible while any row is connecting. The page stops scanning
 * when hidden, restarts when shown again and disposes the Discoverer once it leaves its parent.
 */
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Zalrevel.NeoBeat.Forms.Views.InputBox;
using Liveborn.Localization;
using Liveborn.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ListView = Xamarin.Forms.ListView;
using NavigationPage = Xamarin.Forms.NavigationPage;
using Application = Xamarin.Forms.Application;
using Color = Xamarin.Forms.Color;
using Grid = Xamarin.Forms.Grid;
using StackLayout = Xamarin.Forms.StackLayout;
using Log = Zalrevel.BLE.Log;
using static AsyncAwaitBestPractices.SafeFireAndForgetExtensions;

namespace Liveborn.Tabs.Settings.NeoBeat
{
    public class NeoBeatsPage : BaseContentPage                                       
    {
        /// <summary>
        /// Raises discovery, charger and stale-device events. Scanning starts in LoadData and
        /// OnAppearing and stops in OnDisappearing.
        /// </summary>
        private readonly Discoverer _discoverer;
        /// <summary>
        /// Rows bound to the list view. Handlers find rows with FirstOrDefault by serial number or
        /// device Id, so the first match wins.
        /// </summary>
        private readonly ObservableCollection<NeoBeatViewModel> _neoBeats;
        /// <summary>
        /// Bonded serial numbers read in LoadData. The stale-device handler checks them to decide
        /// whether a vanished row turns into a linked-but-absent row.
        /// </summary>
        private Dictionary<string, long> _bondedNeoBeats;
        private readonly NeoBeatUpdateHelper _neoBeatUpdateHelper;
        /// <summary>
        /// Lets OnAppearing restart scanning only after OnDisappearing stopped it; the first scan
        /// is started by LoadData.
        /// </summary>
        private bool _scanStopped;

        public NeoBeatsPage()                                                        
        {
            On<iOS>().SetUseSafeArea(true);

            _neoBeatUpdateHelper = new NeoBeatUpdateHelper();                                   
            _neoBeats = new ObservableCollection<NeoBeatViewModel>();                           
            _discoverer = new Discoverer();                                                     

            // Discovery and charger events share one handler, because both deliver a device whose
            // row must be added or refreshed.
            _discoverer.DeviceDiscovered += NeoBeatDiscoveredOrPutOnCharger;                    
            _discoverer.DevicePutOnChargingStand += NeoBeatDiscoveredOrPutOnCharger;            
            _discoverer.DeviceNotSeenLastFewSeconds += _discoverer_DeviceNotSeenLastFewSeconds; 

            // The casts require the app's main page to be a NavigationPage; otherwise they throw
            // InvalidCastException.
            NavigationPage.SetHasNavigationBar(this, true);                                     
            ((NavigationPage)Application.Current.MainPage).BarTextColor = Color.Black;          
            ((NavigationPage)Application.Current.MainPage).BarBackgroundColor = Color.White;    

            BackgroundColor = StyleGuide.BeigeBackground;                                       
            Title = AppResources.VisibleNeoBeat;                                       
            On<iOS>().SetUseSafeArea(true);                                            
            InitUiComponents();                                                        
            // A language change rebuilds all controls so header and warning texts use the new
            // resources. _neoBeats is kept, so the rows survive the rebuild.
            LocalizationProvider.SubscribeToLanguageChange(sender => InitUiComponents());

            // Runs after the subscriptions and InitUiComponents because it starts scanning, and
            // the handlers need _neoBeats and WarningLabel to exist.
            LoadData();                                                                
        }

        /// <summary>
        /// The scan stopped when the page was hidden starts again when it shows once more.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (_scanStopped)
            {
                _scanStopped = false;
                // The permission check and scan start are not awaited; SafeFireAndForget receives
                // any exception instead of OnAppearing.
                _discoverer.CheckPermissionsAndStartScanning().SafeFireAndForget();
            }
        }

        protected override void OnDisappearing()                                     
        {
            base.OnDisappearing();                                                   

            // Scanning stops whenever the page is hidden, not only when it is removed.
            _discoverer.StopScanning();
            _scanStopped = true;
        }

        /// <summary>
        /// Taken off the navigation stack, the page is done: its scanner is released.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (Parent == null)
            {
                // Parent becomes null when the page is popped, so this is the last point at which
                // the page still holds the Discoverer.
                _discoverer.Dispose();
            }
        }

        private void NeoBeatDiscoveredOrPutOnCharger(object sender, DiscoveredNeobeatViewModel neobeat) 
        {
            // A monitor in firmware-update mode advertises no serial number and gets no row.
            if (neobeat.SerialNumber == null) return;

            //If a linked NeoBeat has been found, update its model
            var linkedItem = _neoBeats.FirstOrDefault(n => n.IsLinkedNotInRange && n.SerialNumber == neobeat.SerialNumber);

            // A bonded row waiting out of range takes this device. Otherwise the handler looks for
            // a row already showing it, and failing that adds one.
            if (linkedItem != null)
            {
                linkedItem.DiscoveredNeobeat = neobeat;                                                      
                linkedItem.Alias = App.Settings.GetAlias(neobeat.SerialNumber);                          
                // The lookup required IsLinkedNotInRange to be true, so the toggle always sets it
                // to false, which hides the row's overlay.
                linkedItem.IsLinkedNotInRange = !linkedItem.IsLinkedNotInRange;                          
                linkedItem.HasBeenLinked = true;                                                         

                // The clock is only adjusted when a bonded device comes back into range. For
                // example, a last set time 25 hours ago (90000 s) triggers it, while 23 hours
                // (82800 s) does not.
                if (NeedToSetNeoBeatTime(neobeat.SerialNumber))                                          
                {
                    AdjustTime(neobeat).SafeFireAndForget();
                }

            }
            else
            {
                // Matches on the attached device's serial, so it finds rows that were added or
                // refreshed by earlier discovery events.
                var dynamicItem = _neoBeats.FirstOrDefault(n => n.DiscoveredNeobeat != null && n.DiscoveredNeobeat.SerialNumber == neobeat.SerialNumber);

                if (dynamicItem != null)
                {
                    dynamicItem.Alias = App.Settings.GetAlias(neobeat.SerialNumber);                          
                    // Replacing the device object refreshes every cell binding whose path starts
                    // with "DiscoveredNeobeat.", such as heart rate and signal strength.
                    dynamicItem.DiscoveredNeobeat = neobeat;                                           
                }
                else
                {
                    // New rows leave IsLinkedNotInRange and HasBeenLinked at their defaults, so
                    // they appear in range and unlinked.
                    var neoBeatViewModel = new NeoBeatViewModel();                                           
                    neoBeatViewModel.DiscoveredNeobeat = neobeat;                                                
                    neoBeatViewModel.Alias = App.Settings.GetAlias(neobeat.SerialNumber);                    
                    _neoBeats.Add(neoBeatViewModel);                                                    
                }
            }
        }

        private async Task AdjustTime(DiscoveredNeobeatViewModel neobeat)
        {
            // Shows the row as connecting and linked, which also makes the warning label visible
            // for the duration of the write.
            UpdateNeobeatViewmodel(neobeat.SerialNumber, true, true);                            
            Log.Debug($"Adjusting time for {neobeat.SerialNumber}/{neobeat.Alias}", nameof(AdjustTime));

            await _neoBeatUpdateHelper.AdjustTime(neobeat);                                      
            Log.Debug($"Finished adjusting time for {neobeat.SerialNumber}/{neobeat.Alias}", nameof(AdjustTime));

            // Clears the spinner but keeps the row linked; the warning hides unless another row is
            // still connecting.
            UpdateNeobeatViewmodel(neobeat.SerialNumber, false, true);      
        }

        private bool NeedToSetNeoBeatTime(string serialNumber) 
        {
            // Unbonded serials return false before the dictionary lookup below, which would
            // otherwise throw KeyNotFoundException.
            if(!App.Settings.HasNeoBeatBeenBonded(serialNumber)) return false;                  

            // The stored value is read as DateTime ticks of the last time the clock was set.
            var timestamp = App.Settings.BondedNeoBeats[serialNumber];                          
            var lastSetTime = new DateTime(timestamp);                                          

            var timeSpan = DateTime.Now.Subtract(lastSetTime);                                  //How long ago was the last time
            const int aDayInSec = 24 * 60 * 60;

            // The threshold is inclusive: exactly 86400 seconds since the last set already returns
            // true.
            return timeSpan.TotalSeconds >= aDayInSec;  
        }

        private void _discoverer_DeviceNotSeenLastFewSeconds(object sender, DiscoveredNeobeatViewModel staleNeoBeat) 
        {
            // Connected devices keep their row in range even when they stop advertising.
            if(staleNeoBeat.IsConnected()) return;

            // Matched by device Id rather than serial number, since the stale event refers to a
            // specific discovered device.
            var neobeatViewModel = _neoBeats.FirstOrDefault(n => n.DiscoveredNeobeat != null && n.DiscoveredNeobeat.Id == staleNeoBeat.Id); 
            // Only bonded rows change; unbonded discovered rows keep their last data and are not
            // removed.
            if (neobeatViewModel != null && _bondedNeoBeats.ContainsKey(neobeatViewModel.SerialNumber))
            {
                neobeatViewModel.SerialNumber = neobeatViewModel.SerialNumber;                                        
                neobeatViewModel.Alias = App.Settings.GetAlias(neobeatViewModel.SerialNumber);                        
                // Marking the row absent makes it eligible again for the first branch of
                // NeoBeatDiscoveredOrPutOnCharger when the device reappears.
                neobeatViewModel.IsLinkedNotInRange = true;                                                           
                neobeatViewModel.HasBeenLinked = true;    
            }
        }

        /// <summary>
        /// Builds fresh controls on every call, including the language-change callback, and
        /// replaces Content wholesale.
        /// </summary>
        private void InitUiComponents()                                                
        {
            var mainLayout = new StackLayout                                           
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = StyleGuide.GreyBackground
            };

            // The list uses the shared collection, so rows added or removed by the handlers show
            // up without a rebuild.
            var listView = new ListView                                                
            {
                ItemsSource = _neoBeats,                                               
                Header = CreateHeader(),
                SeparatorColor = StyleGuideBase.DarkGreyText,
                ItemTemplate = new DataTemplate(CreateViewTemplate),
                RowHeight = (int)NeobeatViewCell.RowHeight,
                BackgroundColor = Color.White,
            };

            // Tapping a row only clears the selection; actions come from the cell's own controls.
            listView.ItemTapped += ListView_ItemTapped;                                                
            mainLayout.Children.Add(listView);

            // A new label starts hidden even if rows are still connecting, until the next
            // UpdateNeobeatViewmodel call sets it.
            WarningLabel = new Label                                                                   
            {
                Text = AppResources.LinkingNeobeatsMessage,                                    
                TextColor = Color.White,
                BackgroundColor = StyleGuide.BluetoothColor,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * App.SizeMultiplier * 1.6,
                Padding = 20,
                Margin = 20,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = false
            };

            // Placed below the list inside the same stack layout.
            mainLayout.Children.Add(WarningLabel); 

            var grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 16, 0, 0)
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });


            // The stack fills the star-sized first row; the Auto second row has no child.
            grid.Children.Add(mainLayout, 0, 0);

            Content = grid;                                                            
        }

        public Label WarningLabel { get; set; }

        private StackLayout CreateHeader() 
        {
            // Base font size scaled by App.SizeMultiplier. The header row and its container are
            // twice this height.
            var size = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * App.SizeMultiplier;        

            var mainLayout = new StackLayout                                        
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
            };

            //Create labels for parent stacklayout
            var columnLayout = new Grid                                             
            {
                Margin = new Thickness(App.IsPhone ? 3 : 48, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // All five widths share the divisor, so only the proportions 1.00 : 2.14 : 1.01 : 0.34
            // : 0.87 decide the layout. Columns 0 and 3 get no header label.
            columnLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.00 / 5.34, GridUnitType.Star) });
            columnLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2.14 / 5.34, GridUnitType.Star) });
            columnLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.01 / 5.34, GridUnitType.Star) });
            columnLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.34 / 5.34, GridUnitType.Star) });
            columnLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.87 / 5.34, GridUnitType.Star) });
            columnLayout.RowDefinitions.Add(new RowDefinition() { Height = size * 2 });

            var linkButton = new NeoLabel(App.IsPhone)                              
            {
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = size,
                FontAttributes = FontAttributes.Bold,
                Text = AppResources.Link,                                       
            };

            var serialNumberLabel = new NeoLabel(App.IsPhone)                       
            {
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = size,
                FontAttributes = FontAttributes.Bold,
                Text = AppResources.SerialNumber                                
            };

            var aliasLabel = new NeoLabel(App.IsPhone)                              
            {
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = size,
                FontAttributes = FontAttributes.Bold,
                Text = AppResources.Alias    
            };

            // Serial number, alias and link headers go in columns 1, 2 and 4.
            columnLayout.Children.Add(serialNumberLabel, 1, 0);                     
            columnLayout.Children.Add(aliasLabel, 2, 0);                            
            columnLayout.Children.Add(linkButton, 4, 0);                            

            mainLayout.Children.Add(columnLayout);                                  

            // The height is fixed at twice the font size, the same as the header grid row.
            var parent = new StackLayout                                            
            {
                HeightRequest = size * 2,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            parent.Children.Add(mainLayout);                                        

            // One-unit light gray line separating the header from the rows.
            parent.Children.Add(new BoxView                                         
            {
                HeightRequest = 1,
                BackgroundColor = StyleGuideBase.LightGray,
                HorizontalOptions = LayoutOptions.FillAndExpand
            });

            return parent;                                                     
        }

        /// <summary>
        /// The DataTemplate calls this for each cell, and its bindings resolve against that row's
        /// NeoBeatViewModel.
        /// </summary>
        private NeobeatViewCell CreateViewTemplate()                                       
        {
            var tpl = new NeobeatViewCell();                                               
            // Prefix for paths into the row's nested device object, e.g. "DiscoveredNeobeat.Rssi".
            // While DiscoveredNeobeat is null these paths cannot resolve.
            const string discoveredNeobeat = "DiscoveredNeobeat.";

            tpl.NeoBeatLinkedStatus.SetBinding(Switch.IsToggledProperty, nameof(NeoBeatViewModel.HasBeenLinked));            
            tpl.ModalOverlay.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.IsLinkedNotInRange));                     
            tpl.SetAliasLabel.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.AliasIsNotSet));  
            tpl.AliasLabel.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.AliasIsSet));
            tpl.AliasLabel.SetBinding(Label.TextProperty, nameof(NeoBeatViewModel.Alias));                                   
            tpl.SerialNumberLabel.SetBinding(Label.TextProperty, nameof(NeoBeatViewModel.SerialNumber));                     
            tpl.HeartRateLabel.SetBinding(Label.TextProperty, discoveredNeobeat + nameof(DiscoveredNeobeatViewModel.HeartRate));
            tpl.HeartRateLabel.SetBinding(IsVisibleProperty, discoveredNeobeat + nameof(DiscoveredNeobeatViewModel.HasHeartBeat));

            //Signal strength
            tpl.SignalStrengthIndicator.SetBinding(SignalStrengthIndicator.RssiProperty, discoveredNeobeat + nameof(DiscoveredNeobeatViewModel.Rssi));
            // Gives the indicator the connection state alongside the RSSI.
            tpl.SignalStrengthIndicator.SetBinding(SignalStrengthIndicator.ConnectedProperty, discoveredNeobeat + nameof(DiscoveredNeobeatViewModel.Connected));

            //Neobeat images
            tpl.NeoBeatIcon.NeoImage.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.IsInRangeAndNotOnCharger));
            // The three icon images are bound to separate range and charger flags on the row.
            tpl.NeoBeatIcon.NeoMissingImage.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.NotInRangeAndNotOnCharger));
            tpl.NeoBeatIcon.NeoOnChargerImage.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.IsOnCharger));

            //Spinner and link controls
            tpl.ConnectingIndicator.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.IsConnecting));
            // The spinner and both link controls share visibility through IsConnecting and
            // NotConnecting, so the switch is hidden while a link is in progress.
            tpl.NeoBeatLinkedStatusClickable.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.NotConnecting));
            tpl.NeoBeatLinkedStatus.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.NotConnecting));

            //Events
            tpl.EditAliasClickedCallback += EditAliasClicked;                                                               
            // Each cell instance subscribes the page's handlers, which receive a serial number,
            // device or row instead of the cell.
            tpl.BondNeoBeatClicked += Neobeat_BondNeoBeatClicked;                                                           
            tpl.UnBondNeoBeatClicked += Neobeat_UnBondNeoBeatClicked;                                                       
            tpl.RemoveBondedNeoBeatClicked += Neobeat_RemoveBondedNeoBeatClicked;                                           

            return tpl;
        }

        private void Neobeat_RemoveBondedNeoBeatClicked(object sender, string serialNumber)                                 
        {
            // Removes the bond from settings and deletes the row, whereas unbonding keeps the row.
            App.Settings.RemoveBondedNeoBeat(serialNumber);                                                         

            var vm = _neoBeats.FirstOrDefault(n => n.SerialNumber == serialNumber);                            
            // A row never shown by discovery would otherwise stay listed after its bond is gone.
            if (vm != null) _neoBeats.Remove(vm);

        }

        private void Neobeat_UnBondNeoBeatClicked(object sender, DiscoveredNeobeatViewModel neobeat)                       
        {
            // The row stays in the list, switched to unlinked and not connecting.
            App.Settings.RemoveBondedNeoBeat(neobeat.SerialNumber);                                                 
            UpdateNeobeatViewmodel(neobeat.SerialNumber, isConnecting:false, isLinked:false);
        }

        /// <summary>
        /// The link runs off the UI thread; the row updates go to the main thread, which the
        /// screen reads them on. IsConnecting is set before awaiting Link so the switch hides
        /// straight away.
        /// </summary>
        private void Neobeat_BondNeoBeatClicked(object sender, DiscoveredNeobeatViewModel neobeat)                          
        {
            Task.Run(async () =>
            {
                Device.BeginInvokeOnMainThread(() => UpdateNeobeatViewmodel(neobeat.SerialNumber, isConnecting:true, isLinked:false));
                // The link result decides the switch's final state: false leaves the row unlinked.
                var isLinked = await _neoBeatUpdateHelper.Link(neobeat);                                            

                Device.BeginInvokeOnMainThread(() => UpdateNeobeatViewmodel(neobeat.SerialNumber, false, isLinked));
            }).SafeFireAndForget();
        }

        private void UpdateNeobeatViewmodel(string serialNumber, bool isConnecting, bool isLinked) 
        {
            // Rows are matched by SerialNumber; with no match only the warning label is updated.
            var vmToUpdate = _neoBeats.FirstOrDefault(n => n.SerialNumber == serialNumber);              

            if (vmToUpdate != null)
            {
                vmToUpdate.IsConnecting = isConnecting;
                vmToUpdate.HasBeenLinked = isLinked;
            }
                            
            // isConnecting is included so the warning shows even when no row matched. For example,
            // if one of two connecting rows finishes, Any still finds the other and the label
            // stays.
            var anyThingSpinning = isConnecting || _neoBeats.Any(n => n.IsConnecting);         

            Log.Debug($"Something is spinning: {anyThingSpinning}", nameof(UpdateNeobeatViewmodel));

            // Posted to the main thread because callers such as AdjustTime may continue on another
            // thread.
            Device.BeginInvokeOnMainThread(() => 
            {
                WarningLabel.IsVisible = anyThingSpinning;
            });
        }

        private void EditAliasClicked(object sender, NeoBeatViewModel neoBeatViewModel)
        {
            // Opens with the current alias as its text.
            var ibd = new InputBoxDefinition(AppResources.SettingsChangeAlias, null,
                AppResources.Save, AppResources.Cancel, inputBoxText: neoBeatViewModel.Alias);

            ibd.PopupClosed += (s, eventArgs) =>
            {
                // Only the Save button, identified by its localized text, changes anything; other
                // closes are ignored.
                if (eventArgs.Button.Equals(AppResources.Save))
                {
                    // Surrounding whitespace is removed before the alias is saved and shown.
                    var newText = eventArgs.Text.Trim();
                    // Saved by serial number, so the alias carries over to rows rebuilt from
                    // bonded settings.
                    App.Settings.SetAlias(neoBeatViewModel.SerialNumber, newText);
                    neoBeatViewModel.Alias = newText;
                }

            };
            ibd.Show();
        }

        /// <summary>
        /// Clears the selection so a tapped row does not stay highlighted.
        /// </summary>
        private static void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }

        private void LoadData()
        {
            // Settings are taken from the DependencyService here instead of App.Settings.
            var settings = DependencyService.Get<LivebornSettings>();
            _bondedNeoBeats = settings.BondedNeoBeats;               
            // Each bonded serial becomes a row marked linked and out of range until discovery
            // attaches a device.
            _bondedNeoBeats.ForEach(bonded =>
            {
                var neoBeatViewModel = new NeoBeatViewModel()
                {
                    Alias = settings.GetAlias(bonded.Key),
                    SerialNumber = bonded.Key,
                    IsLinkedNotInRange = true,
                    HasBeenLinked = true
                };
                _neoBeats.Add(neoBeatViewModel);
            });

            // Scanning starts only after the bonded rows exist, so the first discoveries can be
            // matched to them.
            _discoverer.CheckPermissionsAndStartScanning().SafeFireAndForget();                                                         
        }
    }
}
