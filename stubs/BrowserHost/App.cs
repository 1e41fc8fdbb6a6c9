// Stand-in for the WPF window and its WebView2 on this machine: the page that the desktop's wwwroot/index.html is
// there, with the same scripts and styles, rendering the UI's Routes interactively on the server.
using AccountingSaaS.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrowserHost;

/// <summary>
/// Root component of every page. Prerendering is off, so the start-up work of the program's services runs once, in
/// the interactive circuit, as in the desktop's web view.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, """
            <!DOCTYPE html>
            <html lang="ja">
            <head>
                <meta charset="utf-8" />
                <meta name="viewport" content="width=device-width, initial-scale=1.0" />
                <title>AccountingSaaS</title>
                <base href="/" />
                <link rel="stylesheet" href="_content/AccountingSaaS.UI/lib/bootstrap/css/bootstrap.min.css" />
                <link rel="stylesheet" href="_content/AccountingSaaS.UI/lib/bootstrap-icons/font/bootstrap-icons.min.css" />
                <link rel="stylesheet" href="_content/AccountingSaaS.UI/css/app.css" />
            </head>
            <body>
            """);
        builder.OpenComponent<Routes>(1);
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(2, """
                <script src="_content/AccountingSaaS.UI/lib/chart.js/chart.umd.js"></script>
                <script src="_content/AccountingSaaS.UI/lib/bootstrap/js/bootstrap.bundle.min.js"></script>
                <script src="_content/AccountingSaaS.UI/js/app.js"></script>
                <script src="_framework/blazor.web.js"></script>
            </body>
            </html>
            """);
    }
}

/// <summary>
/// Gives every page address an endpoint that renders <see cref="App"/>; the interactive Router inside Routes then
/// picks the UI's page for the address, so the UI's pages themselves are not mapped as endpoints here.
/// </summary>
[Route("/{*path:nonfile}")]
public class PageEndpoint : ComponentBase
{
}
