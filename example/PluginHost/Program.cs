// The example start: loads every plug-in beside this program as the host does, then answers typed
// commands from standard input, one per line. Usage: PluginHost [SETTINGS.json] [DATA_DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

// Without a settings file, the default settings and an IPE with no People set are used.
var settings = new GlobalAppSettings();
var ipe = new IPE();
if (args.Length > 0)
{
    // Host settings (DayStartShift, MergeDuplicatedNames, Values) and the known People.
    var json = JObject.Parse(File.ReadAllText(args[0]));
    settings = json.ToObject<GlobalAppSettings>();
    // The whole settings object is replaced by the JSON. A missing People key gives an empty list.
    ipe.People = json["People"]?.ToObject<List<Person>>() ?? new List<Person>();
}
// Defaults to plugin-data under the current directory, made absolute.
var dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "plugin-data");
// Plug-ins are searched for in the program's own folder, not in the current directory.
var host = PluginLoader.Load(PluginLoader.FindPluginAssemblies(AppContext.BaseDirectory), dataDir, settings, ipe);
// Timelines are keyed by the name typed with the timeline command and looked up by load and fetch.
// An unknown name throws KeyNotFoundException, which the catch below prints.
var timelines = new Dictionary<string, Timeline>();
Console.WriteLine($"loaded {host.Plugins.Count} plug-in classes; data in {dataDir}; type a command (types, document, status, timeline, load, fetch, import, members, quit)");

string line;
// Ends on quit or when input runs out, because ReadLine returns null.
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces collapse, so a window title typed with double spaces is rebuilt with single
    // ones.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    try
    {
        // A command with the wrong number of words fails its when guard and falls through to
        // "unknown command".
        switch (words[0])
        {
            case "quit":
                return;
            case "types":
                PrintTypes();
                break;
            case "document" when words.Length >= 4:
                // "document notepad x 10 a b" gives a null ProcessId, a ProductMajorPart of 10 and
                // the title "a b".
                Document(new ApplicationInfo
                {
                    ProcessName = words[1],
                    ProcessId = int.TryParse(words[2], out var pid) ? pid : null,
                    ProductMajorPart = int.TryParse(words[3], out var version) ? version : null,
                    WindowTitle = string.Join(' ', words.Skip(4))
                });
                break;
            case "status" when words.Length == 3:
                foreach (var provider in host.Services.GetServices<IApplicationStatusProvider>())
                {
                    // int.Parse throws on a non-numeric id, and the catch below prints it.
                    var status = provider.GetApplicationStatus(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) }, 0);
                    if (status != null)
                        Console.WriteLine($"{provider.GetType().Name}: {status}");
                }
                break;
            case "timeline" when words.Length == 4:
                // Reusing a name replaces the earlier timeline.
                timelines[words[1]] = CreateTimeline(words[1], words[2], words[3]);
                Console.WriteLine($"timeline {words[1]} of type {words[2]}");
                break;
            case "load" when words.Length == 4:
                await Load(timelines[words[1]], DateTime.Parse(words[2]), DateTime.Parse(words[3]));
                break;
            case "fetch" when words.Length == 4:
                var timeline = timelines[words[1]];
                var fetcher = host.Registry.ActivityFetchers[timeline.SourceTypeName];
                // The dates become OLE Automation day numbers with the time dropped; noon has a .5
                // fraction, and the cast removes it.
                foreach (var activity in fetcher.Enumerate(timeline, (int)DateTime.Parse(words[2]).ToOADate(), (int)DateTime.Parse(words[3]).ToOADate(), null, default))
                    PrintActivity(activity);
                break;
            case "import" when words.Length >= 5:
                // Google calendar import for a signed-in timeline key, as the day view would ask it.
                var importer = host.Services.GetRequiredService<GoogleCalendarImporter>();
                // words[1] is the timeline key, words[2] and words[3] the range, and every word
                // after them a calendar id.
                foreach (var activity in importer.GetEvents(words[1], () => new Group(), () => new Activity(), words[4..], DateTime.Parse(words[2]), DateTime.Parse(words[3])))
                    PrintActivity(activity);
                break;
            case "members":
                foreach (var member in host.Services.GetRequiredService<IPE>().GroupMembers)
                    Console.WriteLine($"member {member.GroupName} | {member.MemberKey} | {member.Url} | online={member.IsOnline}");
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }
    catch (Exception e)
    {
        // GetBaseException unwraps nested exceptions, so an AggregateException prints its
        // innermost cause.
        Console.WriteLine($"error: {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}");
    }
}

