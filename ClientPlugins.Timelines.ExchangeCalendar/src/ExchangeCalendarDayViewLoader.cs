/*
 * Loads Office 365 calendar events as day view activities off the calling thread and reports them
 * per timeline through a callback. BeginLoad queues DoBeginLoad and returns at once. The worker
 * builds a result for each requested timeline through GetCalendarEvents. It then calls
 * onLoadComplete with either the full dictionary or, if anything throws, every timeline mapped to
 * null together with the exception. GetCalendarEvents maps each event to an activity and registers
 * its organizer and attendees with _ipe, in the same way as the activity fetcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;

// ReSharper disable LocalizableElement

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _itemFactory;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
    {
        _itemFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalendarService = office365CalendarService;
        _ipe = ipe;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// onLoadComplete is invoked from the queued work item, not on the caller's thread, both on
    /// success and on failure.
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(DoBeginLoad);
        // Nothing more happens on the calling thread; all the work is done in DoBeginLoad.
        return;
        void DoBeginLoad()
        {
            try
            {
                var result = BuildResult();
                onLoadComplete(result, null);
            }
            catch (Exception ex)
            {
                // A failure in any one timeline discards results already built for the others, so
                // every timeline is reported as null alongside the exception.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult?)null), ex);
            }
        }

        Dictionary<Timeline, DayViewLoadResult?> BuildResult()
        {
            var timelines = timelinesWithTimestamps.Keys;
            // Each timeline is prefilled with null and then replaced by its real result; Remove
            // followed by Add has the same effect as assigning the key.
            var result = timelines.ToDictionary(a => a, a => (DayViewLoadResult?)null);
            foreach (var t in timelines)
            {
                // ToOADate gives a double count of days with the time of day as the fraction, so
                // 06:00 adds 0.25 to the whole-day value.
                var outputActivities =
                    GetCalendarEvents(t, fromLocalTime.ToOADate(), toLocalTime.ToOADate());

                result.Remove(t);
                // The result has no folders and null as its third argument. Activities stay in the
                // order the service returned them, unlike the fetcher, which sorts by end time.
                result.Add(t, new DayViewLoadResult(outputActivities.ToArray(), Array.Empty<Folder>(), null));
            }

            return result;
        }
    }

    /// <summary>
    /// Returns one activity per event in the shifted range. While doing so it writes group member
    /// data for the organizer and attendees to _ipe, so calling it has effects beyond its return
    /// value.
    /// </summary>
    private IEnumerable<Activity> GetCalendarEvents(Timeline timeline, double startDate, double endDate)
    {
        var outputActivities = new List<Activity>();
        // Both bounds go through one DayStartShift built from startDate, here a fractional day
        // count rather than an int.
        var dayStartShift = new DayStartShift(startDate);
        var shiftedFrom = dayStartShift.GetActivitiesInShiftedSystemViewTimeZone(startDate);
        var shiftedTo = dayStartShift.GetActivitiesInShiftedSystemViewTimeZone(endDate);
        
        // The cast throws for any timeline that is not an ExchangeCalendarTimeline. BuildResult
        // lets that exception propagate to DoBeginLoad, which reports it through the callback.
        _credentials.SetGlobalCredentialsFromTimelineOptions((ExchangeCalendarTimeline)timeline);
        foreach (var calendarEvent in _office365CalendarService.GetCalendarEvents(shiftedFrom, shiftedTo))
        {
            // Private events get the fixed label as group and name. A non-private event without an
            // organizer ends up with a null group.
            var groupName = calendarEvent.IsPrivate ? "Private Appointment" : calendarEvent.Organizer?.Name;
            var activityName = calendarEvent.IsPrivate ? "Private Appointment" : calendarEvent.Subject;
            var attendees = calendarEvent.Attendees.Select(ext =>
            {
                // An attendee name that equals the address is cut at the first '@'; a name with no
                // '@' is kept whole.
                var extName = ext.Name.Equals(ext.Email) ? ext.Name.Split('@')[0] : ext.Name;
                return (extName, ext.Email);
            }).ToList();

            var activity = _itemFactory.Create<Activity>(timeline);
            activity.IsMerged = false;
            activity.StartTime = calendarEvent.StartDate;
            activity.EndTime = calendarEvent.EndDate;
            activity.Name = activityName;
            // A resolved organizer is stored under their resolved name or the raw name, plus their
            // email when one is present.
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
                    // With MergeDuplicatedNames set, another person sharing this name (this Id
                    // excluded) causes the '?/ ' prefix to be added to the stored name.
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
                    // An unknown attendee is stored by name, then by the resolved person's name
                    // from an address lookup, or by the lowercased address if that lookup fails.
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

            // The group id is assigned after every member entry for this event has been recorded.
            activity.CurrentGroupId = groupName;
            outputActivities.Add(activity);
        }

        return outputActivities;
    }
}
