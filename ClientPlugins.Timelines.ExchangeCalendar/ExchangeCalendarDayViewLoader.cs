/*
 * Loads a day view's calendar events on a queued work item, so BeginLoad returns before any
 * request is made. Timelines are handled one after another. Each gets its token credentials
 * applied, then its events for the whole requested local range are fetched and wrapped in a result
 * with no folders. Every timeline is reported through its own onLoadComplete call carrying a
 * one-entry dictionary. A failure is reported with a null result and the exception, and the
 * remaining timelines still load.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            // The shift is read once per load, so every timeline in this batch uses the same
            // settings snapshot.
            TimeSpan dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            foreach (var t in timelinesWithTimestamps.Keys)
            {
                try
                {
                    var timeline = (ExchangeCalendarTimeline)t;
                    // The credentials object is shared, so each timeline overwrites it just before
                    // its own fetch, and the sequential loop keeps those steps from interleaving.
                    if (timeline.AccessToken != null)
                        _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                    var group = new Func<Group>(() => _timelineEntityFactory.Create<Group>(t));
                    var activity = new Func<Activity>(() => _timelineEntityFactory.Create<Activity>(t));
                    var activities = ExchangeCalendarImporter.GetEvents(timeline, group, activity, fromLocalTime, toLocalTime,
                        _office365CalenderService, password => password, dayStartShift);
                    // Calendar events have no folders, so an empty folder array is passed.
                    var result = new DayViewLoadResult(activities, Array.Empty<Folder>(), null);
                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [t] = result }, null);
                }
                catch (Exception e)
                {
                    // This also catches a failed cast to ExchangeCalendarTimeline, reporting it
                    // against the same timeline key.
                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { [t] = null }, e);
                }
            }
        });
    }
}
