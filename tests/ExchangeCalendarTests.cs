using ClientPlugins.Timelines.ExchangeCalendar;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Xunit;

namespace Tests;

[Collection("cloud")]
public class ExchangeCalendarTests
{
    private static readonly DateOnly Day = new(2026, 12, 18);

    /// <summary>
    /// Only work-calendar events of 18 December appear. The late call is cut at midnight. The
    /// all-day conference fills the whole day, is inactive, and carries its name as extra data.
    /// </summary>
    private static readonly string[] TheDaysEvents =
    {
        "18 00:00-19 00:00 Conference inactive Conference",
        "18 23:30-19 00:00 Late call active",
        "18 09:00-18 09:30 Standup [Room 1] (Blue,Team) active",
    };

    private static string Timeline(string properties) =>
        $$"""{ "TypeName": "{{ExchangeCalendarLoaderPluginConstants.TimelineTypeName}}", "DisplayName": "Mail", "Properties": { {{properties}} } }""";

    /// <summary>
    /// The token stays valid for an hour from now, so the timeline does not treat it as expired
    /// during the test.
    /// </summary>
    private static string Office365(string token) =>
        Timeline($$"""
            "AccessToken": "{{token}}", "ValidUntilUtc": "{{DateTimeOffset.UtcNow.AddHours(1):o}}", "SerializedTokenCache": []
            """);

    /// <summary>
    /// Also used by GoogleCalendarTests. For example, the late call on the 18th gives "18 23:30-19
    /// 00:00 Late call active", and any AdditionalData follows after a space.
    /// </summary>
    internal static string[] Describe(IEnumerable<Activity> activities) => activities
        .Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} {(a.IsActive ? "active" : "inactive")}" +
                     (a.AdditionalData == null ? "" : " " + a.AdditionalData))
        .ToArray();

    [Fact]
    public void ATimelineWithUserNameAndPasswordListsTheDaysEventsFromEws()
    {
        using var host = new PluginHost(TestData.NewFolder());

        var activities = host.Fetch(host.LoadTimeline(Timeline("\"Username\": \"user@example.org\", \"Password\": \"secret\"")), Day, Day);

        Assert.Equal(TheDaysEvents, Describe(activities));
    }

    [Fact]
    public void EachDayClipsItsEventsAndAnAllDayEventShowsOnItsFirstDayOnly()
    {
        using var host = new PluginHost(TestData.NewFolder());

        // Over two days the late call also gives its 00:00 to 00:30 part on the 19th. The
        // conference runs to the 20th but shows only on the 18th.
        var activities = host.Fetch(host.LoadTimeline(Office365("graph-token")), Day, Day.AddDays(1));

        Assert.Equal(new[] { "19 00:00-19 00:30 Late call active" }.Concat(TheDaysEvents), Describe(activities));
        Assert.All(activities, a => Assert.Equal(0x8060A8, a.Group.Color));
    }

    [Fact]
    public void TheDayViewAnswersEachTimelineAndAFailedOneWithTheServicesError()
    {
        using var host = new PluginHost(TestData.NewFolder());
        var good = host.LoadTimeline(Office365("graph-token"));
        var refused = host.LoadTimeline(Office365("revoked-token"));

        // The window starts at 09:15, so the standup is cut to 09:15-09:30 and later events are
        // left out.
        var results = host.LoadDayView(new[] { good, refused }, new DateTime(2026, 12, 18, 9, 15, 0), new DateTime(2026, 12, 18, 12, 0, 0));

        Assert.Null(results[good].Error);
        Assert.Equal(new[] { "18 09:15-18 09:30 Standup [Room 1] (Blue,Team) active" }, Describe(results[good].Result.Activities));
        Assert.Null(results[refused].Result);
        Assert.Contains("Status code: Unauthorized", results[refused].Error.ToString());
    }

    [Fact]
    public void ATimelineWithNeitherAccountGetsTheImportersError()
    {
        using var host = new PluginHost(TestData.NewFolder());

        var error = Assert.Throws<Exception>(() => host.Fetch(host.LoadTimeline(Timeline("")), Day, Day));

        Assert.StartsWith("At least one account", error.Message);
    }
}
