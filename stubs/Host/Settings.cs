// Stand-in of the host's global settings, clock and translation.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
        DayStartShift GetDayStartShift();
    }

    /// <summary>
    /// The day-start shift, MergeDuplicatedNames, the data folder and named values.
    /// </summary>
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot
    {
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

        public TimeSpan DayStartShift { get; set; }
        public bool MergeDuplicatedNames { get; set; }
        public string DataDirectory { get; set; }
        public Dictionary<string, object> Values { get; set; } = new();

        public IGlobalAppSettingsSnapshot GetSnapshot(string profile = null, bool reload = false) => this;

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            _subscribers.Add(onChanged);
            return new Subscription(() => _subscribers.Remove(onChanged));
        }

        public T Get<T>(string key) =>
            Values.TryGetValue(key, out var value) && value != null ? JToken.FromObject(value).ToObject<T>() : default;

        public string DataDir() => DataDirectory;

        public DayStartShift GetDayStartShift() => new DayStartShift(DayStartShift);

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    /// <summary>
    /// The time of day at which the host's day starts.
    /// </summary>
    public readonly struct DayStartShift
    {
        public DayStartShift(TimeSpan shift)
        {
            Shift = shift;
        }

        /// <summary>
        /// The shift that a "windows format" day number's time of day gives.
        /// </summary>
        public DayStartShift(double day) : this(DateTime.FromOADate(day).TimeOfDay)
        {
        }

        public TimeSpan Shift { get; }

        /// <summary>
        /// The local start of the shifted day that the day number falls on.
        /// </summary>
        public DateTime GetActivitiesInShiftedSystemViewTimeZone(double day) => DateTime.FromOADate(Math.Floor(day)) + Shift;

        public static implicit operator TimeSpan(DayStartShift shift) => shift.Shift;
    }
}

namespace Oblatix.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Oblatix.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }
}
