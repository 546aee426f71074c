/*
 * Fetches the calendar events in a date range from Exchange Web Services through the FindItem
 * client. The public GetCalendarItems builds an HTTPS binding with Basic credentials, a client and
 * a UTC calendar view. It then passes them to the private overload, which sends one shallow
 * FindItem on the calendar folder, checks the first response message and returns its calendar
 * items. The client is closed after success and aborted when any step throws, and the exception is
 * then rethrown.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using Exchange365WS;

    public class ExchangeCalendarService
    {
        /// <summary>
        /// Gets calendar events within a specified date range.
        /// </summary>
        /// <param name="username">O365 username.</param>
        /// <param name="password">O365 password.</param>
        /// <param name="from">From date.</param>
        /// <param name="to">To date.</param>
        /// <returns>Exchange calendar items list.</returns>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var remoteAddress = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
            var binding = new BasicHttpBinding();
            // Transport mode means HTTPS, and the username and password go as HTTP Basic
            // credentials.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var endpointAddress = new EndpointAddress(remoteAddress);
            var client = new ExchangeServicePortTypeClient(binding, endpointAddress);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;
            // Both bounds are converted to UTC so the attributes carry an unambiguous time; for
            // example, Local 09:00 at UTC+2 is sent as 07:00Z.
            var view = new CalendarViewType { StartDate = from.ToUniversalTime(), EndDate = to.ToUniversalTime() };
            view.MaxEntriesReturned = 0x7FFF;
            // Without this flag the serializer omits MaxEntriesReturned.
            view.MaxEntriesReturnedSpecified = true;
            try
            {
                var items = GetCalendarItems(client, view);
                // Close is used only on success; the catch uses Abort, because Close on a faulted
                // channel can itself throw.
                client.Close();
                return items;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType view)
        {
            var req = new FindItemType();
            req.Traversal = ItemQueryTraversalType.Shallow;
            req.ItemShape = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.Default };
            // The array's element type is the derived class, which lets the next line cast the
            // entry and set its id to the calendar folder.
            req.ParentFolderIds = new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType)req.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            req.Item = view;
            var resp = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, req));
            // Only the first response message is checked, and Warning also counts as failure; the
            // exception text reads "Code - Text".
            if (resp.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format("{0} - {1}", resp.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, resp.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            var findResult = ((FindItemResponseMessageType)resp.FindItemResponse1.ResponseMessages.Items[0]).RootFolder;
            var items = (ArrayOfRealItemsType)findResult.Item;
            // An empty folder yields an empty array rather than null; otherwise the items are cast
            // to CalendarItemType lazily.
            return items.Items == null ? new CalendarItemType[0] : items.Items.Cast<CalendarItemType>();
        }
    }
}
