/*
 * Holds one calendar event copied from a Google Calendar API event. FromGoogleEvent copies the
 * text fields and treats the event as all-day when Start.DateTime is null; in that case start and
 * end come from the date-only strings.
 */
using System;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarEvent
    {
        public string Id { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
        
        public string Summary { get; set; }

        public string Description { get; set; }

        public string Location { get; set; }
        
        public bool IsAllDay { get; set; }

        public static CalendarEvent FromGoogleEvent(Google.Apis.Calendar.v3.Data.Event googleEvent)
        {
            // Date-only strings are parsed with the fixed yyyy-MM-dd pattern and invariant
            // culture, giving midnight of that day; a string in any other shape throws
            // FormatException. End is chosen from its own DateTime, independent of Start.
            return new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
                IsAllDay = googleEvent.Start.DateTime is null,
                StartTime = googleEvent.Start.DateTime is null ? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.Start.DateTime.Value,
                EndTime = googleEvent.End.DateTime is null ? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.End.DateTime.Value,
            };
        }
    }
}
