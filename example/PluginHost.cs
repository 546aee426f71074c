// Does the host's part for the five plug-ins, and no more: loads them as the host does and calls what they registered.
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Plugins.CustomTitle;
using Plugins.Socket;

namespace Example;

/// <summary>
/// Builds the service container the way the host does. Host services go into one ServiceCollection,
/// each configurator adds its registrations, and Autofac builds the container. The plug-ins are
/// then resolved with their PluginContext. Retrievers and status providers are collected in call
/// and priority order.
/// </summary>
public sealed class PluginHost : IDisposable
{
    // Each plug-in's configurator and its [Plugin] class (the socket plug-in has none).
    private static readonly (Type Configurator, Type Plugin)[] PluginTypes =
    {
        (typeof(ExchangeCalendarPluginServiceConfigurator), typeof(ExchangeCalendarPlugin)),
        (typeof(GoogleCalendarPluginServiceConfigurator), typeof(GoogleCalendarPlugin)),
        (typeof(OutlookCalendarPluginServiceConfigurator), typeof(OutlookCalendarPlugin)),
        (typeof(CustomTitlePluginServiceConfigurator), typeof(CustomTitlePlugin)),
        (typeof(SocketPluginServiceConfigurator), null),
    };

    /// <summary>
    /// Owns every service it resolves; disposed with the host.
    /// </summary>
    private readonly IContainer _container;

