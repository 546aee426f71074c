/*
 * Extends the host timeline with two settings that are kept in its Properties dictionary under
 * string keys.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline: Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        // When no list is stored, the getter assigns a new empty list through the setter, so later
        // changes to the returned list are kept in Properties.
        get => base.GetPropertyValueOrDefault<List<OutlookCalendar>>(key: "OutlookCalendars") ?? (OutlookCalendars = new List<OutlookCalendar>());
        set => Properties["OutlookCalendars"] = value;
    }

    public bool UseCategories
    {
        // A missing value is written back as false on first read.
        get => GetPropertyValueOrDefault<bool?>(key: "UseCategories") ?? (UseCategories = false);
        set => Properties["UseCategories"] = value;
    }

    public OutlookCalendarTimeline(
        TimelineType timelineType,
        string typeName,
        string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName)
		: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
