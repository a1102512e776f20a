/*
 * Streams the events of one Outlook calendar timeline over a range of day numbers, newest first.
 * Each day's bounds come from the configured day start shift, and OutlookCalendarImporter returns
 * that day's events, built with groups and activities from the timeline's entity factory. Because
 * Enumerate is an iterator, the cast and settings read happen only when enumeration begins.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Time;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;

    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // Throws InvalidCastException on first enumeration if the timeline is not an
        // OutlookCalendarTimeline.
        OutlookCalendarTimeline calendarTimeline = (OutlookCalendarTimeline)timeline;
        DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
        // Counting down yields later days first, for example start 10 and end 12 gives days 12,
        // 11, 10; if startDate exceeds endDate nothing is yielded.
        for (int i = endDate; i >= startDate; i--)
        {
            Activity[] events = OutlookCalendarImporter.GetEvents(calendarTimeline.OutlookCalendars, calendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(calendarTimeline), () => timelineEntityFactory.Create<Activity>(calendarTimeline), i.AsStartDateTime(dayStartShift), i.AsEndDateTime(dayStartShift), dayStartShift);
            // Sorting each day by descending end time keeps the whole stream newest first.
            foreach (Activity item in events.OrderByDescending((Activity a) => a.EndTime))
            {
                yield return item;
            }
        }
    }
}
