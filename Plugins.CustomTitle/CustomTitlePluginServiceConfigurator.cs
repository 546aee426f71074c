/*
 * Registers the plugin's services: one jump-list retriever, and one CustomTitleRetreiver built
 * from the plugin's assembly and content directories together with that retriever.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var retriever = new JumpListRecentFileRetriever();
            services.AddSingleton(retriever);
            CustomTitleRetreiver customTitleRetreiver = new(_pluginContext.AssemblyDir, _pluginContext.ContentDir,
                retriever);
            // The same instance is registered under the interface and under its concrete type, so
            // both resolve to the object that the plugin later disposes.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(customTitleRetreiver);
        }
    }
}
