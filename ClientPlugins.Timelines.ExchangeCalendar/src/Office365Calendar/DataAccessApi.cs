/*
 * Reads a user's Outlook calendar through Microsoft Graph. GetCalendarItems first fetches the
 * mailbox settings to learn the mailbox's zone. It then requests calendarView pages, following
 * each page's nextLink until none is left, and gathers every item. All requests go through Get,
 * which adds the bearer token and throws on any non-success status. When a zone is given, Get also
 * adds a Prefer outlook.timezone header so that item times come back in that zone. One static
 * HttpClient serves every instance and every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Microsoft Graph v1.0 calls with the signed-in user's bearer token. The base address is
    /// Graph's unless the environment variable OFFICE365_GRAPH_URL names another.
    /// </summary>
    public class DataAccessApi
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// This is read again on every use, so a changed variable takes effect on the next call.
        /// The trailing slash is trimmed and then added back so that relative paths such as
        /// me/calendarView are appended to the base path instead of replacing its last segment.
        /// </summary>
        private static Uri BaseAddress => new Uri((Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/') + "/");

        /// <summary>
        /// The calendar view of [from, to] (local times), every page, with item times in the
        /// mailbox's own zone.
        /// </summary>
        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var items = new List<CalendarItem>();
            // Both ends are sent as escaped UTC; for example, a local 09:00:00 at UTC+2 is sent as
            // 07:00:00Z.
            var address = new Uri(BaseAddress, "me/calendarView?startDateTime=" + FormatUtc(from) + "&endDateTime=" + FormatUtc(to));
            while (address != null)
            {
                var page = await Get<CalendarViewPage>(accessToken, address, timeZone.TimeZone).ConfigureAwait(false);
                items.AddRange(page.Value);
                // nextLink is an absolute URL that carries its own query, so it is used as given
                // rather than resolved against BaseAddress.
                address = page.NextLink == null ? null : new Uri(page.NextLink);
            }
            return items.ToArray();
        }

        /// <summary>
        /// Sent without a Prefer header, because the zone is not known yet.
        /// </summary>
        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Get<Office365TimeZone>(accessToken, new Uri(BaseAddress, "me/mailboxSettings"), null);

        private static string FormatUtc(DateTime time) =>
            Uri.EscapeDataString(time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture));

        private static async Task<T> Get<T>(string accessToken, Uri address, string timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{request.Method} {address} failed: {(int)response.StatusCode} {response.StatusCode}: {body}");
            // Unspecified gives parsed DateTimes no kind, so wall-clock times in the mailbox zone
            // are not shifted to the machine's zone.
            return JsonConvert.DeserializeObject<T>(body, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified });
        }

        private class CalendarViewPage
        {
            public List<CalendarItem> Value { get; set; }

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
