/*
 * Loads calendar events for the day view on a worker thread and reports them one timeline at a
 * time. BeginLoad returns at once, and the queued work casts each key to an
 * OutlookCalendarTimeline, fetches its events between the given local times, and passes a
 * one-entry dictionary to onLoadComplete. When one timeline fails, the error is logged, that
 * timeline is reported with a null result and the exception, and the loop moves on to the next.
 */
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;

    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(delegate
        {
            try
            {
                foreach (Timeline item in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        OutlookCalendarTimeline calendarTimeline = (OutlookCalendarTimeline)item;
                        // Only the dictionary keys are used, never the timestamp values. Each
                        // result carries an empty folder array, and the day start shift is read
                        // from a fresh settings snapshot for every timeline.
                        onLoadComplete(new Timeline[1] { item }.ToDictionary((Timeline a) => a, (Timeline a) => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(calendarTimeline.OutlookCalendars, calendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(calendarTimeline), () => timelineEntityFactory.Create<Activity>(calendarTimeline), fromLocalTime, toLocalTime, globalAppSettings.GetSnapshot().GetDayStartShift()), new Folder[0])), null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        onLoadComplete(new Timeline[1] { item }.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for errors outside the per-timeline try, such as enumerating the
                // keys. It reports null for every timeline, including timelines already reported.
                ApplicationLog.WriteError(ex);
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), ex);
            }
        });
    }
}
