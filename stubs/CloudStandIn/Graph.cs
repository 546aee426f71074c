// Stands in for Microsoft Graph's calendarView: GET https://graph.microsoft.com/v1.0/me/calendarView.
namespace Stubs.Cloud;

static class Graph
{
    public static Response? Answer(Request r, Data data)
    {
        if (r.Host != "graph.microsoft.com" || r.Method != "GET"
            || !r.Path.Equals("/v1.0/me/calendarView", StringComparison.OrdinalIgnoreCase)) return null;
        if (!data.HasToken(r))
            return Response.Json(401, new { error = new { code = "InvalidAuthenticationToken", message = "Access token validation failure." } });

        var top = int.TryParse(r.Q("$top"), out var t) ? t : 10;
        var value = Data.Overlapping(data.MailboxEvents, Data.Utc(r.Q("startDateTime")!), Data.Utc(r.Q("endDateTime")!)).Take(top).Select(e => new
        {
            id = e.Id, subject = e.Subject, isAllDay = e.AllDay, start = Time(e.StartUtc), end = Time(e.EndUtc),
            location = new { displayName = e.Location ?? "" }, categories = e.Categories ?? [],
        });
        // Graph adds @odata.nextLink when more events remain; this stub gives none, so events past
        // $top cannot be reached.
        return Response.Json(200, new { value });
    }

    // Times in UTC, as the client's Prefer: outlook.timezone="Etc/GMT" asks; all-day events from midnight to midnight.
    static object Time(DateTime utc) => new { dateTime = utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffff") };
}
