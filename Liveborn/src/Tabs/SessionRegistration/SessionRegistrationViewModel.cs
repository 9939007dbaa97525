using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Liveborn.Debrief;
using Liveborn.Models;
using Liveborn.Moyo;
using Liveborn.Tabs.SessionRegistration.BeforeStart;
using Liveborn.Tabs.SessionRegistration.ChangeNeoBeat;
using Xamarin.Essentials;
using Xamarin.Forms;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;

namespace Liveborn.Tabs.SessionRegistration
{
    /// <summary>
    /// Runs one registration session: the Session being recorded, its clock, the session-length
    /// reminder and the inactivity watch, and the NeoBeat whose heart rate goes into it.
    /// </summary>
    public class SessionRegistrationViewModel : ViewModelBase
    {
        /// <summary>
        /// Minutes without anything registered before the page asks whether the session goes on.
        /// </summary>
        public static int InactivityTimeoutMessageMinutes => 10;

        /// <summary>
        /// Minutes without anything registered after which the session ends by itself.
        /// </summary>
        private const int InactivityTimeoutMinutes = 15;

        private readonly NeoBeatConnectionSelectorService _neoBeatSelector = new NeoBeatConnectionSelectorService();
        private readonly SemaphoreSlim _connectionSemaphore = new SemaphoreSlim(1);
        private Session _session;
        private Zalrevel.NeoBeat.Forms.BLE.NeoBeat _neoBeat;
        private string _connectedSerial;
        private IEnumerable<DiscoveredNeobeatViewModel> _seenNeoBeats = Enumerable.Empty<DiscoveredNeobeatViewModel>();
        private ActivityType? _breathingType;
        private DateTime _breathingStart;
        private DateTime _lastUserActivityUtc;
        private DateTime? _sessionDurationReminderDueUtc;
        private bool _inactivityMessageShown;
        private bool _inactivityTimeoutRaised;

        public event EventHandler SessionDurationReminderShouldBeShown;
        public event EventHandler InactivityMessageShouldBeShown;
        public event EventHandler SessionExceededInactivityTimeout;
        public event EventHandler<HeartRateParametrized> NewHeartRate;
        public event EventHandler NeoBeatDisconnected;

        public SessionRegistrationViewModel(SessionRegistrationPage page)
        {
            PreObservationNeoBeatSelectorViewModel = new PreObservationNeoBeatSelectorViewModel();
            ChangeNeoBeatPopupListViewModel = new ChangeNeoBeatPopupListViewModel();
            ChangeNeoBeatPopupListViewModel.NewNeoBeatSelected += (sender, neoBeat) =>
                _neoBeatSelector.ManualOverrideSelectedNeoBeat(neoBeat.SerialNumber);
            _neoBeatSelector.DeviceToConnectToDiscovered += (sender, neoBeat) => ConnectAsync(neoBeat).SafeFireAndForget();
            _neoBeatSelector.SeenNeoBeatsChanged += (sender, seenNeoBeats) =>
            {
                // A copy, since the selector changes its list as monitors come and go.
                _seenNeoBeats = seenNeoBeats.ToList();
                UpdateNeoBeatList();
            };
            ResetDisplay();
        }

        public PreObservationNeoBeatSelectorViewModel PreObservationNeoBeatSelectorViewModel { get; }

        public ChangeNeoBeatPopupListViewModel ChangeNeoBeatPopupListViewModel { get; }

        /// <summary>
        /// Session time as minutes and seconds, e.g. "12:05".
        /// </summary>
        public string TimeElapsed
        {
            get => Get("00:00");
            private set => Set(value);
        }

        public string ConnectedNeoBeatName
        {
            get => Get("");
            private set => Set(value);
        }

        public string NumberOfNeoBeats
        {
            get => Get("0");
            private set => Set(value);
        }

        /// <summary>
        /// True while another NeoBeat can be switched to.
        /// </summary>
        public bool ShowNeoBeatsButton
        {
            get => Get();
            private set => Set(value);
        }

