/*
 * Streams calendar events for a timeline, newest first, by querying the Office 365 calendar one
 * day at a time, walking from endDate back to startDate. When the timeline carries an access
 * token, its credentials are written into the shared credentials object before any request. Each
 * day's query window runs from that day's shifted start to the next day's shifted start.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
    {
        // Factories rather than instances, so the importer can create as many groups and
        // activities as it needs, each bound to this timeline.
        Func<Group> group = () => _timelineEntityFactory.Create<Group>(timeline);
        Func<Activity> activity = () => _timelineEntityFactory.Create<Activity>(timeline);
        // The cast throws InvalidCastException if a different timeline type is passed in.
        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
        if (exchangeTimeline.AccessToken != null)
            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
        TimeSpan dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // Because the method uses yield, days are fetched lazily, so a caller that stops
        // enumerating early skips the requests for older days.
        for (var day = endDate; day >= startDate; day--)
        {
            // Both bounds use the same shift, so each day's window ends exactly where the next
            // day's begins.
            var items = ExchangeCalendarImporter.GetEvents(exchangeTimeline, group, activity, day.AsStartDateTime(dayStartShift),
                (day + 1).AsStartDateTime(dayStartShift), _office365CalenderService, password => password, dayStartShift);
            // Sorting each day by end time, descending, together with the descending day loop,
            // keeps the whole sequence in newest-first order.
            foreach (var item in items.OrderByDescending(a => a.EndTime))
                yield return item;
        }
    }
}
