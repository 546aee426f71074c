/*
 * Registers the Google Calendar timeline with the host; all of the work happens in the
 * constructor. It registers a timeline type that allows multiple instances, plus factories for the
 * timeline and its Activity entities. It then registers a source type along with its add-timeline
 * view model factory, activity fetcher and day view loader. Both registries are keyed by one
 * type-name string.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// The source and timeline type names hold the same value, so one string keys both
        /// registries.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        /// <summary>
        /// This is a translation key, not display text; the translator turns it into the localized
        /// name for both the timeline type and the source type.
        /// </summary>
        private const string Name = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // This one timelineType instance is both registered and captured by the factory below,
            // so every timeline the factory creates refers to it.
            var timelineType =
                new TimelineType(
                        pluginContext.Spec,
                        TimelineTypeName,
                        getLocalizedGenericDisplayName: () => translator.GetTranslation(Name))
                    .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // The created timeline takes its display name from the timeline type's default.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(
                TimelineTypeName,
                () => new GoogleCalendarTimeline(
                    timelineType,
                    TimelineTypeName,
                    TimelineTypeName,
                    (timeline) => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimelineEntityFactory<Activity>(TimelineTypeName, () => new Activity());

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                        SourceTypeName,
                        getLocalizedDisplayName: () => translator.GetTranslation(Name),
                        sortingPriority: 1009)
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);

            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        }
    }
}