    public PluginHost(string dataDir)
    {
        // Must be set before ContextOf is called below, since ContextOf builds the content folder
        // from DataDir.
        DataDir = dataDir;
        Settings = new GlobalAppSettings(dataDir);
        var services = new ServiceCollection();
        services.AddSingleton(Settings);
        // Timelines and Sources are created by their property initialisers before this body runs;
        // one instance is registered under three interfaces, so whatever a plug-in registers
        // through any of them lands in the registry the host reads.
        services.AddSingleton<ITimelineTypeRegistry>(Timelines);
        services.AddSingleton<ITimelineFactory>(Timelines);
        services.AddSingleton<ITimelineEntityFactory>(Timelines);
        services.AddSingleton<ISourceTypeRegistry>(Sources);
        services.AddSingleton<ITranslator, KeyTranslator>();
        services.AddSingleton<TimelinesMessageClient>();

        foreach (var (configuratorType, _) in PluginTypes)
        {
            // A configurator with a constructor taking a PluginContext gets the context of its own
            // assembly; otherwise its parameterless constructor is used.
            var configurator = configuratorType.GetConstructor(new[] { typeof(PluginContext) }) != null
                ? Activator.CreateInstance(configuratorType, ContextOf(configuratorType))
                : Activator.CreateInstance(configuratorType);
            ((IServiceConfigurator)configurator!).ConfigureServices(services);
        }

        var builder = new ContainerBuilder();
        // Copies the ServiceCollection registrations into Autofac; the plug-in classes are then
        // registered themselves so they can be resolved with a supplied context.
        builder.Populate(services);
        foreach (var (_, pluginType) in PluginTypes.Where(p => p.Plugin != null))
            builder.RegisterType(pluginType);
        _container = builder.Build();

        // The TypedParameter passes each plug-in its PluginContext; the socket entry has no
        // plug-in class and is skipped.
        Plugins = PluginTypes.Where(p => p.Plugin != null)
            .Select(p => _container.Resolve(p.Plugin, new TypedParameter(typeof(PluginContext), ContextOf(p.Plugin))))
            .ToArray();
        // A retriever without the attribute gets order 0; OrderBy is stable, so orders 10, none
        // and 5 come out as none, 5, 10, and equal orders keep registration order.
        DocumentRetreivers = _container.Resolve<IEnumerable<IDocumentRetreiver>>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
            .ToArray();
        // Highest priority first; a provider without the attribute has a null priority, which
        // sorts lowest and so ends up last.
        StatusProviders = _container.Resolve<IEnumerable<IApplicationStatusProvider>>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority)
            .ToArray();
    }

    public string DataDir { get; }
    public GlobalAppSettings Settings { get; }
    public TimelineTypeRegistry Timelines { get; } = new();
    public SourceTypeRegistry Sources { get; } = new();
    public object[] Plugins { get; }
    public IDocumentRetreiver[] DocumentRetreivers { get; }
    public IApplicationStatusProvider[] StatusProviders { get; }

    public T Resolve<T>() where T : notnull => _container.Resolve<T>();

    // The plug-in's folder, and its content folder under the data folder.
    public PluginContext ContextOf(Type pluginType)
    {
        var assembly = pluginType.Assembly;
        var name = assembly.GetName().Name!;
        // Example: data folder /tmp/plugin-host and assembly Plugins.CustomTitle give content
        // folder /tmp/plugin-host/Plugins/Plugins.CustomTitle.
        return new PluginContext(name, Path.GetDirectoryName(assembly.Location)!, Path.Combine(DataDir, "Plugins", name));
    }

    // A timeline as the host stores it: { "TypeName", "SourceTypeName", "TimelineKey", "DisplayName", "Properties": { ... } }.
    public Timeline LoadTimeline(string json)
    {
        var stored = JObject.Parse(json);
        var typeName = (string)stored["TypeName"]!;
        var timeline = Timelines.Create(typeName, typeName);
        // A missing SourceTypeName falls back to the type name, and a missing TimelineKey keeps
        // the key the registry created.
        timeline.SourceTypeName = (string?)stored["SourceTypeName"] ?? typeName;
        timeline.TimelineKey = (string?)stored["TimelineKey"] ?? timeline.TimelineKey;
        timeline.DisplayName = (string?)stored["DisplayName"];
        foreach (var property in (JObject?)stored["Properties"] ?? new JObject())
            timeline.Properties[property.Key] = property.Value is JValue value ? value.Value! : property.Value!;
        return timeline;
    }

    /// <summary>
    /// The fetcher gets day numbers (days since 1 January of year 1); an unknown source type throws
    /// KeyNotFoundException.
    /// </summary>
    public Activity[] Fetch(Timeline timeline, DateOnly from, DateOnly to) =>
        Sources.ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, from.DayNumber, to.DayNumber, null, false).ToArray();

    // Calls the day-view loader and waits until each timeline has its result or its error.
    public Dictionary<Timeline, (DayViewLoadResult Result, Exception Error)> LoadDayView(Timeline[] timelines, DateTime from, DateTime to)
    {
        // Callbacks may come from other threads, so every access to this dictionary is locked.
        var results = new Dictionary<Timeline, (DayViewLoadResult, Exception)>();
        foreach (var group in timelines.GroupBy(t => t.SourceTypeName))
        {
            // One count per timeline, signalled only the first time a timeline gets a result:
            // repeated callbacks overwrite its entry without signalling past zero, which would
            // throw.
            var done = new CountdownEvent(group.Count());
            Sources.DayViewLoaders[group.Key].BeginLoad(group.ToDictionary(t => t, t => t.Timestamp), from, to, (loaded, error) =>
            {
                lock (results)
                {
                    foreach (var pair in loaded)
                    {
                        var first = !results.ContainsKey(pair.Key);
                        results[pair.Key] = (pair.Value, error);
                        if (first)
                            done.Signal();
                    }
                }
            });
            // Each source type is loaded and awaited in turn, so the total wait can reach two
            // minutes per source type.
            if (!done.Wait(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("The day view did not load in time.");
        }
        // Copied under the lock because callbacks can still arrive after the wait.
        lock (results)
            return new Dictionary<Timeline, (DayViewLoadResult, Exception)>(results);
    }

    // What each document retriever (in call order) and the status providers answer for an application window.
    public (DocumentInfo[] Documents, ApplicationStatus? Status) Track(string processName, int? processId, string windowTitle)
    {
        var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = windowTitle };
        // Null answers stay in the array, so index i always belongs to DocumentRetreivers[i].
        var documents = DocumentRetreivers.Select(r => r.GetDocument(application)).ToArray();
        var process = new ActiveProcess { ProcessName = processName, ProcessId = processId };
        // The first non-null status wins, in priority order.
        var status = StatusProviders.Select(p => p.GetApplicationStatus(process, IntPtr.Zero)).FirstOrDefault(s => s != null);
        return (documents, status);
    }

    public void Dispose() => _container.Dispose();

    private sealed class KeyTranslator : ITranslator
    {
        // The host's translations are not here: a text is shown by its key.
        public string GetTranslation(string key) => key;
    }
}
