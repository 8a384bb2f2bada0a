using CyteZo.App.Localization;
using CyteZo.App.Services;
using CyteZo.Core.Platform;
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
        services.AddSingleton<Localizer>();
        services.AddSingleton<ScanService>();
        services.AddSingleton<ElevationService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<IVolumeProvider, DefaultVolumeProvider>();
        return services;
    }
}
