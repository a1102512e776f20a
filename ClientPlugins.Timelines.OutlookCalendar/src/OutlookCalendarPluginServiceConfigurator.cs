/*
 * Registers the plugin's services in the dependency injection container: two shared singletons and
 * the wizard view model.
 */
using ManicTime;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Singletons: the container hands the same instance to every consumer.
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        // Transient so each wizard run starts clean.
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}
