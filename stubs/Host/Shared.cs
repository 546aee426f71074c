// Stand-in for the host's shared helpers: logging, settings, day start shift, colours, dates, URLs, caches, retries, threads.
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"ERROR {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("INFO " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly JsonSerializerSettings Default = new() { MissingMemberHandling = MissingMemberHandling.Ignore };
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string section, string key);
        string DataDir();
        DayStartShift GetDayStartShift();
    }

    // Settings live in settings.json in the data folder: { "general": { "day-start-shift": "04:00", ... } }.
    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly object _lock = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed = delegate { };
        private Snapshot _snapshot;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = dataDir;
        }

        private string FilePath => Path.Combine(_dataDir, "settings.json");

        public IGlobalAppSettingsSnapshot GetSnapshot(object owner = null, bool reload = false)
        {
            lock (_lock)
            {
                if (_snapshot == null || reload)
                    _snapshot = new Snapshot(_dataDir, File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject());
                return _snapshot;
            }
        }

        public void Set(string section, string key, object value)
        {
            Snapshot snapshot;
            lock (_lock)
            {
                var values = (JObject)((Snapshot)GetSnapshot(null, true)).Values.DeepClone();
                ((JObject)(values[section] ??= new JObject()))[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Directory.CreateDirectory(_dataDir);
                File.WriteAllText(FilePath, values.ToString());
                _snapshot = snapshot = new Snapshot(_dataDir, values);
            }
            Changed(snapshot);
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> safe = s =>
            {
                try { onChanged(s); }
                catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
            };
            Changed += safe;
            return new Unsubscriber(() => Changed -= safe);
        }

        private sealed class Unsubscriber : IDisposable
        {
            private Action _dispose;
            public Unsubscriber(Action dispose) => _dispose = dispose;
            public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly string _dataDir;

            public Snapshot(string dataDir, JObject values)
            {
                _dataDir = dataDir;
                Values = values;
            }

            public JObject Values { get; }

            public T Get<T>(string section, string key)
            {
                var token = Values[section]?[key];
                return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
            }

            public string DataDir() => _dataDir;

            public DayStartShift GetDayStartShift() => new(Get<TimeSpan?>("general", "day-start-shift") ?? TimeSpan.Zero);
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    // The time of day at which the user's day starts. The host numbers days as DateOnly.DayNumber.
    public class DayStartShift
    {
        public DayStartShift(TimeSpan shift)
        {
            Shift = shift;
        }

        public TimeSpan Shift { get; }

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }

    public static class DayStartShiftExtensions
    {
        // The moment the given day starts.
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue).Add(dayStartShift);

        // The calendar date (at midnight) of the day the given time falls on.
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift).Date;

        // A time moved back by the shift, onto the plain calendar.
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift);
    }

    public static class DateTimeHelper
    {
        // A time as given by a calendar (not shifted), as local clock time.
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared
{
    // Keeps at most capacity entries (null: no bound), the least recently used going first; an entry expires after its lifetime.
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan _lifetime;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Stored)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Stored)>> _nodes = new();

        public LruCache(int? capacity, TimeSpan lifetime)
        {
            _capacity = capacity;
            _lifetime = lifetime;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_nodes)
                {
                    if (_nodes.Remove(key, out var old))
                        _order.Remove(old);
                    _nodes[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                    if (_capacity is { } capacity && _order.Count > capacity)
                    {
                        _nodes.Remove(_order.Last!.Value.Key);
                        _order.RemoveLast();
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (_nodes)
            {
                if (!_nodes.TryGetValue(key, out var node))
                    return default;
                _order.Remove(node);
                if (DateTime.UtcNow - node.Value.Stored > _lifetime)
                {
                    _nodes.Remove(key);
                    return default;
                }
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    // Colours are 0xRRGGBB integers.
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        public static int ToRgb(string hexColor) => ToArgb(hexColor) & 0xFFFFFF;

        public static int ToArgb(string hexColor)
        {
            var hex = hexColor.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return hex.Length == 6 ? unchecked((int)0xFF000000) | value : value;
        }
    }

    public static class RandomColorGenerator
    {
        // A colour picked from the text, the same for the same text.
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor(random.Next(40, 216), random.Next(40, 216), random.Next(40, 216));
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try { action(); }
            catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
        });
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int attempts = 5)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    public static class UrlHelper
    {
        private static readonly Regex UrlPattern = new(@"\b(?:https?|ftp|file)://[^\s""'<>]+", RegexOptions.IgnoreCase);

        // The first absolute URL in the text, or null.
        public static Uri ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var match = UrlPattern.Match(text);
            return match.Success && Uri.TryCreate(match.Value, UriKind.Absolute, out var url) ? url : null;
        }
    }
}
