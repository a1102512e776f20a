/*
 * Loads every plug-in once and shares it across all test classes in the "host" collection. It
 * starts a local calendar server on a free port and points the Office 365 Graph and Google
 * Calendar addresses at it through environment variables, before the plug-ins load. Settings and
 * People are handed to the loader, so the tests can change them later. A module initializer forces
 * the local time zone to UTC before any test code runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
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
        // The port is chosen before the server and the environment variables are set, because both
        // use it.
        var port = FreePort();
        CalendarServer = new CalendarServer.CalendarServer(port, Path.Combine(AppContext.BaseDirectory, "calendar-data.json"));
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", $"http://127.0.0.1:{port}/v1.0");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", $"http://127.0.0.1:{port}/calendar/v3/");
        // A temporary content root for plug-in data, deleted in Dispose.
        ContentRoot = Directory.CreateTempSubdirectory("plugin-tests-").FullName;
        // Settings and People already exist here, because property initializers run before the
        // constructor body.
        Host = PluginLoader.Load(PluginLoader.FindPluginAssemblies(AppContext.BaseDirectory), ContentRoot, Settings, People);
    }

    public CalendarServer.CalendarServer CalendarServer { get; }
    public string ContentRoot { get; }
    public GlobalAppSettings Settings { get; } = new();
    public IPE People { get; } = new();
    public PluginLoader Host { get; }

    /// <summary>
    /// Single throws unless exactly one registered retriever has type T.
    /// </summary>
    public T Retriever<T>() where T : IDocumentRetreiver => Host.Services.GetServices<IDocumentRetreiver>().OfType<T>().Single();

    private static int FreePort()
    {
        // Binding port 0 makes the OS pick a free port; the listener is then stopped to release
        // the port for the calendar server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        CalendarServer.Dispose();
        Directory.Delete(ContentRoot, true);
    }
}

internal static class TestTimeZone
{
    /// <summary>
    /// The calendar tests' expectations are written for a machine whose local zone is UTC.
    /// </summary>
    [ModuleInitializer]
    internal static void UseUtc()
    {
        // Sets TZ and clears the cached zone data, so that TimeZoneInfo.Local is worked out again
        // under UTC.
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
    }
}

/// <summary>
/// Every class marked [Collection("host")] gets this one fixture, and xUnit runs tests in one
/// collection one at a time, so shared settings and environment variables never change under a
/// running test.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<PluginHostFixture>
{
}
