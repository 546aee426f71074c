/*
 * Turns calendar events into host Activity objects for a time range. GetEvents takes the calendar
 * groups from GoogleCalendarService and makes one Group per calendar through the supplied factory.
 * It then makes one Activity for each timed event that overlaps the range, clipped to that range.
 * The call blocks on the service's asynchronous result.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }


        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds,
          DateTime from, DateTime to)
        {
            // Result blocks the calling thread until the fetch finishes, and a failed fetch
            // surfaces here as an AggregateException.
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(
                calendarGroup =>
                {
                    // A Group is created for every calendar, but it reaches the output only
                    // through the activities that reference it.
                    var group =  createGroup();
                    group.DisplayName = calendarGroup.Title;
                    group.Color = calendarGroup.Color;
                    group.SourceId = calendarGroup.Id;
                    group.DisplayKey = group.DisplayName;
                    // Overlap test on the converted times: an event is kept when it starts before
                    // to and ends after from, so an event ending exactly at from is dropped.
                    // All-day events are excluded here.
                    return calendarGroup.CalendarEvents.Where(calendarEvent => !calendarEvent.IsAllDay
                            && DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime) < to
                            && DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime) > from)
                    .Select(
                            calendarEvent =>
                            {
                                var activity = createActivity();
                                activity.SourceId = calendarEvent.Id;
                                // The location is appended in parentheses when present; for
                                // example, Summary "Standup" with Location "Room 4" gives "Standup
                                // (Room 4)".
                                activity.DisplayName = calendarEvent.Summary +
                                                    (!string.IsNullOrEmpty(calendarEvent.Location) ? $" ({calendarEvent.Location})" : "");
                                if (!calendarEvent.IsAllDay)
                                {
                                    // Clips the event to the range using the raw event times: for
                                    // from 09:00 and to 17:00, an 08:00–10:00 event becomes
                                    // 09:00–10:00.
                                    activity.StartTime = from > calendarEvent.StartTime ? from : calendarEvent.StartTime;
                                    activity.EndTime = to < calendarEvent.EndTime ? to : calendarEvent.EndTime;
                                }
                                else
                                {
                                    activity.StartTime = from;
                                    activity.EndTime = to;
                                    activity.IsActive = true;
                                }
                                
                                activity.Group = group;
                                activity.AdditionalData = calendarEvent.Description;

                                return activity;
                            });
                }).ToArray();
        }
    }
}
