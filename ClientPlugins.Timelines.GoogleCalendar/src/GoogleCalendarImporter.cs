/*
 * Fetches Google Calendar events for a time range and turns them into plugin groups and
 * activities. The service call is awaited synchronously through Result, so the caller blocks until
 * every calendar's events arrive. Each returned event group becomes one plugin group, made through
 * the createGroup factory. Only timed events that overlap the range are kept, and each one becomes
 * an activity linked to that group and clipped to from and to. The activities from all groups are
 * flattened into one array.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;

        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// One group object is created for each calendar event group, and every activity from that
        /// calendar points at it. An empty service result gives an empty array.
        /// </summary>
        public Activity[] GetEvents(string timelineKey, Func<Oblatix.ManicTime.Plugins.Groups.Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(delegate(ManicTime.GoogleCalendar.CalendarEventGroup a)
            {
                Oblatix.ManicTime.Plugins.Groups.Group group = createGroup();
                group.SourceId = a.Id;
                group.Color = a.Color;
                group.DisplayName = (group.DisplayKey = a.Title);
                // The day start shift is read from a fresh settings snapshot for each group. It
                // changes the from and to bounds that unshifted event times are compared against.
                DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                // This is an overlap test: start before or at the shifted end, and end at or after
                // the shifted start. All-day events are dropped here.
                return a.CalendarEvents
                    .Where(e => !e.IsAllDay && DateTimeHelper.FromUnshiftedDateTime(e.StartTime.DateTime) <= to.AsStartDate((TimeSpan)dayStartShift) && DateTimeHelper.FromUnshiftedDateTime(e.EndTime.DateTime) >= from.AsStartDate((TimeSpan)dayStartShift))
                    .Select(delegate(ManicTime.GoogleCalendar.CalendarEvent x)
                    {
                        Activity activity = createActivity();
                        // Prefixing the group id keeps ids distinct across calendars; group "G"
                        // and event "e1" give "G-e1".
                        activity.SourceId = $"{group.GroupId}-{x.Id}";
                        // A summary of "Standup" with location "Room 2" gives "Standup; Room 2.".
                        activity.DisplayName = x.Summary + (string.IsNullOrEmpty(x.Location) ? "" : ("; " + x.Location + "."));
                        activity.Group = group;
                        string description = x.Description;
                        activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);
                        activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
                        if (x.IsAllDay)
                        {
                            activity.StartTime = from;
                            activity.IsActive = false;
                            activity.EndTime = to;
                        }
                        else
                        {
                            // The activity is clipped to the range; an event from 08:00 to 10:00
                            // in a 09:00 to 17:00 range becomes 09:00 to 10:00.
                            activity.StartTime = (from > x.StartTime.DateTime) ? from : x.StartTime.DateTime;
                            activity.EndTime = (to < x.EndTime.DateTime) ? to : x.EndTime.DateTime;
                        }
                        return activity;
                    });
            }).ToArray();
        }
    }
}
