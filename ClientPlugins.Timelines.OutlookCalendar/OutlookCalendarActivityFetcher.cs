/*
 * Produces calendar activities for a timeline by walking day numbers from the end date back to the
 * start date and importing each day's events through OutlookCalendarImporter. Groups and
 * activities are built by the injected entity factory, and day boundaries follow the shifted day
 * start from global settings.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAdditionalData)
        {
            // The shift is read once, on first enumeration, so every day uses the same boundary.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // For example, startDate 10 and endDate 12 yields days 12, 11, 10, with each day's
            // events sorted by descending end time.
            for (var i = endDate; i >= startDate; i--)
            {
                // This throws InvalidCastException, lazily, for any timeline that isn't an
                // OutlookCalendarTimeline.
                var t = (OutlookCalendarTimeline)timeline;

                // The window runs from day i's shifted start to day i+1's shifted start.
                var events = OutlookCalendarImporter.GetEvents(t.OutlookCalendars, t.UseCategories,
                    () => timelineEntityFactory.Create<Group>(t),
                    () => timelineEntityFactory.Create<Activity>(t),
                    i.AsStartDateTime(dayStartShift), (i + 1).AsStartDateTime(dayStartShift), dayStartShift
                ).OrderByDescending(a => a.EndTime);

                foreach (var snapshotActivity in events)
                {
                    yield return snapshotActivity;
                }
            }
        }
    }
}
