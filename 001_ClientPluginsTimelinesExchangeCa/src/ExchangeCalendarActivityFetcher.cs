using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using JetBrains.Annotations;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly IPE _iIpe;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    [UsedImplicitly]
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
    {
        Func<Finkit.ManicTime.Plugins.Groups.Group> group = () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline);
        Func<Activity> activity = () => _timelineEntityFactory.Create<Activity>(timeline);
        var items = _office365CalenderService.GetUserCalendarItems(_credentials, startDate, endDate);
        foreach (var item in items.Select(a => new Activity(new Guid((string)a.Id), group,  a.Body, new DateTimeOffset(a.Start.UtcValue, TimeSpan.Zero),
            new DateTimeOffset(a.End.UtcValue, TimeSpan.Zero), activity, null, a.Location)).OrderBy(a => a.EndTime))
            yield return item;
    }
}
