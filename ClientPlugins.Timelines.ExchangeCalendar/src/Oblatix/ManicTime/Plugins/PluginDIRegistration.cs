/*
 * Registers the Exchange calendar timeline with the host's dependency injection container. The
 * wizard view and view model are transient, so each wizard opening gets new instances. The
 * factories that map ExchangeCalendarTimeline to its view model and wizard are singletons.
 */
namespace Oblatix.ManicTime.Plugins
{
    using ClientPlugins.Timelines.ExchangeCalendar;
    using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
    using Oblatix.ManicTime.Plugins.Timelines.ViewModels.Wizard;
    using Oblatix.ManicTime.Shared.Plugins;
    using Microsoft.Extensions.DependencyInjection;

    [Plugin]
    public class PluginDIRegistration : IPluginDIRegistration
    {
        public void Register(IServiceCollection services)
        {
            services.AddTransient<AddExchangeCalendarSourceTimelineView>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            // These are registered as already built objects, so the container hands out these same
            // instances.
            services.AddSingleton(new TimelineViewModelFactoryConfiguration(typeof(ExchangeCalendarTimeline), typeof(TimelineViewModel)));
            services.AddSingleton(new TimelineWizardViewModelFactory<ExchangeCalendarTimeline>(typeof(AddExchangeCalendarSourceTimelineView), typeof(AddExchangeCalendarSourceTimelineViewModel)));

            // Unlike the two above, the container constructs this singleton on first request and
            // resolves its constructor dependencies itself.
            services.AddSingleton<ITimelineViewModelFactory<ExchangeCalendarTimeline>, ExchangeCalendarTimelineViewModelFactory>();
        }
    }
}
