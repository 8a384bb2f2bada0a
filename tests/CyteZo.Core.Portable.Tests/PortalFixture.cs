using CyteZo.Portal;
using Microsoft.AspNetCore.Builder;

namespace CyteZo.Core.Portable.Tests;

/// <summary>The portal stand-in on a free loopback port, named to the client by CYTEZO_PORTAL_URL.</summary>
public sealed class PortalFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        _app = PortalApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("CYTEZO_PORTAL_URL", _app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("CYTEZO_PORTAL_URL", null);
        await _app!.DisposeAsync();
    }
}
