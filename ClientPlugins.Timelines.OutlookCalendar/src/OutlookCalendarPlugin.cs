/*
 * Registers the Outlook calendar timeline and its data source with the host's registries when the
 * plugin is constructed. The constructor builds one timeline type that allows multiple instances.
 * It then registers that type, a factory for new timelines, an entity factory, the day view
 * loader, the activity fetcher, the calendar-group source type with its help topic, and the
 * add-timeline wizard factory. Every registration is keyed on the same type name.
 */
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    /// <summary>
    /// The translator is called inside lambdas, so the name is looked up whenever a display name is
    /// requested rather than once here.
    /// </summary>
    private const string SettingsTimelineNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// Source and timeline type names share one value; both identify this plugin's timelines, so
    /// changing either breaks matching with saved timelines.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(pluginContext.Spec, SourceTypeName,
                () => translator.GetTranslation(SettingsTimelineNameKey))
            .WithAllowMultipleInstances(true);
        // Every timeline the factory creates shares the single timelineType built above, and uses
        // the type's default display name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new OutlookCalendarTimeline(timelineType, "Activities", SourceTypeName,
                timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Events go to category or subject groups, so activities are plain ones.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new Activity());
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                () => translator.GetTranslation(SettingsTimelineNameKey), SourceType.GroupCalendar)
            .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
        // The Func is resolved from the container, so each invocation yields a new wizard view
        // model.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName,
            createAddOutlookCalendarSourceTimelineViewModel);
    }
}
