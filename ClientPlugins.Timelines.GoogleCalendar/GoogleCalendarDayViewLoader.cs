/*
 * Loads day-view data for calendar timelines on a background work item and reports each timeline
 * separately through the completion callback. Each report is a one-entry dictionary holding either
 * the importer's events between the two local times with an empty folder list, or a null result
 * plus the exception when that timeline failed. Only the keys of the input dictionary are used.
 */
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
    {
        // BeginLoad returns at once, and the callback runs on the worker thread, normally once per
        // timeline.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // Catching per timeline keeps one failing calendar from stopping the rest. If
                    // the callback itself throws on success, that exception also lands here, so
                    // the same timeline is then reported a second time with a null result.
                    try
                    {
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(_googleCalendarImporter
                                .GetEvents(((GoogleCalendarTimeline)a).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline),
                                    () => _timelineEntityFactory.Create<Activity>(timeline),
                                    ((GoogleCalendarTimeline)a).CalendarsToShow,
                                    fromLocalTime,
                                    toLocalTime),
                            Array.Empty<Folder>(), null))!, null);
                    }
                    catch (Exception e)
                    {
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult?)null), e);
                    }
                }
            }
            catch (Exception e)
            {
                // This is reached if the loop itself fails or the callback throws from the inner
                // catch. Every timeline, including any already reported, then gets a null result
                // with the exception.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult?)null), e);
            }
        });
    }
}
