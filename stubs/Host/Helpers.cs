// Stand-in of the host's shared helpers that the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Oblatix.ManicTime.Shared.Helpers
{
    /// <summary>
    /// Keeps each entry for its time to live, and at most capacity entries (the least recently
    /// used goes first). A null key is never stored and reads as the default value.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly object _lock = new object();
        private readonly int? _capacity;
        private readonly TimeSpan _timeToLive;
        private readonly Dictionary<TKey, (TValue Value, DateTime Stored, long Used)> _entries;
        private long _uses;

        public LruCache(int? capacity, TimeSpan timeToLive, int? initialCapacity, IEqualityComparer<TKey> comparer)
        {
            _capacity = capacity;
            _timeToLive = timeToLive;
            _entries = new Dictionary<TKey, (TValue, DateTime, long)>(initialCapacity ?? 0, comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                if (key == null)
                    return;
                lock (_lock)
                {
                    _entries[key] = (value, DateTime.UtcNow, ++_uses);
                    if (_capacity.HasValue && _entries.Count > _capacity.Value)
                        _entries.Remove(_entries.OrderBy(e => e.Value.Used).First().Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (_lock)
            {
                if (!_entries.TryGetValue(key, out var entry))
                    return default;
                if (DateTime.UtcNow - entry.Stored > _timeToLive)
                {
                    _entries.Remove(key);
                    return default;
                }
                _entries[key] = (entry.Value, entry.Stored, ++_uses);
                return entry.Value;
            }
        }
    }

    public static class UriParserHelper
    {
        public static Uri TryParse(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
        }
    }

    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string text, params string[] values)
        {
            return values.Any(v => string.Equals(text, v, StringComparison.OrdinalIgnoreCase));
        }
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
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    public static class IOHelper
    {
        /// <summary>
        /// Runs the action, trying again a few times while it fails with an IOException.
        /// </summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// Colours are ARGB ints.
    /// </summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => unchecked((int)0xFF000000) | (red << 16) | (green << 8) | blue;

        /// <summary>
        /// "#rrggbb" or "#aarrggbb" as an ARGB int.
        /// </summary>
        public static int ToArgb(string color)
        {
            var value = Convert.ToUInt32(color.TrimStart('#'), 16);
            return unchecked((int)(color.Length <= 7 ? value | 0xFF000000 : value));
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>
        /// The same name always gives the same colour.
        /// </summary>
        public static int GetRandomColor(string name)
        {
            var hash = name.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            return ColorHelper.RgbValuesToColor((hash >> 16) & 0xFF, (hash >> 8) & 0xFF, hash & 0xFF);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }
}

namespace Oblatix.ManicTime.Shared.DayStartShifting
{
    using Oblatix.ManicTime.Shared.AppSettings;

    public static class DateTimeHelper
    {
        /// <summary>
        /// The day that a plain local time falls on.
        /// </summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;

        /// <summary>
        /// The shifted day that a local time falls on.
        /// </summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Oblatix.ManicTime.Shared.Time
{
    using Oblatix.ManicTime.Shared.AppSettings;

    /// <summary>
    /// "Windows format" day numbers are OLE Automation dates; a shifted day starts at the shift.
    /// </summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, DayStartShift shift) => DateTime.FromOADate(day) + shift.Shift;

        public static DateTime AsEndDateTime(this int day, DayStartShift shift) => DateTime.FromOADate(day + 1) + shift.Shift;
    }
}

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + Environment.NewLine + description;
    }
}

namespace Oblatix.ManicTime.Common.Win32.COM
{
    using System.Runtime.InteropServices;

    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>
        /// No program registers a running object here, so every lookup fails as Windows does when
        /// the program is not running.
        /// </summary>
        public static object GetActiveObject(string progId) => throw new COMException($"Operation unavailable ({progId})", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(object instance) => instance;
    }

    public enum OlDefaultFolders
    {
        olFolderCalendar = 9
    }
}
