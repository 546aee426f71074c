/*
 * Checks that a new PluginHost registers the Exchange calendar's source type with its fetcher,
 * day-view loader, wizard and timeline, then the socket and custom-title retrievers in that order,
 * and one socket status provider. The assembly attribute below runs all test classes one at a
 * time. This matters because they share port 4646, environment variables and HttpClient's default
 * proxy.
 */
using Example;
using Plugins.CustomTitle;
using Plugins.Socket;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class PluginLoadingTests
{
    [Fact]
    public void LoadingThePluginsRegistersTheirSourceTypesRetrieversAndStatusProvider()
    {
        using var host = new PluginHost(TestData.NewFolder());

        const string exchange = ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        Assert.Contains(exchange, host.Sources.SourceTypes.Keys);
        Assert.IsType<ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarActivityFetcher>(host.Sources.ActivityFetchers[exchange]);
        Assert.IsType<ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarDayViewLoader>(host.Sources.DayViewLoaders[exchange]);
        Assert.IsType<ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineViewModel>(host.Sources.AddTimelineViewModelFactories[exchange]());
        Assert.IsType<ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarTimeline>(host.Timelines.Create(exchange, exchange));
        // The order matters: CustomTitleTests reads the custom-title answer at index 1.
        Assert.Collection(host.DocumentRetreivers, r => Assert.IsType<SocketDocumentRetreiver>(r), r => Assert.IsType<CustomTitleRetreiver>(r));
        Assert.IsType<SocketStatusProvider>(Assert.Single(host.StatusProviders));
    }
}
