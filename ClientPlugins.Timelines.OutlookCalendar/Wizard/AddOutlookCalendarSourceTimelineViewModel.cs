/*
 * Runs the single wizard page that creates or edits a timeline fed from Outlook calendar folders.
 * On load it lists every calendar folder as a checkable item. It pre-checks either the only folder
 * or the folders already in the edited timeline, and copies that timeline's title, interval and
 * category flag into bindable properties. When the wizard asks to advance, the work is sent to the
 * UI dispatcher. There it fixes the interval, builds the calendar list, calls the importer for
 * today's events and adds or updates the timeline in the shared wizard state. An exception is kept
 * in Error, and the connection status is shown instead of advancing.
 */
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory m_TimelineFactory;
    private readonly ITimelineEntityFactory m_TimelineEntityFactory;
    private readonly GlobalAppSettings m_GlobalAppSettings;

    /// <summary>
    /// Seconds kept as text for binding; it is parsed only when the timeline is saved.
    /// </summary>
    private string m_UpdateInterval;
    private string m_Title;
    private List<OutlookCalendarModelItem> m_OutlookCalendarFolderModel;
    private bool m_ConnectionStatusVisible;
    /// <summary>
    /// Holds the exception from the last failed save attempt, exposed through Error.
    /// </summary>
    private Exception m_CheckConnectionError;
    private bool m_UseCategories;

    public string UpdateInterval
    {
        get => m_UpdateInterval;
        set
        {
            if (m_UpdateInterval == value)
            {
                return;
            }

            m_UpdateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }
    public string Title
    {
        get => m_Title;
        set
        {
            if (m_Title == value)
            {
                return;
            }

            m_Title = value;
            OnPropertyChanged(nameof(Title));
        }
    }
    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => m_OutlookCalendarFolderModel;
        set
        {
            if (m_OutlookCalendarFolderModel == value)
            {
                return;
            }

            m_OutlookCalendarFolderModel = value;
            OnPropertyChanged(nameof(OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => m_ConnectionStatusVisible;
        set
        {
            if (m_ConnectionStatusVisible == value)
            {
                return;
            }

            m_ConnectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public Exception Error
    {
        get => m_CheckConnectionError;
        set
        {
            if (m_CheckConnectionError == value)
            {
                return;
            }

            m_CheckConnectionError = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// False when the list is null or has zero or one item. The OutlookCalendars setter does not
    /// raise this property's change, so OnViewLoaded raises it itself.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars?.Count > 1;

    public bool UseCategories
    {
        get => m_UseCategories;

        set
        {
            if (m_UseCategories == value)
            {
                return;
            }

            m_UseCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        m_TimelineFactory = timelineFactory;
        m_TimelineEntityFactory = timelineEntityFactory;
        m_GlobalAppSettings = globalAppSettings;

        Name = Translation.Current["AddOutlookCalendarSourceTimeline_AddOutlookCalendar"];
        Title = Translation.Current["AddOutlookCalendarSourceTimeline_AddOutlookCalendar"];
        // Default of 300 seconds, which is five minutes.
        UpdateInterval = "300";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        var folders = OutlookCalendarImporter.GetAllCalendarFolders();
        OutlookCalendars = folders.Select(x => new OutlookCalendarModelItem { OutlookCalendarFolder = x }).ToList();

        // A lone folder is checked by default; for an edited timeline more checks are added below,
        // and none are cleared.
        if (OutlookCalendars.Count() == 1)
        {
            OutlookCalendars[0].IsChecked = true;
        }

        if (State.EditedTimeline != null)
        {

            // Folders are matched to the timeline's calendars by folder Id only.
            OutlookCalendars.Where(x => TimelineContainsOutlookCalendarFolder(x)).Each(x => x.IsChecked = true);
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["AddOutlookCalendarSourceTimelineViewModel_DefaultTimelineName"] : State.EditedTimeline.DisplayName;
            // For example, a five-minute interval becomes "300".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            // The cast throws if the edited timeline is not an OutlookCalendarTimeline.
            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }

        OnPropertyChanged(nameof(MultipleCalendars));
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The pool thread only waits; the real work is marshalled back to the UI thread by
        // CanMoveToNextPageSync.
        return Task.Run(() => CanMoveToNextPageSync());
    }

    /// <summary>
    /// A folder already in the edited timeline keeps its stored color; any other folder gets RGB
    /// 255,128,0. SingleOrDefault throws if the timeline holds the same Id twice, and the caller's
    /// catch turns that into Error.
    /// </summary>
    private int GetColorForOutlookCalendarFolder(string outlookCalendarFolderId)
    {
        if (State.EditedTimeline != null)
        {
            var outlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(x => x.OutlookCalendarId == outlookCalendarFolderId);

            if (outlookCalendar != null)
            {
                return outlookCalendar.Color;
            }
        }

        return ColorHelper.RgbValuesToColor(255, 128, 0);
    }

    private bool CreateTimelineFromCheckedCalendars()
    {
        try
        {
            var outlookCalendars = OutlookCalendars.Where(x => x.IsChecked).Select(x => new OutlookCalendar()
            {
                Name = x.OutlookCalendarFolder.Name,
                OutlookCalendarId = x.OutlookCalendarFolder.Id,
                Color = GetColorForOutlookCalendarFolder(x.OutlookCalendarFolder.Id)
            }).ToList();

            // Nothing checked returns false without setting Error, so the status panel shows
            // whatever Error already holds.
            if (outlookCalendars.Count == 0)
            {
                return false;
            }

            OutlookCalendarTimeline timeline;

            if (State.EditedTimeline == null)
            {
                timeline = (OutlookCalendarTimeline)m_TimelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;

            }
            else
            {
                timeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["AddOutlookCalendarSourceTimelineViewModel_DefaultTimelineName"] : Title;
            // int.Parse cannot fail on this path, because CanMoveToNextPageDispatcher has already
            // replaced empty or non-integer text with "300".
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300: int.Parse(UpdateInterval));

            timeline.OutlookCalendars = outlookCalendars;
            timeline.UseCategories = UseCategories;

            Func<Group> createGroupFunc = () => m_TimelineEntityFactory.Create<Group>(timeline);
            Func<Activity> createActivityFunc = () => m_TimelineEntityFactory.Create<Activity>(timeline);

            // The window runs from today's midnight to tomorrow's midnight, so only the current
            // day is fetched.
            var start = Clock.Now().Date;
            var stop = Clock.Now().AddDays(1).Date;

            // Groups and activities are made through factories bound to this timeline, and any
            // Outlook error goes to the catch below.
            OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories, createGroupFunc, createActivityFunc, start, stop, m_GlobalAppSettings.GetSnapshot(null, false).GetDayStartShift());

            timeline.SourceAddress = "";

            // New timelines are added to the wizard state, and edited ones are updated in place.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }
        }
        catch (Exception ex)
        {
            // Error is set before returning false, and the dispatcher method then makes the
            // connection status visible.
            Error = ex;
            return false;
        }

        return true;
    }

    /// <summary>
    /// This is the only page: there is no next page, and IsLastPage is true, so advancing finishes
    /// the wizard.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    private bool TimelineContainsOutlookCalendarFolder(OutlookCalendarModelItem outlookCalendarModelItem)
    {
        return ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(x => x.OutlookCalendarId == outlookCalendarModelItem.OutlookCalendarFolder.Id);
    }

    private bool CanMoveToNextPageSync()
    {
        // Invoke runs synchronously on the UI thread, because the steps raise property changes on
        // bound properties and touch the shared wizard state.
        return Application.Current.Dispatcher.Invoke(CanMoveToNextPageDispatcher);
    }

    private bool CanMoveToNextPageDispatcher()
    {
        // Bad input is reset and shown to the user; for example, "" or "abc" becomes "300" before
        // saving.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
        {
            UpdateInterval = "300";
        }

        if (CreateTimelineFromCheckedCalendars())
        {
            return true;
        }
        else
        {
            // This is shown on any failure, including when no calendar is checked.
            ConnectionStatusVisible = true;
            return false;
        }
    }
}
