/*
 * Registers the Exchange calendar timeline with the plugin host when the plugin is constructed,
 * using collaborators supplied by injection. It defines one timeline type that allows multiple
 * instances. Under TimelineTypeName it registers a timeline factory, the type itself and a
 * SingleGroupActivity entity factory. It then gives the source type registry the day view loader,
 * the activity fetcher, the source type with its icon, help and description, and the add-timeline
 * view model factory.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string LogName = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // The display name is translated each time this lambda runs, not once at registration.
        var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => translator.GetTranslation(ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.LogName))
            .WithAllowMultipleInstances(true);
        // Each call to this factory builds a new timeline that shares the single timelineType; its
        // display name defaults to the type's default name.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
                new ExchangeCalendarTimeline(
                    timelineType,
                    ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.Activities,
                    ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Every activity entity created for this timeline type is a SingleGroupActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            exchangeCalendarActivityFetcher);
        // The source type is placed in the calendar group, and its name and description are
        // translated when they are read.
        sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => translator.GetTranslation(ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.ExchangeCalendarLa), SourceType.GroupCalendar)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Plugins/ClientPlugins.Timelines.ExchangeCalendar/Resources/ExchangeCalendarLoader.Calendar.Timeline32.ico")
            .WithGetDescription(() => translator.GetTranslation(ClientPlugins.Timelines.ExchangeCalendar.Resources.ExchangeCalendarPlugin.ExchangeCalendarData)));
        // The delegate is passed instead of a view model, so a view model is created only when the
        // delegate is invoked.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);
    }
}
