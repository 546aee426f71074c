using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Xunit;

namespace Tests;

[Collection("cloud")]
public class GoogleCalendarTests
{
    private static readonly DateOnly Day = new(2026, 12, 18);

    // Sign-in is not rebuilt: the token is stored where Google's broker keeps it, not expired.
    private static string Timeline(PluginHost host, string key, string accessToken, string calendars)
    {
        // The file name is the token type's full name followed by the timeline key, so each key
        // has its own token.
        var store = host.ContextOf(typeof(GoogleCalendarPlugin)).ContentDir;
        Directory.CreateDirectory(store);
        File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + key),
            $$"""{ "access_token": "{{accessToken}}", "token_type": "Bearer", "expires_in": 3600, "Issued": "{{DateTime.Now:o}}", "IssuedUtc": "{{DateTime.UtcNow:o}}" }""");
        // calendars is inserted as raw JSON, either an array of calendar ids or null.
        return $$"""{ "TypeName": "{{GoogleCalendarPlugin.TimelineTypeName}}", "TimelineKey": "{{key}}", "DisplayName": "{{key}}", "Properties": { "CalendarsToShow": {{calendars}} } }""";
    }

    [Fact]
    public void ATimelineListsTheTimedEventsOfTheDayOfItsSelectedCalendarsClippedToIt()
    {
        using var host = new PluginHost(TestData.NewFolder());

        var activities = host.Fetch(host.LoadTimeline(Timeline(host, "work", "google-token", "[\"work\"]")), Day, Day);

        // The all-day conference and next week's event are left out. The late call is cut at
        // midnight. The location is shown in parentheses, and the description "Daily" follows as
        // extra data.
        Assert.Equal(new[] { "18 23:30-19 00:00 Late call active", "18 09:00-18 09:30 Standup (Room 1) active Daily" },
            ExchangeCalendarTests.Describe(activities));
        var standup = activities[1];
        // The group takes the calendar's summary, its background colour #ac725e as a number, and
        // its id.
        Assert.Equal(("Work", 0xAC725E, "work"), (standup.Group.DisplayName, standup.Group.Color, standup.Group.SourceId));
    }

    [Fact]
    public void TheDayViewGivesAGroupPerCalendarAndReportsATimelineWhoseRequestFails()
    {
        using var host = new PluginHost(TestData.NewFolder());
        var both = host.LoadTimeline(Timeline(host, "both", "google-token", "[\"work\", \"home\"]"));
        var refused = host.LoadTimeline(Timeline(host, "refused", "revoked-token", "null"));

        var results = host.LoadDayView(new[] { both, refused }, new DateTime(2026, 12, 18), new DateTime(2026, 12, 19));

        Assert.Null(results[both].Error);
        // One day view lists both calendars' events, each in its own calendar's group.
        Assert.Equal(new[] { "Work: Standup (Room 1)", "Work: Late call", "Home: Dentist (Clinic)" },
            results[both].Result.Activities.Select(a => $"{a.Group.DisplayName}: {a.DisplayName}"));
        Assert.Equal(0x4986E7, results[both].Result.Activities[2].Group.Color);
        Assert.Null(results[refused].Result);
        // The refused token shows up as an HTTP 401 in the error.
        Assert.Contains("401", results[refused].Error.ToString());
    }
}
