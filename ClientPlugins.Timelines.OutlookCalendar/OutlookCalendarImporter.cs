/*
 * Reads appointments from Outlook through late-bound COM and turns them into activities grouped by
 * Outlook category or by subject. GetEvents turns the session's categories into groups and gives
 * each configured calendar a default group. It then filters that folder's items to the window,
 * with recurrences expanded, and builds clipped activities. OutlookGroups resolves an item's first
 * category to a group, or to the current calendar's default. GetAllCalendarFolders walks the
 * folder tree to list calendar folders with backslash paths, and COM objects are released with
 * Marshal.ReleaseComObject as the loops finish with them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common.Win32.COM;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// List of groups with one designated default; setting a new default replaces the old one in
    /// the list.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        private Group defaultGroup;

        public Group DefaultGroup
        {
            get { return defaultGroup; }
        }

        public void SetDefaultGroup(Group defaultGroup)
        {
            // On the first call the field is null and nothing is removed; later calls drop the
            // previous default so only the latest one stays.
            if (Contains(this.defaultGroup))
            {
                Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }


        /// <summary>
        /// Maps Outlook colour indices 0 to 25 to fixed RGB values; any other value throws
        /// ArgumentOutOfRangeException, which the category loop in GetEvents does not catch.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(214, 0, 0);
                case 1:
                    return ColorHelper.RgbValuesToColor(244, 126, 22);
                case 2:
                    return ColorHelper.RgbValuesToColor(246, 196, 15);
                case 3:
                    return ColorHelper.RgbValuesToColor(15, 139, 103);
                case 4:
                    return ColorHelper.RgbValuesToColor(11, 128, 67);
                case 5:
                    return ColorHelper.RgbValuesToColor(50, 143, 187);
                case 6:
                    return ColorHelper.RgbValuesToColor(59, 66, 228);
                case 7:
                    return ColorHelper.RgbValuesToColor(143, 70, 216);
                case 8:
                    return ColorHelper.RgbValuesToColor(216, 64, 149);
                case 9:
                    return ColorHelper.RgbValuesToColor(214, 0, 64);
                case 10:
                    return ColorHelper.RgbValuesToColor(0, 121, 107);
                case 11:
                    return ColorHelper.RgbValuesToColor(0, 121, 14);
                case 12:
                    return ColorHelper.RgbValuesToColor(137, 109, 0);
                case 13:
                    return ColorHelper.RgbValuesToColor(40, 40, 40);
                case 14:
                    return ColorHelper.RgbValuesToColor(41, 41, 41);
                case 15:
                    return ColorHelper.RgbValuesToColor(42, 42, 42);
                case 16:
                    return ColorHelper.RgbValuesToColor(174, 174, 174);
                case 17:
                    return ColorHelper.RgbValuesToColor(0, 78, 66);
                case 18:
                    return ColorHelper.RgbValuesToColor(51, 178, 127);
                case 19:
                    return ColorHelper.RgbValuesToColor(76, 130, 0);
                case 20:
                    return ColorHelper.RgbValuesToColor(136, 14, 144);
                case 21:
                    return ColorHelper.RgbValuesToColor(223, 56, 91);
                case 22:
                    return ColorHelper.RgbValuesToColor(225, 110, 15);
                case 23:
                    return ColorHelper.RgbValuesToColor(243, 121, 49);
                case 24:
                    return ColorHelper.RgbValuesToColor(251, 193, 8);
                case 25:
                    return ColorHelper.RgbValuesToColor(15, 139, 107);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Throws until SetDefaultGroup has run. Only the first comma-separated category is used,
        /// trimmed and matched by exact, case-sensitive name; for example, "Red, Blue" looks for
        /// "Red". Empty input or no match gives the default.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception("Default group is not set");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            var name = categories.Split(',').First().Trim();
            var group = this.FirstOrDefault(e => e.DisplayName == name);
            if (group == null)
            {
                group = DefaultGroup;
            }
            return group;
        }
    }

    public static class OutlookCalendarImporter
    {
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally can release whichever instance was obtained.
            dynamic outlook = null;
            try
            {
                try
                {
                    try
                    {
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException e)
                    {
                        // Only a FileNotFoundException whose message mentions CLSID is logged and
                        // retried once; any other propagates.
                        if (!e.Message.Contains("CLSID"))
                        {
                            throw;
                        }
                        ApplicationLog.WriteError(e);
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    ApplicationLog.WriteError(e);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                dynamic session = outlook.GetNamespace("MAPI");
                var events = new List<Activity>();
                var groups = new OutlookGroups();

                // Each category becomes a group named after it; a COMException stops the loop but
                // keeps the groups added so far.
                try
                {
                    dynamic categories = session.Categories;
                    foreach (dynamic item in categories)
                    {
                        var group = getNewGroup();
                        group.DisplayName = item.Name.ToString();
                        group.DisplayKey = group.DisplayName;
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)item.Color);
                        group.SourceId = group.DisplayName;
                        groups.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {                
                }
                
                // Restrict filter for items that start at or before to and end at or after from;
                // both dates use the current culture's "g" format.
                var filter = "[Start] <= '" + to.ToString("g") + "'" + " AND [End] >= '" + from.ToString("g") + "'";

                foreach (var c in outlookCalendars)
                {
                    dynamic calendarFolder = c.OutlookCalendarId == null ? session.GetDefaultFolder(9) : session.GetFolderFromID(c.OutlookCalendarId); // olFolderCalendar
                    dynamic calendarItems = calendarFolder.Items;
                    // The calendar's own group becomes the default, replacing the previous
                    // calendar's, so items whose category has no matching group fall into the
                    // calendar they came from.
                    var @group = getNewGroup();
                    {
                        @group.Color = c.Color;
                        @group.DisplayName = c.Name;
                        @group.DisplayKey = @group.DisplayName;
                        @group.SourceId = c.OutlookCalendarId;
                        groups.SetDefaultGroup(@group);
                    }
                    // Sorting by Start comes before IncludeRecurrences, the order Outlook needs so
                    // that Restrict returns individual occurrences of recurring appointments.
                    calendarItems.Sort("[Start]");
                    calendarItems.IncludeRecurrences = true;

                    dynamic restrictedItems = calendarItems.Restrict(filter);
                    dynamic activity = restrictedItems.GetFirst();
                    // Subject groups are rebuilt for each calendar, so the same subject in two
                    // calendars gets two groups.
                    var subjectGroups = new Dictionary<string, Group>();
                    while (activity != null)
                    {
                        var start = (DateTime)activity.Start;
                        var end = (DateTime)activity.End;
                        var isAllDay = (bool)activity.AllDayEvent;

                        // Timed items must still overlap the window and have positive length after
                        // Restrict. All-day items are kept only when their unshifted start is no
                        // later than from.AsStartDate with the day-start shift.
                        if ((!isAllDay && start <= to && end >= from && start < end) || (isAllDay && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            var agendaItemCategory = activity.Categories.ToString();

                            var subject = activity.Subject.ToString();
                            var location = activity.Location.ToString();
                            var entryId = activity.EntryID.ToString();
                            var description = activity.Body.ToString();

                            var newActivity = getNewActivity();
                            newActivity.SourceId = entryId;

                            // The location is appended in parentheses when present: "Review" at
                            // "Room 2" shows as "Review (Room 2)".
                            newActivity.DisplayName = $"{subject}{(!String.IsNullOrEmpty(location) ? $" ({location})" : "")}";
                            if (useCategories)
                            {
                                newActivity.Group = groups.GetGroup(agendaItemCategory);
                            } else
                            {
                                var categoryName = subject;
                                // Keys are lowercased, so "Standup" and "standup" share one group,
                                // named after whichever came first.
                                if (!subjectGroups.ContainsKey(categoryName.ToLower()))
                                {
                                    var newGroup = getNewGroup();
                                    newGroup.DisplayName = categoryName;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(categoryName);
                                    newGroup.SourceId = categoryName;
                                    subjectGroups.Add(categoryName.ToLower(), newGroup);
                                }
                                newActivity.Group = subjectGroups[categoryName.ToLower()];
                            }

                            // Location and body combine as "Location: X", a newline, then the
                            // body; either one alone is used by itself, and neither gives an empty
                            // string.
                            newActivity.AdditionalData = !String.IsNullOrEmpty(location) || !String.IsNullOrEmpty(description)
                                ? (!String.IsNullOrEmpty(location)
                                    ? (!String.IsNullOrEmpty(description) ? $"Location: {location}{Environment.NewLine}{description}" : $"Location: {location}")
                                    : description)
                                : "";
                            // All-day items span the whole requested window and are marked
                            // inactive.
                            if (isAllDay)
                            {
                                newActivity.StartTime = from;
                                newActivity.EndTime = to;
                                newActivity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the window: 08:00 to 10:00 in a 09:00
                                // to 17:00 window becomes 09:00 to 10:00.
                                newActivity.StartTime = start > from ? start : from;
                                newActivity.EndTime = end < to ? end :to;
                            }
                            events.Add(newActivity);
                        }
                        // Each item is released before fetching the next, so item references do
                        // not build up over the loop.
                        Marshal.ReleaseComObject(activity);
                        activity = restrictedItems.GetNext();
                    }
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }

                Marshal.ReleaseComObject(session);
                return events.ToArray();
            }
            finally
            {
                // Released in finally, so the Outlook reference is released even when reading
                // throws.
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Unlike GetEvents, this does not try to attach to a running Outlook first; it creates the
        /// instance by ProgID and walks the session's top-level folders from level 0.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic outlook = null;
            try
            {
                outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                dynamic session = outlook.GetNamespace("MAPI");
                dynamic rootFolders = session.Folders;
                var folders = new List<OutlookCalendarFolder>();
                BuildFolderPathRecursive(folders, "", rootFolders, 0);
                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(rootFolders);
                return folders;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Depth-first walk: folders with DefaultItemType 1 are listed with a backslash-joined
        /// path, such as "Mailbox\Calendar\Team", and their EntryID. Levels 0 and 1 are always
        /// descended, deeper ones only below folders of that type. A folder that throws is logged
        /// and skipped; the finally releases it and advances, so one bad folder does not end the
        /// walk.
        /// </summary>
        private static void BuildFolderPathRecursive(List<OutlookCalendarFolder> folders, string path, dynamic root, int currentLevel)
        {
            dynamic folder = root.GetFirst();
            while (folder != null)
            {
                try
                {
                    dynamic FolderType = folder.DefaultItemType;
                    dynamic FolderName = folder.Name;
                    if (1 == (int)FolderType)
                    {
                        dynamic FolderId = folder.EntryID;
                        folders.Add(new OutlookCalendarFolder()
                        {
                            Name = path == "" ? FolderName.ToString() : path + "\\" + (FolderName != null ? FolderName.ToString() : null),
                            Id = FolderId.ToString()
                        });
                    }
                    dynamic subFolders = folder.Folders;
                    if ((1 == (int)FolderType) || currentLevel <= 1)
                    {
                        BuildFolderPathRecursive(folders, path == "" ? FolderName.ToString() : path + "\\" + (FolderName != null ? FolderName.ToString() : null), subFolders, currentLevel + 1);
                    }
                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(folder);
                    folder = root.GetNext();
                }
            }
        }

        /// <summary>
        /// Calls the named member on the target's runtime type through reflection, with the given
        /// binding flags and arguments.
        /// </summary>
        private static object InvokeMemberDirect(object target, string name, System.Reflection.BindingFlags invokeAttr, params object[] args)
        {
            return target.GetType().InvokeMember(name, invokeAttr, null, target, args);
        }
    }
}
