using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// A calendar item as the day view and the fetcher use it, in local time.
/// </summary>
public class Office365CalendarEvent
{
    public string ItemId { get; set; }
    public string Subject { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsOnline { get; set; }
    public Office365CalendarPerson Organizer { get; set; }
    public List<Office365CalendarPerson> Attendees { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}

public class Office365CalendarPerson
{
    public string Name { get; set; }
    public string Email { get; set; }
}
