/*
 * Loads Outlook calendar events for day view timelines on a worker thread. For each timeline it
 * asks OutlookCalendarImporter for activities in the local range. New groups and activities come
 * from the entity factory, and the current day-start shift is applied. Each timeline is reported
 * through its own onLoadComplete call. A failure for one timeline reports null for it together
 * with the exception, and the loop goes on.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?>? onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // This cast sits outside the per-timeline try, so a timeline of another
                        // type reaches the outer catch.
                        var t = (OutlookCalendarTimeline)timeline;

                        try
                        {
                            var events = OutlookCalendarImporter.GetEvents(t.OutlookCalendars, t.UseCategories,
                                () => timelineEntityFactory.Create<Group>(t),
                                () => timelineEntityFactory.Create<Activity>(t),
                                fromLocalTime, toLocalTime,
                                globalAppSettings.GetSnapshot().GetDayStartShift()
                            );
                            // Each callback carries a one-entry dictionary, and no folders are
                            // returned.
                            onLoadComplete?.Invoke(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(events, Array.Empty<Folder>())), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete?.Invoke(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult?)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Reports every timeline as null, including any already reported with a result
                    // earlier in the loop.
                    onLoadComplete?.Invoke(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult?)null), ex);
                }
            });
        }
    }
}
