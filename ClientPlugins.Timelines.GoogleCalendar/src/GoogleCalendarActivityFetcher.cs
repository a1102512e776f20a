using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Time;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// This class is instantiated by ManicTime and used to fetch activities.
    /// </summary>
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;


        /// <summary>
        /// Constructor used by ManicTime.
        /// </summary>
        /// <param name="timelineEntityFactory"></param>
        /// <param name="googleCalendarImporter"></param>
        /// <param name="globalAppSettings"></param>
        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// This is the main method invoked by ManicTime. It must return activity for a requested data range.
        /// </summary>
        /// <param name="timeline">The timeline to fetch data for.</param>
        /// <param name="startDate">The start date (windows format).</param>
        /// <param name="endDate">The end date (windows format).</param>
        /// <param name="query">Query is not supported.</param>
        /// <returns></returns>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The day-start shift is read once per call, so every day in the range uses the same
            // shift even if the setting changes while results are being enumerated.
            DayStartShift shift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walking from endDate down to startDate returns the newest day first; a range where
            // startDate is greater than endDate yields nothing.
            for (int day = endDate; day >= startDate; day--)
            {
                // The cast throws InvalidCastException for any timeline that is not a
                // GoogleCalendarTimeline, and because this is an iterator that happens on the
                // first MoveNext, not at the call.
                GoogleCalendarTimeline googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
                // Each day is fetched separately between its shifted start and end, and sorting by
                // descending end time keeps the order newest first inside the day as well.
                foreach (Activity activity in _googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow,
                    WindowsDayStartShiftHelper.AsStartDateTime(day, shift), WindowsDayStartShiftHelper.AsEndDateTime(day, shift)).OrderByDescending(a => a.EndTime))    // Reverse day order

                {
                    // Results are streamed, so a caller that stops early skips the fetches for the
                    // remaining older days.
                    yield return activity;
                }
            }
        }
    }
}
