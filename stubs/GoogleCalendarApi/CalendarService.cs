// Stand-in of Google.Apis.Calendar.v3 (not served by the registry): the calendar list, events and
// colours requests that the Google calendar plug-in calls, built on the served Google.Apis client,
// so requests go over HTTP with the credential's bearer token. The base URI is Google's unless the
// environment variable GOOGLE_CALENDAR_URL names another.
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    /// <summary>
    /// Only three read requests are built here: the calendar list, an events list and the colours.
    /// The library's service also has ACL, settings, free/busy and channel resources, and methods
    /// that insert, change or delete.
    /// </summary>
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        /// <summary>
        /// Only the read-only scope is defined, while the library's Scope class also has full
        /// calendar access and other scopes.
        /// </summary>
        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";
        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }
    }

    /// <summary>
    /// A GET request of the calendar API; its query and path parameters are its properties that
    /// carry a RequestParameter attribute.
    /// </summary>
    public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarRequest(IClientService service, string methodName, string restPath) : base(service)
        {
            MethodName = methodName;
            RestPath = restPath;
            InitParameters();
        }

        public override string MethodName { get; }
        public override string RestPath { get; }
        public override string HttpMethod => "GET";

        /// <summary>
        /// Each request registers only its own parameters, whereas the library's base request also
        /// adds the common query parameters such as fields, key, quotaUser and prettyPrint.
        /// </summary>
        protected void AddParameter(string name, string type) =>
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
    }

    public class CalendarListResource(IClientService service)
    {
        public ListRequest List() => new ListRequest(service);

        public class ListRequest : CalendarRequest<CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "list", "users/me/calendarList")
            {
            }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("pageToken", "query");
            }
        }
    }

    public class EventsResource(IClientService service)
    {
        public ListRequest List(string calendarId) => new ListRequest(service, calendarId);

        public class ListRequest : CalendarRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "list", "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            /// <summary>
            /// Only events ending after TimeMin and starting before TimeMax (RFC 3339 times).
            /// </summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string TimeMax { get; set; }

            /// <summary>
            /// Recurring events expanded into their single events.
            /// </summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            /// <summary>
            /// The library's events list takes many more query parameters, including maxResults,
            /// orderBy, q, showDeleted, syncToken and timeZone.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path");
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
                AddParameter("singleEvents", "query");
                AddParameter("pageToken", "query");
            }
        }
    }

    public class ColorsResource(IClientService service)
    {
        public GetRequest Get() => new GetRequest(service);

        public class GetRequest(IClientService service) : CalendarRequest<Colors>(service, "get", "colors");
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Newtonsoft.Json;

    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string ColorId { get; set; }
        public string BackgroundColor { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    /// <summary>
    /// A timed event's RFC 3339 time, or an all-day event's date (yyyy-mm-dd).
    /// </summary>
    public class EventDateTime
    {
        public string Date { get; set; }

        [JsonProperty("dateTime")]
        public string DateTimeRaw { get; set; }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
    }
}
