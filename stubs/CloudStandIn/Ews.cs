// Stands in for Exchange Web Services FindItem with a CalendarView: POST https://outlook.office365.com/EWS/Exchange.asmx.
using System.Text;
using System.Xml.Linq;

namespace Stubs.Cloud;

static class Ews
{
    static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static Response? Answer(Request r, Data data)
    {
        if (r.Host != "outlook.office365.com" || r.Method != "POST"
            || !r.Path.Equals("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase)) return null;
        if (data.Ews is not { } account || r.Header("Authorization") != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{account.Username}:{account.Password}")))
            return new Response(401, "text/plain", "", "WWW-Authenticate: Basic realm=\"outlook.office365.com\"");

        // Real EWS returns the properties named in the request's ItemShape and searches the folder
        // given in ParentFolderIds; this stub reads neither and answers from the first calendar's
        // events.
        var view = XDocument.Parse(r.Body).Descendants(M + "FindItem").Elements(M + "CalendarView").FirstOrDefault();
        if (view is null) return new Response(400, "text/plain", "FindItem with a CalendarView expected");
        var max = (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue;
        var items = Data.Overlapping(data.MailboxEvents, Data.Utc((string)view.Attribute("StartDate")!), Data.Utc((string)view.Attribute("EndDate")!));

        var envelope = new XElement(S + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
            new XElement(S + "Body",
                new XElement(M + "FindItemResponse",
                    new XElement(M + "ResponseMessages",
                        new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                            new XElement(M + "ResponseCode", "NoError"),
                            new XElement(M + "RootFolder",
                                new XElement(T + "Items", items.Take(max).Select(Item))))))));
        return new Response(200, "text/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
    }

    // Elements in the order of the EWS schema: ItemId, Subject, Categories (Item), then Start, End, IsAllDayEvent, Location.
    static XElement Item(Event e) => new(T + "CalendarItem",
        new XElement(T + "ItemId", new XAttribute("Id", e.Id)),
        new XElement(T + "Subject", e.Subject),
        e.Categories is [_, ..] ? new XElement(T + "Categories", e.Categories.Select(c => new XElement(T + "String", c))) : null,
        new XElement(T + "Start", e.StartUtc.ToString("yyyy-MM-ddTHH:mm:ss'Z'")),
        new XElement(T + "End", e.EndUtc.ToString("yyyy-MM-ddTHH:mm:ss'Z'")),
        new XElement(T + "IsAllDayEvent", e.AllDay),
        e.Location is null ? null : new XElement(T + "Location", e.Location));
}
