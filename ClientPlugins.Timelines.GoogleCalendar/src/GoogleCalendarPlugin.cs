/*
 * Registers the calendar timeline with the host: a timeline type that allows several instances, a
 * factory for timelines of that type, a factory for plain activities, a day view loader, an
 * activity fetcher, a source type with a help topic, and a factory for the add-timeline wizard's
 * view model. All of it happens in the constructor, with every collaborator supplied through its
 * parameters.
 */
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Source and timeline type share the same string.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";

        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        /// <summary>
        /// The value is a resource key, not display text.
        /// </summary>
        private const string name = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // The name is passed as a delegate, so the translation is looked up each time it is
            // invoked rather than fixed here.
            var timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(name))
                .WithAllowMultipleInstances(true);
            // Every timeline the factory makes shares this one timelineType instance and takes its
            // display name from the type's default.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
                new GoogleCalendarTimeline(timelineType, "Activities", SourceTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each calendar is its own group, so activities are plain ones.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new Activity());
            // The loader and fetcher are keyed by TimelineTypeName, which holds the same string as
            // SourceTypeName.
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(name), SourceType.GroupCalendar)
                .WithHelpTopic(Oblatix.ManicTime.Common.WebTopics.HelpAddGoogleTimeline));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        }
    }
}
