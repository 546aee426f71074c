// Stands in for the accounts behind the calendar services: the JSON data file (tokens, EWS account, calendars and events).
using System.Globalization;
using System.Text.Json;

namespace Stubs.Cloud;

sealed record Data(List<string>? Tokens, EwsAccount? Ews, List<Calendar>? Calendars)
{
    public static Data Load(string path) =>
        JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        ?? throw new InvalidDataException($"{path} holds no data");

    public List<Calendar> AllCalendars => Calendars ?? [];

    /// <summary>The events Graph and EWS serve: those of the first calendar.</summary>
    public List<Event> MailboxEvents => AllCalendars.FirstOrDefault()?.AllEvents ?? [];

    public bool HasToken(Request r) =>
        r.Header("Authorization") is { } auth && auth.StartsWith("Bearer ") && (Tokens ?? []).Contains(auth[7..].Trim());

    /// <summary>The events that overlap the window (open at a null end), ordered by start.</summary>
    public static IEnumerable<Event> Overlapping(IEnumerable<Event> events, DateTime? from, DateTime? to) =>
        events.Where(e => (to is null || e.StartUtc < to) && (from is null || e.EndUtc > from)).OrderBy(e => e.StartUtc);

    /// <summary>A time as UTC; one without an offset, or a date alone, is taken as UTC.</summary>
    public static DateTime Utc(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
}

sealed record EwsAccount(string Username, string Password);

sealed record Calendar(string Id, string Summary, string? Description, string? ColorId, string? BackgroundColor, List<Event>? Events)
{
    public List<Event> AllEvents => Events ?? [];
}

/// <summary>An event from Start to End (end exclusive); all-day when IsAllDay or when Start is a date alone.</summary>
sealed record Event(string Id, string Subject, string Start, string End, bool IsAllDay, string? Location, string? Description, List<string>? Categories)
{
    public bool AllDay => IsAllDay || !Start.Contains('T');
    public DateTime StartUtc => Data.Utc(Start);
    public DateTime EndUtc => Data.Utc(End);
}
