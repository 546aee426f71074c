using System.Net;
using Stubs.Cloud;
using Xunit;

namespace Tests;

// The calendar services stand-in, running for the calendar tests, with the accounts and events they read.
public sealed class CloudFixture : IDisposable
{
    /// <summary>
    /// The calendar tests depend on these events: e2 crosses midnight into the 19th, e3 is an
    /// all-day event given as bare dates, e4 falls a week after the tested day, and only e1 has
    /// categories and a description. "revoked-token" is not listed, so tests use it to get a
    /// refused request.
    /// </summary>
    public const string Data = """
        {
          "tokens": ["graph-token", "google-token"],
          "ews": { "username": "user@example.org", "password": "secret" },
          "calendars": [
            { "id": "work", "summary": "Work", "colorId": "1", "backgroundColor": "#ac725e", "events": [
              { "id": "e1", "subject": "Standup", "start": "2026-12-18T09:00:00Z", "end": "2026-12-18T09:30:00Z",
                "location": "Room 1", "categories": ["Blue", "Team"], "description": "Daily" },
              { "id": "e2", "subject": "Late call", "start": "2026-12-18T23:30:00Z", "end": "2026-12-19T00:30:00Z" },
              { "id": "e3", "subject": "Conference", "start": "2026-12-18", "end": "2026-12-20" },
              { "id": "e4", "subject": "Next week", "start": "2026-12-25T10:00:00Z", "end": "2026-12-25T11:00:00Z" } ] },
            { "id": "home", "summary": "Home", "colorId": "2", "backgroundColor": "#4986e7", "events": [
              { "id": "h1", "subject": "Dentist", "start": "2026-12-18T15:00:00Z", "end": "2026-12-18T16:00:00Z", "location": "Clinic" } ] }
          ]
        }
        """;

    private readonly CloudStandIn _cloud;

    public CloudFixture()
    {
        var dataFile = Path.Combine(TestData.NewFolder(), "cloud.json");
        File.WriteAllText(dataFile, Data);
        _cloud = CloudStandIn.Start(dataFile);
        // DefaultProxy is static, so this reaches every client in the test process that uses the
        // default proxy, not only the plug-ins under test.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{_cloud.Port}");
    }

    public void Dispose() => _cloud.Dispose();
}

/// <summary>
/// Classes marked [Collection("cloud")] share the one CloudFixture, and the name must match that
/// attribute's string.
/// </summary>
[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudFixture>
{
}
