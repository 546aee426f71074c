/*
 * Registers the Outlook calendar timeline type and source type with the host when the plugin is
 * constructed. It wires translated names, a timeline factory, an activity entity factory, the
 * add-timeline view model factory, the activity fetcher and the day view loader. All registration
 * happens in the constructor, using dependencies the host injects. One shared type name string
 * keys every registration.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // The display name is supplied as a lambda, so the translation is looked up each time the
        // name is requested rather than once here.
        var timelineType =
            new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    getLocalizedGenericDisplayName: () => translator.GetTranslation(NameTranslationKey))
                .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);

        timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(
            TimelineTypeName,
            () => new OutlookCalendarTimeline(
                timelineType,
                TimelineTypeName,
                TimelineTypeName,
                (timeline) => timeline.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimelineEntityFactory<Activity>(TimelineTypeName, () => new Activity());

        sourceTypeRegistry.RegisterSourceType(
            new SourceType(
                    SourceTypeName,
                    getLocalizedDisplayName: () => translator.GetTranslation(NameTranslationKey),
                    sortingPriority: 1010)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

        // A Func is passed instead of an instance, so each call can yield a fresh view model,
        // which matches its transient registration.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
    }
}
