using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>
    /// A Microsoft Graph calendar event; its times are wall-clock times of the zone they name.
    /// </summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public Office365DateTimeTimeZone Start { get; set; }
        public Office365DateTimeTimeZone End { get; set; }
        public Office365Location Location { get; set; }
        public List<object> Categories { get; set; }
        public string Sensitivity { get; set; }
        public bool IsOnlineMeeting { get; set; }
        public Office365Recipient Organizer { get; set; }
        public List<Office365Recipient> Attendees { get; set; }
    }

    public class Office365DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Office365Location
    {
        public string DisplayName { get; set; }
    }

    public class Office365Recipient
    {
        public Office365EmailAddress EmailAddress { get; set; }
    }

    public class Office365EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    /// <summary>
    /// The mailbox's time zone, as its settings name it.
    /// </summary>
    public class Office365TimeZone
    {
        [JsonProperty("timeZone")]
        public string TimeZone { get; set; }
    }

    /// <summary>
    /// An item's start and end in local time.
    /// </summary>
    public class Office365CalendarItemStartEnd
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
