/*
 * Registers the plugin's services. The add-timeline view model is transient, so each request gets
 * a new one. The fetcher, the loader and the Office 365 authentication, credentials and calendar
 * services are singletons shared by all consumers.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
			services.AddSingleton<ExchangeCalendarActivityFetcher>();
			services.AddSingleton<ExchangeCalendarDayViewLoader>();
			services.AddSingleton<Office365Authentication>();
			services.AddSingleton<Office365Credentials>();
			services.AddSingleton<Office365CalendarService>();
		}
    }
}
