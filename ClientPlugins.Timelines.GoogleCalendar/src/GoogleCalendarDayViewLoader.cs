/*
 * Loads Google Calendar events for a day view on a worker thread and reports them through a
 * callback, one timeline at a time. For each timeline, the importer fetches events between the two
 * local times and builds groups and activities with factories bound to that timeline. Each
 * callback gets a one-entry dictionary holding the activities and no folders. A failing timeline
 * is reported with a null result and its exception, and the loop moves on.
 */
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline of another type throws here, and the inner catch reports
                            // that failure for this timeline only.
                            GoogleCalendarTimeline googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
                            var activities = _googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow,
                            fromLocalTime, toLocalTime);

                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[0], null)), null);
                        }
                        catch (Exception e)
                        {
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception that escapes per-timeline handling maps every timeline to
                    // null, including timelines already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
