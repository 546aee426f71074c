/*
 * Turns calendar entries from an Exchange account into timeline activities for one requested time
 * range. GetEvents picks the source from the timeline's stored properties. A Username and Password
 * pair goes to ExchangeCalendarService, with the password first passed through the supplied
 * decryptor. Otherwise a stored AccessToken goes to the Office 365 service. Each source's items go
 * to a matching MapToActivities overload, which builds one shared group and one activity per kept
 * item, clipping timed events to the range and stretching all-day events over it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.MicrosoftGraphApi.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            // The Username/Password pair is checked first, so a timeline holding both these and an
            // access token always takes this path.
            if (timeline.Properties.TryGetValue("Username", out var userName) &&
                timeline.Properties.TryGetValue("Password", out var encryptedPassword))
            {
                var calendarItems =
                    ExchangeCalendarService.GetCalendarItems(
                        (string) userName, decryptPassword((string) encryptedPassword), from, to);
                return MapToActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }

            if (timeline.AccessToken != null)
            {
                // Result blocks until the asynchronous Office 365 query finishes; an exception
                // inside that task surfaces here wrapped in an AggregateException.
                var calendarItems = office365CalenderService.GetCalendarItems(from, to, timeline).Result;
                return MapToActivities(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift);
            }

            // Reached when the timeline stores neither a credential pair nor an access token, so
            // nothing is fetched.
            throw new Exception("At least one account needs to be added in order to sync data.");
        }

        /// <summary>
        /// Every activity returned shares the single group created here, and the output keeps the
        /// input order, minus skipped all-day items.
        /// </summary>
        private static Activity[] MapToActivities(
            Func<Activity> getNewActivity, 
            Func<Group> getNewGroup, 
            Exchange365WS.CalendarItemType[] calendarItems,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var result = new List<Activity>();

            // One group per call, with empty name, key and source id and the colour RGB 128, 96,
            // 168, is assigned to every activity below.
            var group = getNewGroup();
            group.DisplayName = "";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "";
            group.Color = ColorHelper.RgbValuesToColor(128, 96, 168);

            for (var i = 0; i < calendarItems.Length; i++)
            {
                var item = calendarItems[i];
                // An all-day item is kept only when its local start equals what GetShiftedTime
                // returns for from and dayStartShift; all other all-day items are dropped.
                if (item.IsAllDayEvent && (from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime()))
                    continue;

                var activity = getNewActivity();
                activity.SourceId = item.ItemId.Id;
                // The name is the subject, then the location in brackets if set, then the
                // categories comma-joined in parentheses; "Standup", "Room 4", ["Team","Daily"]
                // gives "Standup [Room 4] (Team,Daily)".
                activity.DisplayName = item.Subject +
                        (string.IsNullOrEmpty(item.Location) ? "" : $" [{item.Location}]") +
                        ((item.Categories != null && item.Categories.Length > 0)
                            ? $" ({string.Join(",", item.Categories)})"
                            : "");
                activity.Group = group;

                // All-day items span the whole requested range, keep the subject in AdditionalData
                // and are marked inactive.
                if (item.IsAllDayEvent)
                {
                    activity.AdditionalData = item.Subject;
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are clipped to the range in local time: with from 09:00 and to
                    // 17:00, an item from 08:30 to 10:00 becomes 09:00 to 10:00.
                    activity.StartTime =
                        (from <= item.Start.ToLocalTime())
                            ? item.Start.ToLocalTime()
                            : from;

                    activity.EndTime =
                        (to >= item.End.ToLocalTime())
                            ? item.End.ToLocalTime()
                            : to;
                }
                
                result.Add(activity);
            }

            return result.ToArray();
        }
        
        /// <summary>
        /// This overload takes the same steps as the one above, but over Office365CalendarItem
        /// fields, with categories counted as a list.
        /// </summary>
        private static Activity[] MapToActivities(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            Office365CalendarItem[] calendarItems,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var result = new List<Activity>();

            var group = getNewGroup();
            group.DisplayName = "";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "";
            group.Color = ColorHelper.RgbValuesToColor(128, 96, 168);

            for (var i = 0; i < calendarItems.Length; i++)
            {
                var item = calendarItems[i];

                // Here the all-day start is compared as stored, with no ToLocalTime call.
                if (item.isAllDay && (from.GetShiftedTime(dayStartShift) != item.start.dateTime))
                    continue;

                var activity = getNewActivity();
                activity.SourceId = item.id;
                activity.DisplayName = item.subject +
                                       (string.IsNullOrEmpty(item.location.displayName) ? "" : $" [{item.location.displayName}]") +
                                       ((item.categories != null && item.categories.Count > 0)
                                           ? $" ({string.Join(",", item.categories)})"
                                           : "");
                activity.Group = group;

                if (item.isAllDay)
                {
                    activity.AdditionalData = item.subject;
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime =
                        (from <= item.start.dateTime.ToLocalTime())
                            ? item.start.dateTime.ToLocalTime()
                            : from;

                    activity.EndTime =
                        (to >= item.end.dateTime.ToLocalTime())
                            ? item.end.dateTime.ToLocalTime()
                            : to;
                }

                result.Add(activity);
            }

            return result.ToArray();
        }
    }
}
