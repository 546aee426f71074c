/*
 * Google Calendar timeline that keeps its settings in the base Timeline's property bag. GroupColor
 * and CalendarsToShow read through GetPropertyValueOrDefault and write into Properties, both under
 * the property's own name. That name is therefore the storage key. The constructor passes all its
 * arguments to the base.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Services;
using Finkit.ManicTime.Plugins;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Common;
using Google.Apis.Calendar.v3.Data;
using static Google.Apis.Calendar.v3.CalendarListResource.ListRequest;
using Google.Apis.Calendar.v3;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {        
        /// <summary>
        /// Renaming either property changes its key, so values stored under the old name would not
        /// be read.
        /// </summary>
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(nameof(GroupColor));
            set => Properties[nameof(GroupColor)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
            set => Properties[nameof(CalendarsToShow)] = value;
        }

        public GoogleCalendarTimeline(
            TimelineType timelineType, 
            string typeName, 
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) 
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
