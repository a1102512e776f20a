using System;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// The plug-in's hidden strings. This build holds no string table, so every id fails plainly.
/// </summary>
internal static class Strings
{
    public static string GetString(int id)
    {
        throw new NotSupportedException($"String {id} is hidden: this build holds no string table.");
    }
}
