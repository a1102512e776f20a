using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.ObjectModel;
using Oblatix.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Source and timeline type share the same string.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";

        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        /// <summary>
        /// The value is a resource key, not display text.
        /// </summary>
        private const string name = "ManicTime.Plugin.GoogleCalendar.Name";
    }
}
