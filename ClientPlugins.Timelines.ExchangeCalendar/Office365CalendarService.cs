/*
 * Fetches calendar events for a time range from the Microsoft Graph calendarView endpoint, using a
 * bearer token held in the shared credentials. GetCalendarItems first makes sure the token is
 * still current. When it is close to expiry, the code re-authenticates. If a timeline was passed,
 * it then copies the renewed credentials onto it and saves it through the messaging client. Only
 * after that is the HTTP request sent.
 */
using ClientPlugins.Timelines.ExchangeCalendar.MicrosoftGraphApi.Models;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;


        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await SaveCredentialsAndSettings(timeline).ConfigureAwait(false);

            var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", this.globCredentials.AccessToken);
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = authenticationHeaderValue;
                // Asks Graph to return event times in GMT, so the returned start and end values
                // are in UTC like the query bounds.
                client.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"Etc/GMT\"");

                // Both bounds are converted to UTC and formatted without an offset, so a local
                // 09:30 at UTC+2 is sent as 07:30; $top caps the page at 200 events.
                var url = $"https://graph.microsoft.com/v1.0/me/calendarView?startDateTime={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ss}&endDateTime={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ss}&$orderby=start/DateTime&$top=200";

                var response = await client.GetAsync(url).ConfigureAwait(false);
                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A failed request throws with the status code and the raw response body, instead
                // of trying to parse an error payload.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Status code: {response.StatusCode}\n{result}");

                var root = JToken.Parse(result);
                // If the response has no value array, root["value"] is null and ToString throws a
                // NullReferenceException.
                return JsonConvert.DeserializeObject<Office365CalendarItem[]>(root["value"].ToString(), JsonSettings.Default);
            }
        }

        private async Task SaveCredentialsAndSettings(ExchangeCalendarTimeline timeline)
        {
            // The token is renewed three minutes early: with ValidUntilUtc at 10:02 and the clock
            // at 10:00, 10:02 < 10:03 triggers renewal.
            if (this.globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(3))
            {
                // With no token cache, full authentication is done; otherwise a silent refresh is
                // attempted.
                if (this.globCredentials.SerializedTokenCache == null)
                    await this.authentication.AuthenticateAsync().ConfigureAwait(false);
                else
                    await this.authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);

                if (timeline != null)
                    this.UpdateTimeline(timeline);
            }
        }

        private void UpdateTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
            // Each byte of the token cache becomes an int from 0 to 255 in the timeline's array.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;

            // The save is awaited synchronously; the returned timestamp is written back so the
            // in-memory timeline matches the saved one.
            var result = this.timelinesMessageClient.SaveTimeline(timeline).Result;
            timeline.Timestamp = result.Timestamp;
        }
    }
}
