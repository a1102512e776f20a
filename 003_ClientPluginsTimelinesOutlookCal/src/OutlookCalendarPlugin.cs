using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string SettingsTimelineNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// Source and timeline type names share one value; both identify this plugin's timelines, so
    /// changing either breaks matching with saved timelines.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

}
