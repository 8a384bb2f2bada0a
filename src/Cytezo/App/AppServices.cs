using CyteZo.App.Localization;
using CyteZo.App.Services;
using CyteZo.Core.Platform;
using CyteZo.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CyteZo.App;

/// <summary>
/// The services the components inject, registered once for the whole window. Program calls this,
/// and so does every host that stands in for the window.
/// </summary>
public static class AppServices
{
    public static IServiceCollection AddCyteZoServices(this IServiceCollection services)
    {
        // The language the configuration keeps.
        services.AddSingleton(sp =>
        {
            var loc = new Localizer();
            loc.SetCulture(sp.GetRequiredService<ConfigurationManager>().Config.Locale);
            return loc;
        });
        services.AddSingleton<ScanService>();
        services.AddSingleton<ElevationService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<IVolumeProvider, DefaultVolumeProvider>();
        services.AddSingleton<BackgroundServiceController>();
        // Config migration needs to know where the installed Windows service reads its settings.
        services.AddSingleton(sp => new ConfigurationManager(null, sp.GetRequiredService<BackgroundServiceController>().GetConfigLocation()));
        services.AddSingleton<CyteZoApiClient>();
        services.AddSingleton<MetricSyncService>();
        return services;
    }
}
