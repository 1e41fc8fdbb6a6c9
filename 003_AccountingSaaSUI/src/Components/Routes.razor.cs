/*
 * Wraps the app's routing in an ErrorBoundary, cascades authentication state to the Router, and
 * renders each matched page through AuthorizeRouteView with MainLayout as the default layout. When
 * authorization for a route fails, a signed-in user sees a localized no-permission card with links
 * home and to the login page, while an anonymous user is handed to RedirectToLogin.
 * FocusOnNavigate follows the route view and moves focus to the page's first h1.
 * ViewportAspectGuard renders beside the cascade inside the boundary. Any exception the boundary
 * catches replaces everything with its message and stack trace.
 */
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using AccountingSaaS.UI.Components.Layout;
using AccountingSaaS.UI.Components.Shared;

namespace AccountingSaaS.UI.Components;

public class Routes : ComponentBase
{
    /// <summary>
    /// Supplies every text in the denial card through L.T(key).
    /// </summary>
    [Inject] private LocalizationService L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The boundary only catches exceptions thrown while rendering its ChildContent; when one
        // is caught, ErrorContent is rendered in place of the whole tree below.
        builder.OpenComponent<ErrorBoundary>(0);
        // Each call site keeps its own literal sequence number so the renderer can match frames
        // between renders; replacing them with computed values would break diffing.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(boundary =>
        {
            // Must enclose the Router so that AuthorizeRouteView and the NotAuthorized fragment
            // receive the current AuthenticationState.
            boundary.OpenComponent<CascadingAuthenticationState>(2);
            boundary.AddAttribute(3, "ChildContent", (RenderFragment)(cascade =>
            {
                cascade.OpenComponent<Router>(4);
                // The Router looks in this assembly for routable page components.
                cascade.AddComponentParameter(5, "AppAssembly", typeof(Routes).Assembly);
                // The outer lambda receives the matched RouteData; the inner one receives the
                // builder that renders it.
                cascade.AddAttribute(6, "Found", (RenderFragment<RouteData>)(routeData => found =>
                {
                    found.OpenComponent<AuthorizeRouteView>(7);
                    found.AddComponentParameter(8, "RouteData", routeData);
                    found.AddComponentParameter(9, "DefaultLayout", typeof(MainLayout));
                    // Runs only when authorization for the matched route fails; state is the
                    // authentication state at that moment.
                    found.AddAttribute(10, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => denied =>
                    {
                        // A null Identity counts as not authenticated. For example, a signed-in
                        // user without the required rights gets the card, and an anonymous visitor
                        // is redirected.
                        if (state.User.Identity?.IsAuthenticated ?? false)
                        {
                            // The outer div and the card div are closed by the last two
                            // CloseElement calls in this branch; each OpenElement must be balanced
                            // or the tree is malformed.
                            denied.OpenElement(11, "div");
                            denied.AddAttribute(12, "class", "d-flex flex-column align-items-center justify-content-center vh-100 bg-light");
                            denied.OpenElement(13, "div");
                            denied.AddAttribute(14, "class", "card shadow-sm p-4 text-center");
                            denied.AddAttribute(15, "style", "max-width: 500px;");
                            denied.AddMarkupContent(16, "<div class=\"display-1 text-danger mb-3\"><i class=\"bi bi-shield-lock-fill\"></i></div>\r\n                                        ");

                            denied.OpenElement(17, "h2");
                            denied.AddAttribute(18, "class", "text-danger mb-3");
                            denied.AddContent(19, L.T("routes.no_permission"));
                            denied.CloseElement();
                            denied.AddMarkupContent(20, "\r\n                                        ");

                            denied.OpenElement(21, "p");
                            denied.AddAttribute(22, "class", "text-muted mb-4");
                            denied.AddContent(23, L.T("routes.need_permission"));
                            denied.AddMarkupContent(24, "<br>\r\n                                            ");
                            denied.AddContent(25, L.T("routes.ask_admin"));
                            denied.CloseElement();
                            denied.AddMarkupContent(26, "\r\n                                        ");

                            denied.OpenElement(27, "div");
                            denied.OpenElement(28, "a");
                            // "/" is absolute, while "login" is resolved against the document's
                            // base href.
                            denied.AddAttribute(29, "href", "/");
                            denied.AddAttribute(30, "class", "btn btn-primary");
                            denied.AddContent(31, L.T("routes.home"));
                            denied.CloseElement();
                            denied.AddMarkupContent(32, "\r\n                                            ");
                            denied.OpenElement(33, "a");
                            denied.AddAttribute(34, "href", "login");
                            denied.AddAttribute(35, "class", "btn btn-outline-secondary ms-2");
                            denied.AddContent(36, L.T("routes.login_other"));
                            denied.CloseElement();
                            denied.CloseElement();

                            denied.CloseElement();
                            denied.CloseElement();
                        }
                        else
                        {
                            // Anonymous users never see the card; the redirect component handles
                            // them.
                            denied.OpenComponent<RedirectToLogin>(37);
                            denied.CloseComponent();
                        }
                    }));
                    found.CloseComponent();
                    found.AddMarkupContent(38, "\r\n                    ");
                    // Placed after the route view so it runs for each navigation and focuses the
                    // first element matching the "h1" selector.
                    found.OpenComponent<FocusOnNavigate>(39);
                    found.AddComponentParameter(40, "RouteData", routeData);
                    found.AddComponentParameter(41, "Selector", "h1");
                    found.CloseComponent();
                }));
                cascade.CloseComponent();
            }));
            boundary.CloseComponent();
            boundary.AddMarkupContent(42, "\r\n        ");
            // A sibling of CascadingAuthenticationState rather than a child, so it does not
            // receive the cascaded authentication state, but it still renders on every route.
            boundary.OpenComponent<ViewportAspectGuard>(43);
            boundary.CloseComponent();
        }));
        // The fragment receives the caught exception and prints its Message and StackTrace
        // directly on the page.
        builder.AddAttribute(44, "ErrorContent", (RenderFragment<Exception>)(error => failed =>
        {
            failed.OpenElement(45, "div");
            failed.AddAttribute(46, "style", "color:red; padding:20px;");
            failed.AddMarkupContent(47, "<h1>Critical Error in Routes</h1>\r\n            ");
            failed.OpenElement(48, "p");
            failed.AddContent(49, error.Message);
            failed.CloseElement();
            failed.AddMarkupContent(50, "\r\n            ");
            failed.OpenElement(51, "pre");
            failed.AddContent(52, error.StackTrace);
            failed.CloseElement();
            failed.CloseElement();
        }));
        builder.CloseComponent();
    }
}
