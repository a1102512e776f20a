// Stand-in of the host's plug-in contracts (configurators, DI registrations, [Plugin] classes and
// their context).
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Oblatix.ManicTime.Plugins
{
    public interface IPluginDIRegistration
    {
        void Register(IServiceCollection services);
    }
}

namespace Oblatix.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public string Spec { get; set; }
        public string AssemblyDir { get; set; }
        public string ContentDir { get; set; }
    }
}
