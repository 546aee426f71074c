/*
 * Backs the wizard page that sets up an Exchange calendar timeline through Office 365 sign-in. Its
 * properties raise change notifications only when their value actually changes. The
 * test-connection command refreshes the token and runs a trial calendar query, then records
 * IsAuthSuccess or the error. When an existing timeline is edited, loading the view copies its
 * values and credentials in and tests at once. Moving on checks the interval on the UI thread and
 * calls IsConnectionValid, which saves the timeline; this page is always the last.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    using Finkit.ManicTime.Client.Main.Views;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Common.Core;
    using Finkit.ManicTime.Common.Localization;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;
    using System;
    using System.Threading.Tasks;

    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService calendarService;
        private readonly GlobalAppSettings globalAppSettings;

        private bool isEditMode;
        private DelegateCommand testConnectionCommand;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.calendarService = office365CalenderService;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["NewExchangeCalendarTimeline"];
            Title = Translation.Current["NewExchangeCalendarTimeline"];
            // The interval is seconds as text; 86400 is one day, the same value CanMoveToNextPage
            // falls back to.
            UpdateInterval = "86400";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;
            // The command can always execute; the lambda starts the async test and does not wait
            // for it.
            TestConnectionCommand = new DelegateCommand(() => this.TestConnection()) { CanExecute = true };
        }

        public DelegateCommand TestConnectionCommand
        {
            get { return testConnectionCommand; }
            set { this.testConnectionCommand = value; }
        }

        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                if (this.updateInterval == value)
                {
                    return;
                }

                this.updateInterval = value;
                this.OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get { return this.title; }
            set
            {
                if (this.title == value)
                {
                    return;
                }

                this.title = value;
                this.OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return this.connectionStatusVisible;
            }

            set
            {
                if (this.connectionStatusVisible == value)
                {
                    return;
                }

                this.connectionStatusVisible = value;
                this.OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        /// <summary>
        /// Gates IsConnectionValid: the timeline is saved only while this is true.
        /// </summary>
        public bool IsAuthSuccess
        {
            get
            {
                return this.isAuthSuccess;
            }


            set
            {
                if (this.isAuthSuccess == value)
                {
                    return;
                }

                this.isAuthSuccess = value;
                this.OnPropertyChanged("IsAuthSuccess");
            }
        }

        public Exception Error
        {
            get
            {
                return this.error;
            }


            set
            {
                if (this.error == value)
                {
                    return;
                }

                this.error = value;
                this.OnPropertyChanged("Error");
            }
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Runs only when editing; a new timeline keeps the defaults set in the constructor.
            if (State.EditedTimeline != null)
            {
                this.Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["NewExchangeCalendarTimeline"]
                    : State.EditedTimeline.DisplayName;

                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // TotalSeconds is a double: a whole value such as 3600 prints as "3600", while a
                // fractional one keeps its fraction and is later reset to one day by
                // CanMoveToNextPage.
                this.UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                // Stored credentials are loaded into the shared credentials object only when the
                // timeline has a token, so the test below can use them.
                if (timeline.AccessToken != null)
                {
                    this.credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                // Edit mode makes the token refresh in TestConnection receive false.
                this.isEditMode = true;

                TestConnection();
            }
        }

        /// <summary>
        /// Clears the previous error and hides the status first. Any exception is stored in Error,
        /// shown, logged and clears IsAuthSuccess.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;

            try
            {
                // Passes true for a new timeline and false when editing; ConfigureAwait(false)
                // lets the rest of the method continue off the calling context.
                await this.authentication.RefreshTokenSilentlyAsync(!this.isEditMode).ConfigureAwait(false);

                // Today's date serves as both bounds and the result is not used; getting past this
                // call without an exception is the test.
                await this.calendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);

                this.IsAuthSuccess = true;
            }
            catch (Exception exception)
            {
                this.Error = exception;
                this.ConnectionStatusVisible = true;
                this.IsAuthSuccess = false;
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Queues work on a pool thread that synchronously invokes the UI dispatcher, so the
        /// property updates and IsConnectionValid run on the UI thread and the task completes with
        /// their result.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => System.Windows.Application.Current.Dispatcher.Invoke(new Func<bool>(() =>
            {

                // An empty or non-integer interval is reset to 86400 seconds before
                // IsConnectionValid parses it with int.Parse.
                if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
                {
                    this.UpdateInterval = (24 * 60 * 60).ToString();
                }

                if (this.IsConnectionValid())
                {
                    return true;
                }

                // IsConnectionValid fails only while authentication has not succeeded, so the
                // status area is shown with its error.
                this.ConnectionStatusVisible = true;
                return false;
            })));
        }

        private int GetUserSelectedColor()
        {
            // An edited timeline keeps its colour; a new one gets mid grey, RGB 100, 100, 100.
            return this.State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(100, 100, 100);
        }

        /// <summary>
        /// There is no further page, and IsLastPage below is always true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }
    }
}
