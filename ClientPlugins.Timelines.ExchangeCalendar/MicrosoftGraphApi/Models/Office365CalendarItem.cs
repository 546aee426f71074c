/*
 * Plain data shape for a calendar event: id, subject, all-day flag, categories, and start, end and
 * location wrappers that keep only a date-time or a display name.
 */
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar.MicrosoftGraphApi.Models
{
    public class Office365CalendarItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public bool isAllDay { get; set; }
        public DateTimeTimeZone start { get; set; }
        public DateTimeTimeZone end { get; set; }
        public Location location { get; set; }
        public List<string> categories { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime dateTime { get; set; }
    }

    public class Location
    {
        public string displayName { get; set; }
    }
}
