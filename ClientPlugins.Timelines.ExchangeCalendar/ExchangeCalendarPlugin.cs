/*
 * Wires the Exchange calendar source into the host at construction, using only injected services.
 * It registers a timeline type that allows several instances, plus factories for
 * ExchangeCalendarTimeline and its SingleGroupActivity entries. It also registers a source type
 * with a localized name and description, a help topic and an icon. It then attaches the
 * add-timeline view model factory, the activity fetcher and the day view loader under the same
 * source type name.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{    
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string PluginNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader, 
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The generic display name is fetched from the translator whenever the delegate is
            // invoked, not once at registration.
            var timelineType =
                new TimelineType(
                        pluginContext.Spec,
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                        getLocalizedGenericDisplayName: () => translator.GetTranslation("Timelines.Activities.ExchangeCalendar.TimelineName"))
                    .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Every created timeline captures the registered timelineType instance and gets the
            // type name for both name arguments; its default display name comes from that type.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    (timeline) => timeline.TimelineType.GetDefaultDisplayName()));
    
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName, 
                () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                        ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                        getLocalizedDisplayName: () => translator.GetTranslation("Timelines.Activities.ExchangeCalendar.ExchangeCalendarSourceName"),
                        sortingPriority: 1008)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("/Images/SourceTypes/ExchangeCalendar/exchange-calendar-32.png")
                    .WithGetDescription(() => translator.GetTranslation("Timelines.Activities.ExchangeCalendar.ExchangeCalendarSourceDescription")));

            // The delegate itself is registered, so view models are created only when the registry
            // invokes it.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);

            // The fetcher and loader registered here are the instances injected into this
            // constructor, keyed by the source type name.
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
        }
    }
}
