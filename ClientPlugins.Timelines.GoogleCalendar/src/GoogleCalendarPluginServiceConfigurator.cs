/*
 * Registers the Google Calendar plugin's services with the dependency injection container. The
 * calendar service, day view loader, activity fetcher and importer are singletons, so consumers
 * resolve shared instances. The timeline wizard view model is transient.
 */
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // The service instance is built here with the plugin's content directory, and that
            // same object is handed to every consumer.
            services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddSingleton<GoogleCalendarImporter>();
            // Transient so each wizard run starts clean.
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
