/*
 * Gives an Exchange calendar timeline the plain TimelineViewModel, with no view model of its own.
 */
using Oblatix.ManicTime.Plugins.Timelines.ViewModels.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimelineViewModelFactory : ITimelineViewModelFactory<ExchangeCalendarTimeline>
{
    public TimelineViewModel Create(ExchangeCalendarTimeline timeline) => new TimelineViewModel(timeline);
}
