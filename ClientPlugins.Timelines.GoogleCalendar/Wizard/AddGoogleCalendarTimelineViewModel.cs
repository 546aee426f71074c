/*
 * Runs a wizard page that authorizes a Google account, loads that account's calendars and saves
 * the checked calendar ids into a new or an edited timeline in the wizard state. For a new
 * timeline, the user runs AuthorizeCommand, which gets credentials under a per-instance GUID key
 * and then loads the calendars. For an existing timeline, the calendars load when the view loads,
 * using the stored TimelineKey, and the saved ids are pre-checked. When the user moves next, the
 * checks run on the UI dispatcher and create or update the timeline. Cancel acts only while an
 * authorization is in progress.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;
        /// <summary>
        /// A non-null value means authorization succeeded on this page. It gates calendar loading,
        /// new-timeline creation and ConnectionSuccessful.
        /// </summary>
        private UserCredential _credentialsResult;
        /// <summary>
        /// Non-null only while OnAuthorize awaits Connect. OnCancel relies on this to decide
        /// whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddGoogleCalendarTimelineViewModel" /> class.
        /// </summary>
        /// <param name="timelineFactory">The timeline factory.</param>
        /// <param name="googleCalendarService">The Google Calendar service.</param>
        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current["Pages.AddGoogleTimeline.Settings"];
            Title = Translation.Current["Pages.AddGoogleTimeline.Settings"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }

        /// <summary>
        /// Gets the authorize command.
        /// </summary>
        public DelegateCommand AuthorizeCommand { get; private set; }

        /// <summary>
        /// Generated once per view model. It is the key for the credential request and the calendar
        /// list, and it becomes the TimelineKey of a new timeline, so later edits can list
        /// calendars with the same key.
        /// </summary>
        private readonly string _googleUniqueId = Guid.NewGuid().ToString();
        private string _title;

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        private bool _connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
                // ConnectionSuccessful is computed rather than stored, so it is raised together
                // with the visibility change.
                OnPropertyChanged("ConnectionSuccessful");
            }
        }

        private Exception _error;
        /// <summary>
        /// Gets or sets an error that happened while checking connection parameters.
        /// </summary>
        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value) 
                    return;
                _error = value;
                // Each different value is passed to ViewHelper.ShowError before the change is
                // announced. Assigning the same instance again shows nothing.
                ViewHelper.ShowError(WindowHost, _error);
                OnPropertyChanged("Error");
            }
        }

        private GoogleCalendarListItem[] _calendarList;

        public GoogleCalendarListItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value) 
                    return;
                _calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        private bool _calendarListVisible;
        public bool CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value) 
                    return;
                _calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        /// <summary>
        /// For example, a new timeline that has been authorized and has no Error gives true. The
        /// same timeline with an Error set gives false, and with neither an edited timeline nor
        /// credentials it gives false.
        /// </summary>
        public bool ConnectionSuccessful => State.EditedTimeline != null || _credentialsResult != null ? Error == null : false;

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Pages.AddGoogleTimeline.DefaultTitle"]
                    : State.EditedTimeline.DisplayName;
                await GetCalendars();
            }
            // Only new timelines can authorize; an edited timeline reuses the credentials stored
            // under its TimelineKey.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void OnAuthorize()
        {
            try
            {
                ConnectionStatusVisible = false;
                IsRefreshing = true;
                ShowCancelButton = true;
                // Created before Connect is awaited so that OnCancel can reach it during the wait.
                // A cancellation is swallowed below without reporting an error.
                _cancellationTokenSource = new CancellationTokenSource();
                await Connect(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception x)
            {
                // Clearing the credentials makes ConnectionSuccessful and DelayedChecks treat the
                // page as unauthorized.
                _credentialsResult = null;
                Error = x;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later Cancel no longer tries to cancel a finished attempt.
                _cancellationTokenSource = null;
            }
            // Calendars are fetched only after authorization succeeds. A failure to list them is
            // reported, but the credentials are kept.
            if (_credentialsResult != null)
            {
                try
                {
                    await GetCalendars();
                }
                catch (Exception x)
                {
                    Error = x;
                }
            }
            OnPropertyChanged("PageBackCommand");
            ConnectionStatusVisible = false;
        }

        private async Task<bool> Connect(CancellationToken cancellationToken)
        {
            _credentialsResult = await _googleCalendarService.GetCredentialsAsync(_googleUniqueId, cancellationToken);
            return _credentialsResult != null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Checks runs on a worker task and then blocks on Dispatcher.Invoke. DelayedChecks
            // therefore runs on the UI thread, where it changes bound properties and the wizard
            // state, and its bool comes back through Invoke.
            return await Task.Factory.StartNew(() => Checks());
        }

        private bool Checks()
        {
            return Application.Current.Dispatcher.Invoke(() => DelayedChecks());
        }

        private bool DelayedChecks()
        {
            ConnectionStatusVisible = true;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline without credentials cannot proceed. ConnectionStatusVisible stays
                // true in this case.
                if (_credentialsResult == null)
                    return false;
                // The cast expects the factory to return a GoogleCalendarTimeline for this type
                // name.
                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.TimelineTypeName);
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.TimelineKey = _googleUniqueId;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }
            // An empty Title falls back to a translated default name, so for example "" becomes
            // the GoogleCalendarEvents text.
            timeline.DisplayName = !String.IsNullOrEmpty(Title) ? Title : Translation.Current["Pages.AddGoogleTimeline.GoogleCalendarEvents"];
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);

            // Save all calendar ids, which should be downloaded
            var checkedItems = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(a => a.IsChecked).ToArray();
            // This also fails when CalendarList was never loaded, since null is treated as an
            // empty list. The error is shown and the page stays.
            if (!checkedItems.Any())
            {
                Error = new ArgumentException(Translation.Current["Pages.AddGoogleTimeline.NoCalendarSelected"]);
                ConnectionStatusVisible = false;
                return false;
            }
            timeline.CalendarsToShow = checkedItems.Select(a => a.Id).ToArray();

            // A new timeline is added and an edited one is updated in the same state object.
            if (State.EditedTimeline == null) 
                State.AddTimeline(timeline); 
            else 
                State.UpdateTimeline(timeline);

            return true;
        }

        private async Task GetCalendars()
        {
            GoogleCalendarListItem[] calendars;
            try
            {
                // A null EditedTimeline selects the new-timeline path, which uses the page's GUID
                // as the key.
                var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
                if (timeline == null)
                {
                    calendars = await _googleCalendarService.GetCalendarList(_googleUniqueId);
                    CalendarList = calendars;
                }
                else
                {
                    calendars = await _googleCalendarService.GetCalendarList(timeline.TimelineKey);
                    CalendarList = calendars;
                    if (timeline.CalendarsToShow != null)
                    {
                        // The items are checked in place. CalendarList already holds this same
                        // array, so the bound items reflect the saved selection.
                        calendars.Each(a => { if (timeline.CalendarsToShow.Contains(a.Id)) a.IsChecked = true; });
                    }
                }
                CalendarListVisible = true;
            }
            catch (Exception x)
            {
                Error = x;
            }
            // Raised even after a failure, so the next command re-evaluates whatever CalendarList
            // now holds.
            OnPropertyChanged("PageNextCommand");
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // The page is the only and last page, so there is no following page.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Outside an authorization attempt this override does nothing. During one, it cancels
            // the credential request and asks the wizard to close.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
