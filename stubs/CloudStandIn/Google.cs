// Stands in for the Google Calendar API v3 (https://www.googleapis.com/calendar/v3/): colors, calendarList and events.
namespace Stubs.Cloud;

static class Google
{
    public static Response? Answer(Request r, Data data)
    {
        if (r.Host != "www.googleapis.com" || r.Method != "GET" || !r.Path.StartsWith("/calendar/v3/")) return null;
        if (!data.HasToken(r))
            return Error(401, "Request had invalid authentication credentials.", "authError", "UNAUTHENTICATED",
                "WWW-Authenticate: Bearer realm=\"https://accounts.google.com/\"");
        var path = r.Path["/calendar/v3/".Length..].Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path is ["colors"]) // the colors the data file's calendars use
            return Response.Json(200, new
            {
                kind = "calendar#colors",
                calendar = data.AllCalendars.Where(c => c.ColorId != null).DistinctBy(c => c.ColorId)
                    .ToDictionary(c => c.ColorId!, c => new { background = c.BackgroundColor, foreground = "#1d1d1d" }),
                @event = new { },
            });
        if (path is ["users", "me", "calendarList"])
            return Response.Json(200, new
            {
                kind = "calendar#calendarList",
                items = data.AllCalendars.Select(c => new { id = c.Id, summary = c.Summary, description = c.Description, colorId = c.ColorId, backgroundColor = c.BackgroundColor }),
            });
        if (path is not ["calendars", var id, "events"]) return null;

        var calendar = data.AllCalendars.FirstOrDefault(c => c.Id == id);
        if (calendar is null) return Error(404, "Not Found", "notFound", "NOT_FOUND");
        DateTime? from = r.Q("timeMin") is { } min ? Data.Utc(min) : null;
        DateTime? to = r.Q("timeMax") is { } max ? Data.Utc(max) : null;
        // The real API pages events, up to 250 by default with a nextPageToken, and heeds
        // maxResults, singleEvents and orderBy; this stub ignores those parameters and returns
        // every overlapping event at once.
        return Response.Json(200, new
        {
            kind = "calendar#events",
            summary = calendar.Summary,
            items = Data.Overlapping(calendar.AllEvents, from, to).Select(e => new
            {
                id = e.Id, summary = e.Subject, description = e.Description, location = e.Location,
                start = When(e.StartUtc, e.AllDay), end = When(e.EndUtc, e.AllDay),
            }),
        });
    }

    static object When(DateTime utc, bool allDay) =>
        allDay ? new { date = utc.ToString("yyyy-MM-dd") } : new { dateTime = utc.ToString("yyyy-MM-ddTHH:mm:ss'Z'") };

    static Response Error(int code, string message, string reason, string status, string? header = null) =>
        Response.Json(code, new { error = new { code, message, errors = new[] { new { message, domain = "global", reason } }, status } }, header);
}
