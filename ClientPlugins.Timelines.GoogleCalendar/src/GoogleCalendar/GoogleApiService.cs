/*
 * Reads from the Google Calendar API for the calendar timeline. Each list call is repeated with
 * the previous page's token until no token comes back, and the items are concatenated.
 * GetCalendarEventsAsync fetches the calendar list once to learn titles and colours. Then, one
 * calendar after another in the order asked, it fetches each calendar's expanded single events
 * within the range. A colour comes from the palette entry for the calendar's colorId when the
 * palette has one, otherwise from the calendar's own background, and becomes an ARGB int. Event
 * times become local DateTimeOffsets, and an event whose start has no dateTime counts as all-day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// Reads calendars, colours and events from the Google Calendar API, every page.
    /// </summary>
    public static class GoogleApiService
    {
        public static async Task<CalendarList> GetCalendarListAsync(CalendarService api)
        {
            var calendars = new CalendarList { Items = new List<CalendarListEntry>() };
            string pageToken = null;
            do
            {
                var request = api.CalendarList.List();
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                // A page with null Items counts as empty. Concat followed by ToList rebuilds the
                // whole list on every page.
                calendars.Items = calendars.Items.Concat(page.Items ?? Enumerable.Empty<CalendarListEntry>()).ToList();
                pageToken = page.NextPageToken;
            }
            while (pageToken != null);
            return calendars;
        }

        /// <summary>
        /// The calendar colour palette, by colour id.
        /// </summary>
        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService api)
        {
            var colors = await api.Colors.Get().ExecuteAsync().ConfigureAwait(false);
            return colors.Calendar;
        }

        /// <summary>
        /// One group per asked calendar, coloured as the calendar is, holding its single events
        /// that overlap [from, to].
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService api, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            // ToDictionary throws if the calendar list holds two entries with the same id.
            var calendars = (await GetCalendarListAsync(api).ConfigureAwait(false)).Items.ToDictionary(c => c.Id);
            var groups = new List<CalendarEventGroup>();
            foreach (var calendarId in calendarIds)
            {
                // An id that is missing from the list still gets a group. Its title is the id
                // itself and its colour is 0, because GetColor receives null.
                var calendar = calendars.GetValueOrDefault(calendarId);
                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar?.Summary ?? calendarId,
                    Color = GetColor(calendar, colors),
                    CalendarEvents = await GetEventsAsync(api, calendarId, from, to).ConfigureAwait(false)
                });
            }
            return groups.ToArray();
        }

        private static int GetColor(CalendarListEntry calendar, IDictionary<string, ColorDefinition> colors)
        {
            // If the calendar's colorId is "1" and the palette has "1", that entry's background
            // wins. Otherwise the calendar's backgroundColor is used, and with neither the result
            // is 0. A null palette simply skips the lookup.
            var color = calendar?.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var definition)
                ? definition.Background
                : calendar?.BackgroundColor;
            return color == null ? 0 : ColorHelper.ToArgb(color);
        }

        private static async Task<CalendarEvent[]> GetEventsAsync(CalendarService api, string calendarId, DateTime from, DateTime to)
        {
            var events = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = api.Events.List(calendarId);
                // The range is sent as UTC; for example, a local 09:00 at UTC+1 becomes 08:00:00Z.
                request.TimeMin = ToRfc3339(from);
                request.TimeMax = ToRfc3339(to);
                // Asks the API to expand recurring events into their individual instances, so each
                // occurrence becomes its own CalendarEvent.
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                events.AddRange((page.Items ?? Enumerable.Empty<Event>()).Select(e => new CalendarEvent
                {
                    Id = e.Id,
                    Summary = e.Summary,
                    Location = e.Location,
                    Description = e.Description,
                    IsAllDay = e.Start.DateTimeRaw == null,
                    StartTime = ToLocalTime(e.Start),
                    EndTime = ToLocalTime(e.End)
                }));
                pageToken = page.NextPageToken;
            }
            while (pageToken != null);
            return events.ToArray();
        }

        /// <summary>
        /// ToUniversalTime treats an Unspecified DateTime as local time.
        /// </summary>
        private static string ToRfc3339(DateTime localTime) =>
            localTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// A timed event's time in local time; an all-day event's date at local midnight.
        /// </summary>
        private static DateTimeOffset ToLocalTime(EventDateTime time) =>
            time.DateTimeRaw != null
                ? DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime()
                : new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Color is 0 when neither the palette nor the calendar supplied a colour.
    /// </summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    /// <summary>
    /// For all-day events, StartTime and EndTime are midnight of the date with the machine's local
    /// offset, since DateTimeOffset(DateTime) treats an Unspecified time as local.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
