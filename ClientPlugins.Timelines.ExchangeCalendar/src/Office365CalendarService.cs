/*
 * Reads calendar items and the mailbox time zone setting from an Office 365 data access API.
 * Before each read it makes sure the shared credentials hold an access token that is valid for at
 * least two more minutes. When the token is renewed and a timeline is passed, the new token, its
 * expiry and the token cache are copied into the timeline. The timeline is then saved through the
 * messaging client, and the returned timestamp is stored back on it. GetCalendarEvents blocks on
 * the async reads and maps each item to an event with converted start and end times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Plugins.Timelines.Payloads;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Each API call reads its access token from this object right after EnsureCurrentTokens,
        /// so a renewal takes effect only if authentication updates this same instance.
        /// </summary>
        private readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly DataAccessApi dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
        }

        public async Task<CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await EnsureCurrentTokens(timeline).ConfigureAwait(false);

            return await dataAccessApi.GetCalendarItems(globCredentials.AccessToken, from, to).ConfigureAwait(false);
        }

        /// <summary>
        /// The calendar's events that overlap [from, to], their times converted from the mailbox's
        /// zone to local time.
        /// </summary>
        public IEnumerable<Office365CalendarEvent> GetCalendarEvents(DateTime from, DateTime to)
        {
            // Result blocks the calling thread, first for the items and then for the time zone;
            // failures surface wrapped in an AggregateException.
            var calendarItems = GetCalendarItems(from, to).Result;
            // FindSystemTimeZoneById throws if the mailbox's zone id is not a system zone id.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(GetTimezoneSetting().Result.TimeZone);
            return calendarItems.Select(item =>
            {
                // The full DateTime range is passed as bounds instead of from and to.
                var times = CalendarItemService.GetTimes(item, timeZoneInfo, DateTime.MinValue, DateTime.MaxValue);
                return new Office365CalendarEvent
                {
                    ItemId = item.Id,
                    Subject = item.Subject,
                    IsPrivate = string.Equals(item.Sensitivity, "private", StringComparison.OrdinalIgnoreCase),
                    IsOnline = item.IsOnlineMeeting,
                    Organizer = ToPerson(item.Organizer),
                    Attendees = (item.Attendees ?? new List<Office365Recipient>()).Select(ToPerson).ToList(),
                    StartDate = times.StartTime,
                    EndDate = times.EndTime
                };
            }).ToArray();
        }

        /// <summary>
        /// Returns null when the recipient or its EmailAddress is null, so Organizer can be null.
        /// </summary>
        private static Office365CalendarPerson ToPerson(Office365Recipient recipient) =>
            recipient?.EmailAddress == null ? null : new Office365CalendarPerson { Name = recipient.EmailAddress.Name, Email = recipient.EmailAddress.Address };

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await EnsureCurrentTokens(timeline).ConfigureAwait(false);

            return await dataAccessApi.GetCalendarTimeZoneSetting(globCredentials.AccessToken)
                .ConfigureAwait(false);
        }

        private async Task EnsureCurrentTokens(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            // Renews once the expiry is less than two minutes away: with ValidUntil at 10:01 UTC
            // and now 10:00, 10:01 < 10:02, so it renews.
            if (globCredentials.ValidUntil < DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(2)))
            {
                // Without a serialized token cache it runs full authentication; otherwise it tries
                // a silent refresh.
                if (globCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // The timeline is persisted only when a renewal happened and a timeline was
                // passed; callers that use the default null skip this step.
                if (timeline != null) WriteTokensToTimelinePayload(timeline);
            }
        }

        private void WriteTokensToTimelinePayload(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntil);

            // Each byte of the cache is widened to an int from 0 to 255 for the payload.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int) b).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;

            // Blocks until the save finishes, then copies the timestamp the server returned onto
            // the timeline object.
            var result = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = result.Timestamp;
        }
    }
}
