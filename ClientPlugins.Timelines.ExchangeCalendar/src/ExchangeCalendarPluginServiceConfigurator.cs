/*
 * Adds the plugin's services to the dependency injection container: the fetcher, loader, Office
 * 365 classes and DataAccessApi as singletons, and the wizard view model as transient.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // A singleton gives every consumer in the container the same instance for the
            // container's lifetime.
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<DataAccessApi>();

            // A transient registration creates a new view model each time one is resolved.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
