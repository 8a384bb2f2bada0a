// Stand-in for src/Cytezo/App/wwwroot/index.html, the page the Photino window loads: the same stylesheet
// and script of the app, with the server's Blazor script in place of the WebView one, and the
// app's root component rendered interactively (without prerendering, as in the window).
using CyteZo.App;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CyteZo.BrowserHost;

[Route("/")]
public class HostPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n<html lang=\"de\"><head><meta charset=\"utf-8\" />"
            + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" /><title>CyteZo</title>"
            + "<base href=\"/\" /><link href=\"css/app.css\" rel=\"stylesheet\" /></head><body>");
        builder.OpenComponent<AppShell>(1);
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "<script src=\"js/app.js\"></script><script src=\"_framework/blazor.web.js\"></script></body></html>");
    }
}
