using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Extensions;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Plugins.Timelines.DayViews;
using Oblatix.ManicTime.Plugins.Timelines.StreamLoaders;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string Name = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin()
        {
        }
    }
}
