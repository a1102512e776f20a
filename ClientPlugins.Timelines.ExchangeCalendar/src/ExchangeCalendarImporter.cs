/*
 * Turns calendar items for a date range into activities that share one group, using one of two
 * sources. If the timeline properties hold both an encrypted password and a user, items come from
 * the legacy ExchangeCalendarService using that user and the decrypted password. Otherwise the
 * timeline must have an access token, and both the items and the mailbox time zone setting come
 * from Office365CalendarService. Either source is queried for the range widened by one day on each
 * side. The matching getEvents overload then drops items outside the range, composes display text
 * and sets start and end times.
 */
using Exchange365WS;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using CalendarItem = ManicTime.Office365Calendar.Models.CalendarItem;
using Office365CalendarItemStartEnd = ManicTime.Office365Calendar.Models.Office365CalendarItemStartEnd;
using Office365TimeZone = ManicTime.Office365Calendar.Models.Office365TimeZone;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup,
        Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // The legacy sign-in wins only when both properties exist; if just one is present, control
        // falls through to the token path.
        if (timeline.Properties.TryGetValue(ExchangeCalendarLoaderPluginConstants.PasswordEncrypted, out var pw))
        {
            if (timeline.Properties.TryGetValue(ExchangeCalendarLoaderPluginConstants.User, out var user))
            {
                // The one-day padding fetches items that cross the range edges; the legacy
                // overload then drops or clips them against the unpadded from and to.
                var itemArray = ExchangeCalendarService.GetCalendarItems((string)user, decryptPassword((string)pw), from.AddDays(-1.0), to.AddDays(1.0));
                return getEvents(getNewActivity, getNewGroup, itemArray.ToArray(), from, to, dayStartShift);
            }
        }
        // Without legacy credentials or an access token there is nothing to query, so the call
        // fails instead of returning an empty array.
        if (timeline.AccessToken == null)
        {
            throw new Exception("Timeline not linked");
        }

        // Result blocks the calling thread until each async call finishes; a failure surfaces
        // wrapped in an AggregateException.
        var calendarItems = office365CalendarService.GetCalendarItems(from.AddDays(-1.0), to.AddDays(1.0), timeline).Result;
        // The time zone setting is needed by the overload to convert item times through
        // CalendarItemService.GetTimes.
        var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;
        return getEvents(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, timezoneSetting);
    }

    /// <summary>
    /// Office 365 overload: every call creates one group and attaches it to every activity it
    /// returns, so an empty item array still calls getNewGroup and returns an empty array.
    /// </summary>
    private static Activity[] getEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup,
        CalendarItem[] items, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone)
    {
        var activityList = new List<Activity>();
        var group = getNewGroup();
        group.DisplayName = ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.Eventlist;
        group.DisplayKey = group.DisplayName;
        group.SourceId = ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.Eventlist;
        group.Color = ColorHelper.RgbValuesToColor(242, 153, 0);
        // An id unknown on this machine makes FindSystemTimeZoneById throw
        // TimeZoneNotFoundException, which aborts the call before any item is read.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);

        foreach (var calendarItem in items)
        {
            // An all-day item is kept only when its start equals from after the day-start shift,
            // so all-day items that start on the padded days are skipped.
            if (calendarItem.IsAllDay)
            {
                if (calendarItem.Start.DateTime != from.GetShiftedTime(dayStartShift))
                {
                    continue;
                }
            }

            // GetTimes gets the shifted bounds; a null result drops a timed item, while an all-day
            // item ignores the result entirely.
            var calendarItemStartEnd = CalendarItemService.GetTimes(calendarItem, timeZoneInfo,
                    from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

            if (!calendarItem.IsAllDay)
            {
                if (calendarItemStartEnd == null)
                {
                    continue;
                }
            }

            var activity = getNewActivity();
            activity.SourceId = calendarItem.Id;

            // The name is the subject, then the location between the At and GridIn texts if it is
            // present, then the categories after TagsIn; for example, categories A and B add
            // TagsIn + "A, B )".
            activity.DisplayName = calendarItem.Subject
                                    + (string.IsNullOrEmpty(calendarItem.Location?.DisplayName)
                                        ? ""
                                        : ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.At +
                                            calendarItem.Location.DisplayName +
                                            ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin
                                                .GridIn)
                                    + (calendarItem.Categories != null && (calendarItem?.Categories.Count > 0)
                                        ? ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin
                                              .TagsIn +
                                          string.Join(", ", calendarItem.Categories) + " )"
                                        : "");
            if (!calendarItem.IsAllDay)
            {
                activity.StartTime = calendarItemStartEnd.StartTime;
                activity.EndTime = calendarItemStartEnd.EndTime;
            }
            else
            {
                // All-day activities cover the whole unshifted requested range and are the only
                // ones marked active.
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = true;
            }

            var subject = calendarItem.Subject;
            // Both description helpers receive the composed name together with the raw subject.
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
            activity.Group = group;
            activityList.Add(activity);
        }

        return activityList.ToArray();
    }

    /// <summary>
    /// Legacy overload: the group setup is the same, but item times are converted with ToLocalTime,
    /// so the result depends on this machine's time zone, and clipping happens here rather than in
    /// a helper.
    /// </summary>
    private static Activity[] getEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup,
        CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var activityList = new List<Activity>();
        var group = getNewGroup();
        group.DisplayName = ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.Eventlist;
        group.DisplayKey = group.DisplayName;
        group.SourceId = ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.Eventlist;
        group.Color = ColorHelper.RgbValuesToColor(242, 153, 0);

        foreach (var calendarItemType in items)
        {
            if (calendarItemType.IsAllDayEvent)
            {
                // The all-day match compares the shifted from with the local-time start, while the
                // timed-item filter below uses the unshifted from and to.
                if (from.GetShiftedTime(dayStartShift) != calendarItemType.Start.ToLocalTime())
                {
                    continue;
                }
            }
            // A timed item from the padded extra days that ends by from or starts at to is
            // outside the range.
            else if (calendarItemType.End.ToLocalTime() <= from || calendarItemType.Start.ToLocalTime() >= to)
            {
                continue;
            }

            var activity = getNewActivity();
            // The Exchange item id becomes the source id, which lets the same meeting be
            // recognised across repeated loads.
            activity.SourceId = calendarItemType.ItemId.Id;

            activity.DisplayName = calendarItemType.Subject
                                    + (string.IsNullOrEmpty(calendarItemType.Location)
                                        ? ""
                                        : ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.At +
                                            calendarItemType.Location +
                                            ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin
                                                .GridIn)
                                    + ((calendarItemType.Categories == null || calendarItemType.Categories.Length == 0)
                                        ? ""
                                        : ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin
                                              .TagsIn +
                                          string.Join(", ", calendarItemType.Categories) + " )");
            if (calendarItemType.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = true;
            }
            else
            {
                // Timed items are clipped to the range: with from 09:00 and an item 08:00 to
                // 10:00, the activity runs 09:00 to 10:00.
                activity.StartTime = from > calendarItemType.Start.ToLocalTime()
                    ? from
                    : calendarItemType.Start.ToLocalTime();
                // The end is clipped the same way: with to at 17:00 and an item ending at 18:00,
                // the activity ends at 17:00.
                activity.EndTime = to < calendarItemType.End.ToLocalTime() ? to : calendarItemType.End.ToLocalTime();
            }

            var subject = calendarItemType.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
            activity.Group = group;
            activityList.Add(activity);
        }

        return activityList.ToArray();
    }

}
