using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using JetBrains.Annotations;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly IPE _iIpe;
    [UsedImplicitly]
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            var dayStartShift = new DayStartShift(10);
            var timelines = _iIpe.SearchPluginInstancesForRecordCollection(_globalAppSettings.GetUsername(), _globalAppSettings.GetServer(), _credentials, new TimelineType(new Plugin("ExchangeCalendar", null)),
                    null, null, null, null, false, null).Records.Select(a => a.ToTimeline())
                .ToArray();

            var resultTimelinePairs = from t in timelines
                let @group = new Func<Finkit.ManicTime.Plugins.Groups.Group>(() => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(t))
                let activity = new Func<Activity>(() => _timelineEntityFactory.Create<Activity>(t))
                let startDate = fromLocalTime.Subtract(dayStartShift.Locate(t).Shift).ToString("yyyyMMdd")
                let endDate = toLocalTime.Subtract(dayStartShift.Locate(t).Shift).ToString("yyyyMMdd")
                let items = _office365CalenderService.GetUserCalendarItems(_credentials, Convert.ToInt32(startDate), Convert.ToInt32(endDate))
                let activities = items.Select(a => new Activity(new Guid((string)a.Id), @group, a.Body, new DateTimeOffset(a.Start.UtcValue, TimeSpan.Zero),
                    new DateTimeOffset(a.End.UtcValue, TimeSpan.Zero), activity, null, a.Location)).ToArray()
                let result2 = new DayViewLoadResult(activities, Array.Empty<Finkit.ManicTime.Plugins.Folders.Folder>(), null)
                select new
                {
                    t,
                    Result = result2
                };

            var dictionary = resultTimelinePairs.ToDictionary(a => a.t, a => a.Result);
            onLoadComplete(timelines.ToDictionary(a => a, _ => (DayViewLoadResult)null), null);
            Task.Delay(2000).Wait();
            onLoadComplete(dictionary, null);
            onLoadComplete(null, new Exception("asdfasdf"));
            onLoadComplete(timelines.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
        });
    }
}
