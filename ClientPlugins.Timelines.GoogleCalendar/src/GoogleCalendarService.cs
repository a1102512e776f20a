/*
 * Reads calendar lists and events from a Google account with read-only access, for use in a
 * timeline. Every public call first authorizes with GetCredentialsAsync, builds a CalendarService,
 * makes its request through GoogleApiService and then disposes that service. OAuth tokens persist
 * in a file store keyed by the timeline key. Calendar colors are fetched on the first event
 * request and then kept in a shared field.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// OAuth tokens live here under the timeline key, so later authorizations can reuse them;
        /// the true argument makes keyPath a full folder path.
        /// </summary>
        private readonly FileDataStore _dataStore;
        private readonly string _clientSecret = "client_secret_340068343812-t8m7f5krb2ablhvufkvep73uomm48t49.apps.googleusercontent.com.json";
        private readonly string _clientId = "340068343812-t8m7f5krb2ablhvufkvep73uomm48t49.apps.googleusercontent.com";
        /// <summary>
        /// Null means the colors have not been fetched yet. GetCalendarEvents then loads them once
        /// and reuses them for later calls.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarColors;

        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get => _calendarColors;
            set => _calendarColors = value;
        }

        public GoogleCalendarService(string keyPath)
        {
            _dataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// Requests only the read-only calendar scope. An ArgumentException from the broker becomes
        /// a general Exception with a fixed message; other exceptions, including cancellation, pass
        /// through unchanged.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets,
                    new[]
                    {
                        CalendarService.Scope.CalendarReadonly
                    },
                    timelineKey, cancellationToken,
                    _dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                throw new Exception("Authentication credentials are mandatory!");
            }
        }

        /// <summary>
        /// On the first call, fetching colors builds its own service, so that call authorizes twice
        /// before events are read.
        /// </summary>
        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            if (CalendarColors == null)
            {
                await GetCalendarColor(timelineKey).ConfigureAwait(false);
            }

            using var api = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(api, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var api = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            var calendars = await GoogleApiService.GetCalendarListAsync(api).ConfigureAwait(false);
            // The conversion runs on every entry the API returns, in the API's order.
            return calendars.Items.Select(FromGoogleCalendarItem).ToArray();
        }

        private async Task GetCalendarColor(string timelineKey)
        {
            using var api = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(api).ConfigureAwait(false);
        }

        /// <summary>
        /// Every call authorizes again and builds a new CalendarService, which the caller disposes.
        /// Tokens saved in the data store for this timeline key let that happen without a new sign-in.
        /// </summary>
        private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
        {
            var userCredential = await GetCredentialsAsync(timelineKey, CancellationToken.None).ConfigureAwait(false);

            var calendarService = new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = userCredential,
                ApplicationName = "Google Calendar for ManicTime"
            });
            return calendarService;
        }

        /// <summary>
        /// New items start unchecked. The API's color string goes through ColorHelper.ToArgb and
        /// becomes a packed ARGB integer for FromColorInt.
        /// </summary>
        private GoogleCalendarListItem FromGoogleCalendarItem(CalendarListEntry item)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = item.Summary,
                Id = item.Id,
                Description = item.Description,
                BackgroundColor = new SolidColorBrush(FromColorInt(ColorHelper.ToArgb(item.BackgroundColor)))
            };
        }

        /// <summary>
        /// Splits a packed ARGB integer into its four bytes and rebuilds a WPF color from them. For
        /// example, 0xFF336699 gives A=255, R=51, G=102, B=153.
        /// </summary>
        private Color FromColorInt(int color)
        {
            var c = System.Drawing.Color.FromArgb(color);
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }
    }
}
