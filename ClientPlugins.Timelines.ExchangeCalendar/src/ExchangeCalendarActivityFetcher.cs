/*
 * Turns Office 365 calendar events into timeline activities for a requested date range. As a side
 * effect, it records each event's organizer and attendees with _ipe as members of the event's
 * group. Enumerate builds the complete list through its local function before yielding any of it,
 * and returns it with the latest end time first. Because Enumerate is an iterator, no credentials
 * are set and no events are fetched until the caller starts enumerating. The same mapping is
 * repeated in the day view loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Only holds the injected services; nothing from one call is stored in fields, so each enumeration
/// starts fresh.
/// </summary>
public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _itemFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,  Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
    {
        _itemFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalendarService = office365CalendarService;
        _ipe = ipe;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var outputActivities = GetCalendarEvents(timeline);

        // OrderByDescending is stable, so events with equal EndTime keep the order the service
        // returned them in.
        foreach (var activity in outputActivities.OrderByDescending(a => a.EndTime))
            yield return activity;

        IEnumerable<Activity> GetCalendarEvents(Timeline timeline)
        {
            var calendarActivities = new List<Activity>();
            // Both bounds go through the same DayStartShift instance, which is built from
            // startDate alone.
            var dayStartShift = new DayStartShift(startDate);
            var shiftedFrom = dayStartShift.GetActivitiesInShiftedSystemViewTimeZone(startDate);
            var shiftedTo = dayStartShift.GetActivitiesInShiftedSystemViewTimeZone(endDate);
            // The cast throws InvalidCastException for any other timeline type, and the exception
            // reaches whoever is enumerating. The timeline's options are applied to the
            // credentials before the service query that follows.
            _credentials.SetGlobalCredentialsFromTimelineOptions((ExchangeCalendarTimeline)timeline);
            foreach (var calendarEvent in _office365CalendarService.GetCalendarEvents(shiftedFrom, shiftedTo))
            {
                // Private events use the fixed label as both group and name, hiding organizer and
                // subject. A non-private event with no organizer gets a null group.
                var groupName = calendarEvent.IsPrivate ? "Private Appointment" : calendarEvent.Organizer?.Name;
                var activityName = calendarEvent.IsPrivate ? "Private Appointment" : calendarEvent.Subject;
                // When an attendee's display name is just their address, only the text before the
                // first '@' is kept. ToList runs this projection once per event.
                var attendees = calendarEvent.Attendees.Select(ext =>
                {
                    var extName = ext.Name.Equals(ext.Email) 
                        ? ext.Name.Split('@')[0] 
                        : ext.Name;
                    return (extName, ext.Email);
                }).ToList();

                var activity = _itemFactory.Create<Activity>(timeline);
                activity.IsMerged = false;
                activity.StartTime = calendarEvent.StartDate;
                activity.EndTime = calendarEvent.EndDate;
                activity.Name = activityName;
                // A known organizer is stored under the resolved name, or the raw name if that is
                // null. If the person has an email, it is added too, without a link or online
                // flag.
                if (calendarEvent.Organizer != null && _ipe.TryGetPerson(calendarEvent.Organizer.Name, out var resolvedPerson))
                {
                    var memberName = resolvedPerson.Name ?? calendarEvent.Organizer.Name;
                    _ipe.SetGroupMemberData(groupName, memberName.ToLower(),
                        $"https://outlook.office.com/calendar/item/{calendarEvent.ItemId}", calendarEvent.IsOnline);
                    if (!string.IsNullOrWhiteSpace(resolvedPerson.Email))
                    {
                        _ipe.SetGroupMemberData(groupName, resolvedPerson.Email.ToLower());
                    }
                }
                else if (calendarEvent.Organizer != null)
                    _ipe.SetGroupMemberData(groupName, calendarEvent.Organizer.Name.ToLower(),
                        $"https://outlook.office.com/calendar/item/{calendarEvent.ItemId}", calendarEvent.IsOnline);

                foreach (var (extName, extEmail) in attendees)
                {
                    if (_ipe.TryGetPerson(extName, out var memberPerson))
                    {
                        var memberName = memberPerson.Name ?? extName;
                        // With MergeDuplicatedNames on, a different person with the same name
                        // (this one's Id excluded) causes the entry to be stored with a '?/ '
                        // prefix instead of the bare name.
                        if (_globalAppSettings.MergeDuplicatedNames && _ipe.TryGetPerson(memberName, out resolvedPerson,
                                excludedPersonId: memberPerson.Id))
                        {
                            memberName = $"?/ {memberName}";
                        }

                        _ipe.SetGroupMemberData(groupName, memberName.ToLower(),
                            $"https://outlook.office.com/calendar/item/{calendarEvent.ItemId}", calendarEvent.IsOnline);
                        if (!string.IsNullOrWhiteSpace(memberPerson.Email))
                        {
                            _ipe.SetGroupMemberData(groupName, memberPerson.Email.ToLower());
                        }
                    }
                    else
                    {
                        // An attendee not found by name is stored under that name. A lookup by
                        // address then adds either the resolved person's name or, failing that,
                        // the lowercased address.
                        _ipe.SetGroupMemberData(groupName, extName.ToLower(),
                            $"https://outlook.office.com/calendar/item/{calendarEvent.ItemId}", calendarEvent.IsOnline);
                        if (_ipe.TryGetPerson(extEmail, out memberPerson))
                        {
                            _ipe.SetGroupMemberData(groupName, memberPerson.Name?.ToLower() ?? extName.ToLower(),
                                $"https://outlook.office.com/calendar/item/{calendarEvent.ItemId}", calendarEvent.IsOnline);
                        }
                        else
                        {
                            _ipe.SetGroupMemberData(groupName, extEmail.ToLower(),
                                $"https://outlook.office.com/calendar/item/{calendarEvent.ItemId}",
                                calendarEvent.IsOnline);
                        }
                    }
                }

                // The group is set only after all member data for the event has been written.
                activity.CurrentGroupId = groupName;
                calendarActivities.Add(activity);
            }

            return calendarActivities;
        }
    }
}
