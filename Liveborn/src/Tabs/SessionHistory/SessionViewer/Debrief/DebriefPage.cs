/*
 * Builds the debrief screen for one session as a scrolling column with a header, a Gantt chart of
 * the session's activities and a debrief section. The view model derives the observation,
 * recommendation and discussion texts from the session summary, and stores the derived hint on the
 * session. It holds its own copy of the debrief-performed flag and writes each change to the
 * session database. The page copies that flag back onto the session when it disappears.
 */
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Liveborn.Localization;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView;
using Liveborn.Tabs.SessionHistory.SessionViewer.Debrief.HBBChecklist;
using Liveborn.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.Debrief
{
    public class DebriefPage : BaseContentPage
    {
        private readonly DebriefPageViewModel _vm;
        private readonly Models.Session _session;

        public DebriefPage(Models.Session session, Liveborn.Debrief.Debrief.SessionSummary summary)
        {
            _session = session;
            // The page's Navigation is passed in now, so the view model pushes the checklist page
            // onto this page's navigation stack.
            _vm = new DebriefPageViewModel(session, summary, Navigation);
            BindingContext = _vm;

            var container = new StackLayout
            {
                Margin = 0,
                Padding = 0,
                Spacing = SessionHistoryListViewCell.Padding,
                BackgroundColor = StyleGuide.GreyBackground
            };

            container.Children.Add(new SessionViewerHeader(session, AppResources.Debrief, isDebrief: true));

            var gantt = new SessionGanttChart(session);
            // A comment edited here lands on the shared session, which the viewer's Save stores.
            gantt.CommentChanged += (sender, commented) =>
            {
                // Activities are matched by type and start time. Only the first match gets the
                // note, and a comment with no match is dropped.
                var activity = session.Activities.FirstOrDefault(a => a.Type == commented.ActivityType && a.Start == commented.Start);
                if (activity != null)
                {
                    activity.Note = commented.Comment;
                }
            };
            var debriefRow = new Frame
            {
                Content = gantt,
                Visual = VisualMarker.Material,
                HasShadow = false,
                BackgroundColor = Color.White
            };

            if (App.IsPhone)
                debriefRow.Padding = 2;

            container.Children.Add(debriefRow);

            // No BindingContext is set here, so the section inherits the view model assigned to
            // the page.
            var debriefLayout = new DebriefSection
            {
                Padding = new Thickness(App.IsPhone ? 2 : SessionHistoryListViewCell.Padding)
            };

            container.Children.Add(debriefLayout);

            Content = new ScrollView
            {
                Content = container
            };
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The view model keeps its own flag, so the session's copy only catches up here, when
            // the user leaves the page.
            _session.DebriefPerformed = _vm.DebriefPerformed;
        }
    }

    public class DebriefPageViewModel : BindableObject
    {
        private readonly Models.Session _session;
        private readonly Liveborn.Debrief.Debrief.SessionSummary _summary;
        private readonly INavigation _navigationHandler;

        public DebriefPageViewModel(Models.Session session, Liveborn.Debrief.Debrief.SessionSummary summary, INavigation navigationHandler)
        {
            _navigationHandler = navigationHandler;
            _session = session;
            _summary = summary;
            // The value is written to the backing field rather than the property, so loading the
            // stored value does not trigger a save.
            _debriefPerformed = _session.DebriefPerformed;

            var debrief = new Liveborn.Debrief.Debrief.Debrief(summary, _session.SimpleMode);
            // The hint must be set on the session before any save, because SaveDebriefInfo reads
            // it from there.
            _session.DebriefHint = debrief.Hint;
            Observation = debrief.Observation;
            Recommendation = debrief.Recommendation;
            Discussion = debrief.Reflection;
            GotoHBBChecklist = new Command(GotoHBBChecklistClicked);
        }

        public string Observation { get; }
        public string Recommendation { get; }
        public string Discussion { get; }
        public bool DebriefPerformed
        {
            get => _debriefPerformed;
            set
            {
                _debriefPerformed = value;
                // The save runs on every assignment, even when the value is unchanged. It is not
                // awaited, so the setter returns before the write finishes.
                SaveDebriefInfo().SafeFireAndForget();
            }
        }

        public string ObservationLabel => AppResources.DebriefObservation;
        public string RecommendationLabel => AppResources.DebriefRecommendation;
        public string DiscussionLabel => AppResources.DebriefDiscussion;
        public string DebriefPerformedLabel => AppResources.DebriefPerformedLabel;
        public string GotoHBBLabel => AppResources.HBBActionTitle;

        public Command GotoHBBChecklist { get; }

        private bool _debriefPerformed;

        private Task SaveDebriefInfo()
        {
            // The session Id is sent as a string and the hint as its integer value.
            return SessionDatabaseProvider.Database.ToggleDebriefPerformed(_session.Id.ToString(), DebriefPerformed, (int)_session.DebriefHint);
        }

        private void GotoHBBChecklistClicked()
        {
            // The push runs on the main thread, and its returned task is not awaited.
            Device.BeginInvokeOnMainThread(() =>
            {
                _navigationHandler.PushAsync(new HBBChecklistPage(_session, _summary));
            });
        }
    }
}
