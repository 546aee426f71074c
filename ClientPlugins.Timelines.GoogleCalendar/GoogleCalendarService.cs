/*
 * Reads Google Calendar data for a timeline, using the timeline key as the user name under which
 * OAuth tokens are cached in a file store. Each public call authorizes through
 * GetCredentialsAsync, builds a short-lived CalendarService and runs one or more requests.
 * GetCalendarEvents fills the shared CalendarColors map on first use, then fetches events per
 * selected calendar. GetCalendarList maps every calendar entry to an unchecked list item with a
 * brush built from the entry's colour.
 */
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _dataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;
        private IDictionary<string, ColorDefinition> _calendarColors;

        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get { return _calendarColors; }
            set { _calendarColors = value; }
        }

        /// <summary>
        /// The second FileDataStore argument makes keyPath an absolute folder rather than one under
        /// the user's application data folder.
        /// </summary>
        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = Confidential.google_client_secret;
            _clientId = Confidential.google_client_id;
            _dataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// Replaces CalendarColors with the calendar palette, keyed by colour id, which
        /// GetCalendarEvents later indexes by each entry's ColorId.
        /// </summary>
        public async Task GetColors(string timelineKey)
        {
            var userCredential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            // The using declaration disposes the service when the method returns, so it never
            // outlives one call.
            using var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = userCredential,
                ApplicationName = Confidential.google_application_name
            });

            var colors = await service.Colors.Get().ExecuteAsync();

            CalendarColors = colors.Calendar;
        }

        /// <summary>
        /// AuthorizeAsync loads a token stored under timelineKey, or runs the browser consent flow
        /// and saves the result in _dataStore; only read-only calendar access is requested.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };
                string[] scopes = new[] { CalendarService.Scope.CalendarReadonly };
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken, _dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from building or authorizing the request surfaces as a
                // plain Exception with a localized message.
                throw new Exception(Resources.MarkIfIdleBetweenEvents_ClientSecret_File_Is_Corrupted);
            }
        }

        public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // The palette is fetched only while CalendarColors is null, so later calls on the same
            // instance reuse it.
            if (CalendarColors == null)
                await GetColors(timelineKey);

            var userCredential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            using var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = userCredential,
                ApplicationName = Confidential.google_application_name
            });

            var calendarListRequest = service.CalendarList.List();
            var calendars = await calendarListRequest.ExecuteAsync();

            // A null calendarIds selects every calendar in the user's list; otherwise entries are
            // matched by id.
            var toFetch = calendars.Items.Where(a => calendarIds == null || calendarIds.Contains(a.Id));

            var newList = new List<CalendarGroup>();

            foreach (var calendarListEntry in toFetch)
            {
                // Calendars are queried one after another, one events request each, on the same
                // service.
                var events = await GetCalendarEvents(service, calendarListEntry.Id, from, to);

                newList.Add(new CalendarGroup()
                {
                    Id = calendarListEntry.Id,
                    Title = calendarListEntry.Summary,
                    Color = ColorHelper.ToRgb(CalendarColors[calendarListEntry.ColorId].Background),
                    CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
                });
            }

            return newList.ToArray();
        }

        public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
        {
            var request = service.Events.List(calendarId);
            request.TimeMin = from;
            request.TimeMax = to;
            // SingleEvents expands recurring events into separate instances within the time range.
            request.SingleEvents = true;

            var foundEvents = await request.ExecuteAsync();
            return foundEvents;
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var userCredential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            using var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = userCredential,
                ApplicationName = Confidential.google_application_name
            });

            var request = service.CalendarList.List();

            var response = await request.ExecuteAsync();

            var list = response.Items.Select(ToCalendarListItem);

            return list.ToArray();
        }


        /// <summary>
        /// Splits a packed 32-bit ARGB value into bytes; for example 0xFF336699 gives A 255, R
        /// 0x33, G 0x66, B 0x99.
        /// </summary>
        private Color ToMediaColor(int argb)
        {
            var col = System.Drawing.Color.FromArgb(argb);
            return Color.FromArgb(col.A, col.R, col.G, col.B);
        }

        /// <summary>
        /// Items start unchecked, and the entry's background colour string is converted through
        /// ColorHelper.ToArgb into a solid brush.
        /// </summary>
        private GoogleCalendarListItem ToCalendarListItem(CalendarListEntry a)
        {
            return new GoogleCalendarListItem()
            {
                IsChecked = false,
                Summary = a.Summary,
                Id = a.Id,
                Description = a.Description,
                BackgroundColor = new SolidColorBrush(ToMediaColor(ColorHelper.ToArgb(a.BackgroundColor)))
            };
        }
    }
}
