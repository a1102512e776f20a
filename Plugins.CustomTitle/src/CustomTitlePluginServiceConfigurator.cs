/*
 * Registers the plugin's retrievers as prebuilt singletons, so the plugin and anything resolving
 * them share the same instances.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
	{
		private readonly PluginContext pluginContext;

		public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
		{
			this.pluginContext = pluginContext;
		}

		public void ConfigureServices(IServiceCollection services)
		{
			var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
			services.AddSingleton(jumpListRecentFileRetriever);

			// The title retriever gets the same jump-list instance, so the enabled flag the plugin
			// sets reaches it.
			var customTitleRetriever = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
			services.AddSingleton(customTitleRetriever);
			// The same object is also registered under the interface, not a second copy.
			services.AddSingleton<IDocumentRetreiver>(customTitleRetriever);
		}
	}
}