void PrintTypes()
{
    var registry = host.Registry;
    foreach (var type in registry.TimelineTypes.Values)
        Console.WriteLine($"timeline type: {type.Name} ({type.GetDefaultDisplayName()})");
    foreach (var type in registry.SourceTypes.Values)
        Console.WriteLine($"source type: {type.Name} ({type.GetName()}, group {type.Group})");
    foreach (var (name, loader) in registry.DayViewLoaders)
        Console.WriteLine($"day-view loader: {name} -> {loader.GetType().Name}");
    foreach (var (name, fetcher) in registry.ActivityFetchers)
        Console.WriteLine($"activity fetcher: {name} -> {fetcher.GetType().Name}");
    foreach (var name in registry.AddTimelineViewModelFactories.Keys)
        Console.WriteLine($"add-timeline wizard factory: {name}");
    foreach (var retriever in host.Services.GetServices<IDocumentRetreiver>())
        Console.WriteLine($"document retriever: {retriever.GetType().Name}");
    foreach (var provider in host.Services.GetServices<IApplicationStatusProvider>())
        Console.WriteLine($"status provider: {provider.GetType().Name}");
}

void Document(ApplicationInfo application)
{
    foreach (var retriever in host.Services.GetServices<IDocumentRetreiver>())
    {
        try
        {
            var document = retriever.GetDocument(application);
            if (document != null)
                Console.WriteLine($"{retriever.GetType().Name}: group={document.DocumentGroupName} | name={document.DocumentName} | type={document.DocumentType} | title={document.Title}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"{retriever.GetType().Name}: error {e.GetType().Name}: {e.Message}");
        }
    }
}

// A timeline of a registered type, made with its registered factory; the JSON object's keys set
// the timeline's own settings (TimelineKey, SourceAddress, ...) or go into its Properties.
Timeline CreateTimeline(string name, string type, string file)
{
    // The settings JSON is read only after the factory has created the timeline, so an unknown
    // type fails before the file is opened.
    var timeline = host.Services.GetRequiredService<ITimelineFactory>().Create(type, name);
    foreach (var (key, value) in JObject.Parse(File.ReadAllText(file)))
    {
        var property = typeof(Timeline).GetProperty(key);
        // Matching is exact and case-sensitive. Only writable properties declared on Timeline
        // itself are set; keys such as "timelineKey", read-only properties and properties of
        // derived types go into Properties as raw JTokens.
        if (property is { CanWrite: true } && property.DeclaringType == typeof(Timeline))
            property.SetValue(timeline, value.ToObject(property.PropertyType));
        else
            timeline.Properties[key] = value;
    }
    return timeline;
}

async Task Load(Timeline timeline, DateTime from, DateTime to)
{
    // Wraps the callback-style loader in a task. TrySetResult ignores any second callback.
    var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
    // The loader receives this single timeline mapped to a null state object.
    host.Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
        (result, error) => done.TrySetResult((result, error)));
    var (results, exception) = await done.Task;
    if (exception != null)
        Console.WriteLine($"error: {exception.GetBaseException().GetType().Name}: {exception.GetBaseException().Message}");
    // An error and partial results can both arrive, so both are printed. Null results, or no entry
    // for this timeline, print no activities.
    foreach (var activity in results?.GetValueOrDefault(timeline)?.Activities ?? [])
        PrintActivity(activity);
}

// The name falls back to DisplayName, and the group falls back to CurrentGroupId when the activity
// has no Group.
void PrintActivity(Activity activity) =>
    Console.WriteLine($"activity {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.Name ?? activity.DisplayName} | {activity.Group?.DisplayName ?? activity.CurrentGroupId}");
