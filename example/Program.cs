// The start: loads the plug-ins like the host and runs one of their jobs.
using System.Globalization;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Logging;

// PLUGIN_HOST_DATA overrides the default data folder, plugin-host under the temp folder.
var dataDir = Environment.GetEnvironmentVariable("PLUGIN_HOST_DATA") ?? Path.Combine(Path.GetTempPath(), "plugin-host");
if (args.Length == 0)
{
    Console.WriteLine("usage: plugins | fetch <timeline.json> <yyyyMMdd> <yyyyMMdd> | dayview <timeline.json> <from> <to> | track");
    Console.WriteLine("The host's data folder is PLUGIN_HOST_DATA, else " + dataDir);
    // Exit codes: 2 for usage or an unknown command, 1 for a failure, 0 for success.
    return 2;
}

// The using declaration disposes the container whenever the program returns, including the returns
// inside the switch.
using var host = new PluginHost(dataDir);
// A missing argument, bad date, unreadable file or day-view timeout ends up here: it is logged and
// the exit code is 1.
try
{
    switch (args[0])
    {
        case "plugins":
            Console.WriteLine("Data folder: " + dataDir);
            foreach (var plugin in host.Plugins)
                Console.WriteLine("plug-in " + plugin.GetType().FullName);
            foreach (var type in host.Timelines.TimelineTypes.Values)
                Console.WriteLine($"timeline type {type.TypeName} ({type.GetDefaultDisplayName()}), factory: {host.Timelines.TimelineFactories.ContainsKey(type.TypeName)}");
            foreach (var (typeName, entityType) in host.Timelines.EntityFactories)
                Console.WriteLine($"entity factory {typeName}: {entityType.Name}");
            foreach (var source in host.Sources.SourceTypes.Values)
                Console.WriteLine($"source type {source.Name} ({source.DisplayName}, help {source.HelpTopic}): " +
                                  $"fetcher {host.Sources.ActivityFetchers.GetValueOrDefault(source.Name)?.GetType().Name}, " +
                                  $"day-view loader {host.Sources.DayViewLoaders.GetValueOrDefault(source.Name)?.GetType().Name}, " +
                                  $"wizard {host.Sources.AddTimelineViewModelFactories.GetValueOrDefault(source.Name)?.Invoke().GetType().Name}");
            foreach (var retreiver in host.DocumentRetreivers)
                Console.WriteLine("document retriever " + retreiver.GetType().FullName);
            foreach (var provider in host.StatusProviders)
                Console.WriteLine("status provider " + provider.GetType().FullName);
            return 0;
        case "fetch":
            var timeline = host.LoadTimeline(File.ReadAllText(args[1]));
            foreach (var activity in host.Fetch(timeline, ParseDay(args[2]), ParseDay(args[3])))
                Print(activity);
            return 0;
        case "dayview":
            var timelines = new[] { host.LoadTimeline(File.ReadAllText(args[1])) };
            // Both dates are parsed with the invariant culture, so the accepted format does not
            // depend on the machine's locale.
            foreach (var (t, (result, error)) in host.LoadDayView(timelines, DateTime.Parse(args[2], CultureInfo.InvariantCulture), DateTime.Parse(args[3], CultureInfo.InvariantCulture)))
            {
                Console.WriteLine($"timeline {t.DisplayName}:");
                // An error is logged, but any activities that did arrive are still printed.
                if (error != null)
                    ApplicationLog.WriteError(error);
                foreach (var activity in result?.Activities ?? Array.Empty<Activity>())
                    Print(activity);
            }
            return 0;
        case "track":
            Console.WriteLine("Lines: <process> <pid, or - for none> <window title>");
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                // At most three parts, so the title keeps its spaces: "notepad 1234 a b.txt -
                // Notepad" gives notepad, 1234 and "a b.txt - Notepad".
                var parts = line.Split(' ', 3);
                // Lines with fewer than three words are skipped.
                if (parts.Length < 3)
                    continue;
                // "-" means no process id; any other non-number throws, which ends the loop with
                // exit code 1.
                var (documents, status) = host.Track(parts[0], parts[1] == "-" ? null : int.Parse(parts[1]), parts[2]);
                // Relies on Track keeping one answer per retriever, in the same order.
                for (var i = 0; i < documents.Length; i++)
                    Console.WriteLine($"{host.DocumentRetreivers[i].GetType().Name}: " +
                                      (documents[i] == null ? "-" : $"{documents[i].DocumentName} | group {documents[i].DocumentGroupName} | type {documents[i].DocumentType}"));
                Console.WriteLine("status: " + (status?.ToString() ?? "-"));
            }
            // Reached at end of input, when ReadLine returns null.
            return 0;
        default:
            Console.Error.WriteLine("unknown command " + args[0]);
            return 2;
    }
}
catch (Exception e)
{
    ApplicationLog.WriteError(e);
    return 1;
}

// Any format other than yyyyMMdd throws.
static DateOnly ParseDay(string day) => DateOnly.ParseExact(day, "yyyyMMdd", CultureInfo.InvariantCulture);

// A missing group prints as an empty column.
static void Print(Activity a) =>
    Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm} | {a.Group?.DisplayName} | {a.DisplayName} | {a.AdditionalData} | {(a.IsActive ? "active" : "inactive")}");
