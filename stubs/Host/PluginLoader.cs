// The host's part in loading plug-ins, as a stand-in: configure every plug-in's services, build the
// provider with the host's own services, then create every [Plugin] class from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginLoader
    {
        public IServiceProvider Services { get; private set; }
        public TimelineRegistry Registry { get; } = new();
        public List<object> Plugins { get; } = new();

        /// <summary>
        /// The plug-in assemblies in a folder: Plugins.*.dll and ClientPlugins.*.dll.
        /// </summary>
        public static IEnumerable<Assembly> FindPluginAssemblies(string directory) =>
            Directory.GetFiles(directory, "*Plugins.*.dll")
                .Where(f => Path.GetFileName(f).StartsWith("Plugins.") || Path.GetFileName(f).StartsWith("ClientPlugins."))
                .OrderBy(f => f)
                .Select(f => Assembly.Load(Path.GetFileNameWithoutExtension(f)));

        /// <summary>
        /// Loads the plug-ins; each gets a data folder under contentRoot. A plug-in that fails to
        /// configure or start is reported on standard error and the others go on.
        /// </summary>
        public static PluginLoader Load(IEnumerable<Assembly> assemblies, string contentRoot, GlobalAppSettings settings = null, IPE ipe = null)
        {
            var loader = new PluginLoader();
            var services = new ServiceCollection();
            var plugins = assemblies.Select(a => (Types: GetLoadableTypes(a), Context: CreateContext(a, contentRoot))).ToList();

            foreach (var (types, context) in plugins)
            {
                foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t)))
                    Run(context, type, "configure", () => ((IServiceConfigurator)Create(type, null, context)).ConfigureServices(services));
                foreach (var type in types.Where(t => typeof(IPluginDIRegistration).IsAssignableFrom(t)))
                    Run(context, type, "register", () => ((IPluginDIRegistration)Create(type, null, context)).Register(services));
            }

            settings ??= new GlobalAppSettings();
            settings.DataDirectory ??= contentRoot;
            services.AddSingleton(loader.Registry);
            services.AddSingleton<ITimelineTypeRegistry>(loader.Registry);
            services.AddSingleton<ISourceTypeRegistry>(loader.Registry);
            services.AddSingleton<ITranslator>(loader.Registry);
            services.AddSingleton<ITimelineEntityFactory, TimelineEntityFactory>();
            services.AddSingleton<ITimelineFactory, TimelineFactory>();
            services.AddSingleton(settings);
            services.AddSingleton(ipe ?? new IPE());
            services.AddSingleton<TimelinesMessageClient>();
            loader.Services = services.BuildServiceProvider();

            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(t => t.IsDefined(typeof(PluginAttribute))))
                    Run(context, type, "start", () => loader.Plugins.Add(Create(type, loader.Services, context)));
            return loader;
        }

        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToArray();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that need what this machine lacks (WPF views) cannot load; the rest can.
                return e.Types.Where(t => t != null && t.IsClass && !t.IsAbstract).ToArray();
            }
        }

        private static PluginContext CreateContext(Assembly assembly, string contentRoot)
        {
            var name = assembly.GetName().Name;
            var contentDir = Path.Combine(contentRoot, name);
            Directory.CreateDirectory(contentDir);
            return new PluginContext { Spec = name, AssemblyDir = Path.GetDirectoryName(assembly.Location), ContentDir = contentDir };
        }

        private static void Run(PluginContext context, Type type, string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                var error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
                Console.Error.WriteLine($"plug-in {context.Spec}: {type.FullName} failed to {step}: {error}");
            }
        }

        /// <summary>
        /// Calls the widest public constructor: PluginContext is the plug-in's own, Func&lt;T&gt;
        /// resolves T when called, anything else comes from the provider.
        /// </summary>
        private static object Create(Type type, IServiceProvider provider, PluginContext context)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p =>
                p.ParameterType == typeof(PluginContext) ? context
                : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? typeof(PluginLoader).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, new object[] { provider })
                    : provider.GetRequiredService(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }

        private static Func<T> CreateFactory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();
    }
}
