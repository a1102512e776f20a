using System;
using System.IO;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace Plugins.Tests;

/// <summary>
/// Every plug-in loaded once, as the host loads them (the Socket plug-in's server holds a fixed port).
/// </summary>
public sealed class PluginHostFixture : IDisposable
{
    public PluginHostFixture()
    {
        ContentRoot = Directory.CreateTempSubdirectory("plugin-tests-").FullName;
        Host = PluginLoader.Load(PluginLoader.FindPluginAssemblies(AppContext.BaseDirectory), ContentRoot, Settings, People);
    }

    public string ContentRoot { get; }
    public GlobalAppSettings Settings { get; } = new();
    public IPE People { get; } = new();
    public PluginLoader Host { get; }

    public T Retriever<T>() where T : IDocumentRetreiver => Host.Services.GetServices<IDocumentRetreiver>().OfType<T>().Single();

    public void Dispose() => Directory.Delete(ContentRoot, true);
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<PluginHostFixture>
{
}
