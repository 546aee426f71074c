/*
 * Registers the plugin's services with the dependency container. The add-timeline view model is
 * transient, so each resolve gets a new instance. The other services are singletons.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        // This instance is built immediately from the plugin's content directory rather than on
        // first resolve.
        services.AddSingleton(new GoogleCalendarService(this.pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
    }
}
