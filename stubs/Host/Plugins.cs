// Stand-in for the host's plug-in API: plug-in discovery, configurators, timeline entities and registries.
using System.Reflection;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Client
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string AdditionalData { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getLocalizedGenericDisplayName;

        public TimelineType(string pluginSpec, string typeName, Func<string> getLocalizedGenericDisplayName)
        {
            TypeName = typeName;
            _getLocalizedGenericDisplayName = getLocalizedGenericDisplayName;
        }

        public string TypeName { get; }

        public TimelineType WithAllowMultipleInstances(bool allow) => this;

        public string GetDefaultDisplayName() => _getLocalizedGenericDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public TimeSpan UpdateInterval { get; set; }
        public object Timestamp { get; set; }
        public Dictionary<string, object> Properties { get; } = new();

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName?.Invoke(this);
            set => _displayName = value;
        }

        // Properties hold typed values set by the plug-in, or JSON values read back from storage.
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            var token = value as Newtonsoft.Json.Linq.JToken ?? Newtonsoft.Json.Linq.JToken.FromObject(value);
            return token.Type == Newtonsoft.Json.Linq.JTokenType.Null ? default : token.ToObject<T>();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string typeName, Func<T> factory) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory) where T : class;
    }

    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly List<(string TypeName, Type EntityType, Func<object> Create)> _entityFactories = new();

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public IEnumerable<(string TypeName, Type EntityType)> EntityFactories => _entityFactories.Select(f => (f.TypeName, f.EntityType));

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string typeName, Func<T> factory) where T : Timeline => TimelineFactories[typeName] = factory;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory) where T : class =>
            _entityFactories.Add((typeName, typeof(T), factory));

        public Timeline Create(string typeName, string genericTypeName)
        {
            if (TimelineFactories.TryGetValue(typeName, out var factory) || TimelineFactories.TryGetValue(genericTypeName, out factory))
                return factory();
            throw new InvalidOperationException($"No timeline factory is registered for {typeName}.");
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            var registered = _entityFactories.FirstOrDefault(f => f.TypeName == timeline.TypeName && typeof(T).IsAssignableFrom(f.EntityType));
            return registered.Create != null ? (T)registered.Create() : Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    public class SourceType
    {
        private readonly Func<string> _getLocalizedDisplayName;

        public SourceType(string name, Func<string> getLocalizedDisplayName, int sortingPriority)
        {
            Name = name;
            _getLocalizedDisplayName = getLocalizedDisplayName;
        }

        public string Name { get; }
        public string HelpTopic { get; private set; }
        public string DisplayName => _getLocalizedDisplayName();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path) => this;

        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
    }

    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) =>
            AddTimelineViewModelFactories[sourceTypeName] = factory;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Finkit.ManicTime.Plugins.Folders.Folder[] folders, object timestamp = null)
        {
            Activities = activities;
        }

        public Activity[] Activities { get; }
    }
}
