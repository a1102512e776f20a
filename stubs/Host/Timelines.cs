// Stand-in of the host's timeline SDK: timelines and their types, activities, groups, the
// registries a plug-in registers with, and the host services that plug-ins are handed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;

namespace Oblatix.ManicTime.Plugins.Timelines
{
    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string DisplayName { get => _displayName ?? _getDefaultDisplayName(this); set => _displayName = value; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public Dictionary<string, object> Properties { get; } = new();

        /// <summary>
        /// Converts what is stored (a value or the JSON it was loaded from) to T; an unset key
        /// gives the type's default.
        /// </summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }
    }

    public class TimelineType
    {
        private readonly Func<string> _getName;

        public TimelineType(string spec, string name, Func<string> getName)
        {
            Spec = spec;
            Name = name;
            _getName = getName;
        }

        public string Spec { get; }
        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => _getName();
    }

    public class SourceType
    {
        public const string GroupCalendar = "Calendar";

        public SourceType(string name, Func<string> getName, string group)
        {
            Name = name;
            GetName = getName;
            Group = group;
        }

        public string Name { get; }
        public Func<string> GetName { get; }
        public string Group { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string topic) { HelpTopic = topic; return this; }
        public SourceType WithIcon32Path(string path) { Icon32Path = path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> create);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<object> create);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> create);
    }

    /// <summary>
    /// The host's registries: they keep what is registered.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITranslator
    {
        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        public ConcurrentDictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public ConcurrentDictionary<string, Func<object>> EntityFactories { get; } = new();
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> create) => TimelineFactories[timelineTypeName] = create;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<object> create) => EntityFactories[timelineTypeName] = create;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;
        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> create) => AddTimelineViewModelFactories[timelineTypeName] = create;

        public string GetTranslation(string key) => key;
    }
}

namespace Oblatix.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string SourceId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; }
        public bool IsMerged { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Oblatix.ManicTime.Plugins.Groups.Group Group { get; set; }
        public string CurrentGroupId { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Oblatix.ManicTime.Plugins.Groups
{
    public class Group
    {
        private static long _lastGroupId;

        public long GroupId { get; } = Interlocked.Increment(ref _lastGroupId);
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Oblatix.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Oblatix.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }

    /// <summary>
    /// Makes a timeline's activities and groups: the entity factory registered for the timeline's
    /// type where it makes a T, else a plain T.
    /// </summary>
    public class TimelineEntityFactory(TimelineRegistry registry) : ITimelineEntityFactory
    {
        public T Create<T>(Timeline timeline) where T : new()
        {
            return registry.EntityFactories.TryGetValue(timeline.TimelineType.Name, out var create) && create() is T entity ? entity : new T();
        }
    }
}

namespace Oblatix.ManicTime.Common.Core
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string displayName);
    }

    /// <summary>
    /// Makes a timeline with the factory registered for its type.
    /// </summary>
    public class TimelineFactory(TimelineRegistry registry) : ITimelineFactory
    {
        public Timeline Create(string timelineTypeName, string displayName)
        {
            var timeline = registry.TimelineFactories[timelineTypeName]();
            timeline.SourceTypeName = timelineTypeName;
            if (!string.IsNullOrEmpty(displayName))
                timeline.DisplayName = displayName;
            return timeline;
        }
    }
}

namespace Oblatix.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp = null)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Expand,
        Collapse
    }
}

namespace Oblatix.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Oblatix.ManicTime.Common.Servers.Repositories
{
    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public record GroupMemberData(string GroupName, string MemberKey, string Url, bool IsOnline);

    /// <summary>
    /// The host's people: the known people it is given, and the group-member records plug-ins give it.
    /// </summary>
    public class IPE
    {
        public List<Person> People { get; set; } = new();
        public ConcurrentQueue<GroupMemberData> GroupMembers { get; } = new();

        /// <summary>
        /// Finds a known person by name or email, ignoring case, other than the excluded one.
        /// </summary>
        public bool TryGetPerson(string nameOrEmail, out Person person, int? excludedPersonId = null)
        {
            person = People.FirstOrDefault(p => p.Id != excludedPersonId &&
                (string.Equals(p.Name, nameOrEmail, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(p.Email, nameOrEmail, StringComparison.OrdinalIgnoreCase)));
            return person != null;
        }

        public void SetGroupMemberData(string groupName, string memberKey, string url = null, bool isOnline = false)
        {
            GroupMembers.Enqueue(new GroupMemberData(groupName, memberKey, url, isOnline));
        }
    }
}

namespace Oblatix.ManicTime.Plugins.Timelines.Payloads
{
    public class SaveTimelineResult
    {
        public long Timestamp { get; set; }
    }
}

namespace Oblatix.ManicTime.Client.Timelines.Messaging
{
    using Oblatix.ManicTime.Plugins.Timelines.Payloads;

    /// <summary>
    /// Saves a timeline with the host; here each save only answers the next timestamp.
    /// </summary>
    public class TimelinesMessageClient
    {
        private long _timestamp;

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken) =>
            Task.FromResult(new SaveTimelineResult { Timestamp = Interlocked.Increment(ref _timestamp) });
    }
}

namespace Oblatix.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "HelpAddExchangeTimeline";
        public const string HelpAddGoogleTimeline = "HelpAddGoogleTimeline";
        public const string HelpAddOutlookTimeline = "HelpAddOutlookTimeline";
        public const string AuthenticationIssues = "AuthenticationIssues";
    }
}