        /// <summary>
        /// Starts a new session, locked to the given NeoBeat serial or, when it is empty, to the
        /// nearest linked NeoBeat found. False when a session is already running.
        /// </summary>
        public Task<bool> StartSessionAsync(string lockedNeoBeatSerial)
        {
            if (_session != null)
            {
                return Task.FromResult(false);
            }

            var now = DateTime.UtcNow;
            // Data another app launched this one with; null for a session started here.
            var moyoData = DependencyService.Get<IMoyoDataProvider>()?.GetMoyoData();
            var session = new Session
            {
                Id = Guid.NewGuid(),
                StartUTC = now,
                SoftwareVersion = AppInfo.VersionString,
                StudyId = moyoData?.StudyId,
                ObserverId = moyoData?.ObserverId,
                MoyoSerialNo = moyoData?.MoyoSerialNumber,
                MoyoStartTime = moyoData?.MoyoStartTime
            };
            Log.Info("Session start");

            // The full page's breathing selector starts at not breathing, without an event.
            _breathingType = session.SimpleMode ? (ActivityType?)null : ActivityType.NotBreathing;
            _breathingStart = now;
            _lastUserActivityUtc = now;
            _sessionDurationReminderDueUtc = now.AddMinutes(App.Settings.SessionDurationReminderAfterMinutes);
            _inactivityMessageShown = false;
            _inactivityTimeoutRaised = false;
            _session = session;

            DependencyService.Get<IScreenLockManager>().DisableScreenLock(true);
            _neoBeatSelector.Reset();
            _neoBeatSelector.CheckPermissionsAndStartScanning(lockedNeoBeatSerial);

            // The clock stops by itself once this session has ended or been reset.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (_session != session)
                {
                    return false;
                }
                Tick(DateTime.UtcNow);
                return true;
            });
            return Task.FromResult(true);
        }

        /// <summary>
        /// Updates the clock and raises the reminder, the inactivity message and the inactivity
        /// timeout, each once, when their time has come.
        /// </summary>
        internal void Tick(DateTime utcNow)
        {
            var session = _session;
            if (session == null)
            {
                return;
            }

            var elapsed = utcNow - session.StartUTC;
            TimeElapsed = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";

            if (App.Settings.SessionDurationReminderEnabled && utcNow >= _sessionDurationReminderDueUtc)
            {
                _sessionDurationReminderDueUtc = null;
                SessionDurationReminderShouldBeShown?.Invoke(this, EventArgs.Empty);
            }

            var inactive = utcNow - _lastUserActivityUtc;
            if (inactive >= TimeSpan.FromMinutes(InactivityTimeoutMinutes))
            {
                if (!_inactivityTimeoutRaised)
                {
                    _inactivityTimeoutRaised = true;
                    SessionExceededInactivityTimeout?.Invoke(this, EventArgs.Empty);
                }
            }
            else if (inactive >= TimeSpan.FromMinutes(InactivityTimeoutMessageMinutes) && !_inactivityMessageShown)
            {
                _inactivityMessageShown = true;
                InactivityMessageShouldBeShown?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The user answered a reminder with Continue: the inactivity watch and the session-length
        /// reminder start over.
        /// </summary>
        public void RegisterUserActivity()
        {
            NoteUserActivity();
            _sessionDurationReminderDueUtc = DateTime.UtcNow.AddMinutes(App.Settings.SessionDurationReminderAfterMinutes);
        }

        private void NoteUserActivity()
        {
            _lastUserActivityUtc = DateTime.UtcNow;
            _inactivityMessageShown = false;
        }

        /// <summary>
        /// Ends the breathing period that ran so far and starts one of the new status.
        /// </summary>
        public void BreathingStatusChanged(object sender, BreathingSelector.BreathingStatusChange e)
        {
            var session = _session;
            if (session == null)
            {
                return;
            }
            NoteUserActivity();
            if (_breathingType == e.NewType)
            {
                return;
            }
            var now = DateTime.UtcNow;
            CloseBreathingPeriod(session, now);
            _breathingType = e.NewType;
            _breathingStart = now;
        }

        private void CloseBreathingPeriod(Session session, DateTime stop)
        {
            if (_breathingType.HasValue)
            {
                session.AddActivity(_breathingType.Value, _breathingStart, stop, false);
            }
        }

        public void NewActivityRegistered(object sender, ActivityTimeSpanButton.TappedActivity e)
        {
            var session = _session;
            if (session == null)
            {
                return;
            }
            NoteUserActivity();
            session.AddActivity(e.Type, e.Start, e.Stop, e.Deleted);
        }

        public void NewTimeStampActivityRegistered(object sender, ActivityTimeStampButton.TimeStampActivity e)
        {
            var session = _session;
            if (session == null)
            {
                return;
            }
            NoteUserActivity();
            if (e.Deleted)
            {
                session.MarkActivityAsDeleted(e.ActivityType, e.Registered);
            }
            else
            {
                session.AddActivity(e.ActivityType, e.Registered);
            }
        }

        /// <summary>
        /// Ends the running session and hands it over for saving; null when no session runs, so
        /// a second end saves nothing.
        /// </summary>
        public Session EndSession()
        {
            var session = _session;
            if (session == null)
            {
                return null;
            }
            _session = null;
            session.EndSession();
            CloseBreathingPeriod(session, session.StopUTC);
            return session;
        }

        /// <summary>
        /// Drops any running session unsaved, stops looking for NeoBeats and disconnects, and
        /// puts the selectors and the display back to their start.
        /// </summary>
        public void ResetState()
        {
            _session = null;
            _breathingType = null;
            _neoBeatSelector.Reset();
            DisconnectNeoBeat();
            _seenNeoBeats = Enumerable.Empty<DiscoveredNeobeatViewModel>();
            PreObservationNeoBeatSelectorViewModel.ResetState();
            ChangeNeoBeatPopupListViewModel.Reset();
            // Launch data belongs to the session it started; later sessions start without it.
            DependencyService.Get<IMoyoDataProvider>()?.NullifyMoyoData();
            ResetDisplay();
        }

        private void ResetDisplay()
        {
            TimeElapsed = "00:00";
            ConnectedNeoBeatName = "";
            NumberOfNeoBeats = "0";
            ShowNeoBeatsButton = false;
        }

        public void ShowNeoBeatList()
        {
            ChangeNeoBeatPopupListViewModel.ShowNeoBeatList(_neoBeatSelector.CurrentlySelectedNeoBeatSerial);
        }

        private void UpdateNeoBeatList()
        {
            var selectedSerial = _neoBeatSelector.CurrentlySelectedNeoBeatSerial;
            ChangeNeoBeatPopupListViewModel.UpdateNeoBeats(_seenNeoBeats, selectedSerial);
            NumberOfNeoBeats = ChangeNeoBeatPopupListViewModel.NeoBeats.Count.ToString();
            ShowNeoBeatsButton = _session != null && ChangeNeoBeatPopupListViewModel.CanSwitch(selectedSerial);
        }

        /// <summary>
        /// Connects to the chosen NeoBeat in place of the one connected so far, and sends its
        /// heart rates into the session. One connection attempt runs at a time.
        /// </summary>
        private async Task ConnectAsync(DiscoveredNeobeatViewModel discoveredNeoBeat)
        {
            await _connectionSemaphore.WaitAsync();
            try
            {
                var session = _session;
                if (session == null || (_neoBeat != null && _connectedSerial == discoveredNeoBeat.SerialNumber))
                {
                    return;
                }
                DisconnectNeoBeat();

                var neoBeat = new Zalrevel.NeoBeat.Forms.BLE.NeoBeat(discoveredNeoBeat.Device);
                neoBeat.HeartRateReceived += NeoBeatOnHeartRateReceived;
                neoBeat.Disconnected += NeoBeatOnDisconnected;
                _neoBeat = neoBeat;
                _connectedSerial = discoveredNeoBeat.SerialNumber;
                await neoBeat.ConnectAndSubscribeToHeartRateAsync();
                Log.Info("Connected to NeoBeat " + discoveredNeoBeat.SerialNumber);

                // The session's heart rates come from one monitor, the one its episode is
                // fetched from later.
                if (session.NeoBeatSerialNo != null && session.NeoBeatSerialNo != discoveredNeoBeat.SerialNumber)
                {
                    session.ResetHeartRates();
                }
                session.NeoBeatSerialNo = discoveredNeoBeat.SerialNumber;
                session.NeoBeatFirmwareVersion = neoBeat.FirmwareVersion;
                ConnectedNeoBeatName = discoveredNeoBeat.DisplayName;
                UpdateNeoBeatList();
            }
            catch (Exception e)
            {
                Log.Error("Could not connect to NeoBeat", e, "SRV01");
                DisconnectNeoBeat();
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        private void NeoBeatOnHeartRateReceived(object sender, HeartRateParametrized heartRate)
        {
            var session = _session;
            if (session == null || sender != _neoBeat)
            {
                return;
            }
            session.AddHeartRate(heartRate);
            NewHeartRate?.Invoke(this, heartRate);
        }

        private void NeoBeatOnDisconnected(object sender, string errorMessage)
        {
            if (sender != _neoBeat)
            {
                return;
            }
            Log.Info("NeoBeat disconnected: " + errorMessage);
            ReleaseNeoBeat();
            ConnectedNeoBeatName = "";
            NeoBeatDisconnected?.Invoke(this, EventArgs.Empty);
        }

        private void DisconnectNeoBeat()
        {
            ReleaseNeoBeat()?.Disconnect();
        }

        /// <summary>
        /// Forgets the connected NeoBeat and stops listening to it; returns it, or null.
        /// </summary>
        private Zalrevel.NeoBeat.Forms.BLE.NeoBeat ReleaseNeoBeat()
        {
            var neoBeat = _neoBeat;
            _neoBeat = null;
            _connectedSerial = null;
            if (neoBeat != null)
            {
                neoBeat.HeartRateReceived -= NeoBeatOnHeartRateReceived;
                neoBeat.Disconnected -= NeoBeatOnDisconnected;
            }
            return neoBeat;
        }
    }
}
