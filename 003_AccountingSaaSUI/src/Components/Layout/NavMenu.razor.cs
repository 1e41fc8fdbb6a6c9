/*
 * Builds the application's navigation menu by hand as a render tree, with no Razor markup, in two
 * parts: a header bar and a collapsible side menu. The header holds brand markup, profile and
 * logout buttons shown only to signed-in users, and a toggler that flips `collapseNavMenu`. The
 * side menu is assembled from `AddSectionHeader` and `AddNavItem` calls, with `AuthorizeView`
 * wrappers that show the admin, owner or login entries by role or sign-in state. Every label comes
 * from `L.T`, and the component re-renders whenever `L` raises `OnLanguageChanged`, until
 * `Dispose` unsubscribes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace AccountingSaaS.UI.Components.Layout;

public class NavMenu : ComponentBase, IDisposable
{
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AccountingSaaS.UI.Services.LocalizationService L { get; set; } = null!;

    /// <summary>
    /// Added as a bare attribute on every element and inside every raw markup string, so the
    /// component's isolated CSS rules match the output.
    /// </summary>
    private const string CssScope = "b-yjax43dkz7";

    private const string BrandMarkup =
        "<a class=\"navbar-brand\" href draggable=\"false\" style=\"user-select: none;\" b-yjax43dkz7>\n            Telvoto\n        </a>\n        ";

    private const string ProfileIconMarkup =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" fill=\"currentColor\" viewBox=\"0 0 16 16\" b-yjax43dkz7>" +
        "<path d=\"M11 6a3 3 0 1 1-6 0 3 3 0 0 1 6 0\" b-yjax43dkz7></path>\n                            " +
        "<path fill-rule=\"evenodd\" d=\"M0 8a8 8 0 1 1 16 0A8 8 0 0 1 0 8m8-7a7 7 0 0 0-5.468 11.37C3.242 11.226 4.805 10 8 10s4.757 1.225 5.468 2.37A7 7 0 0 0 8 1\" b-yjax43dkz7></path></svg>";

    private const string LogoutIconMarkup =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" fill=\"currentColor\" viewBox=\"0 0 16 16\" b-yjax43dkz7>" +
        "<path fill-rule=\"evenodd\" d=\"M10 12.5a.5.5 0 0 1-.5.5h-8a.5.5 0 0 1-.5-.5v-9a.5.5 0 0 1 .5-.5h8a.5.5 0 0 1 .5.5v2a.5.5 0 0 0 1 0v-2A1.5 1.5 0 0 0 9.5 2h-8A1.5 1.5 0 0 0 0 3.5v9A1.5 1.5 0 0 0 1.5 14h8a1.5 1.5 0 0 0 1.5-1.5v-2a.5.5 0 0 0-1 0z\" b-yjax43dkz7></path>\n                            " +
        "<path fill-rule=\"evenodd\" d=\"M15.854 8.354a.5.5 0 0 0 0-.708l-3-3a.5.5 0 0 0-.708.708L14.293 7.5H5.5a.5.5 0 0 0 0 1h8.793l-2.147 2.146a.5.5 0 0 0 .708.708z\" b-yjax43dkz7></path></svg>";

    /// <summary>
    /// Starts true, so the side menu first renders with the "collapse" class.
    /// </summary>
    private bool collapseNavMenu = true;

    protected override void OnInitialized()
    {
        // Re-rendering on a language switch makes every `L.T` lookup below run again. Delegates
        // compare by target and method, so the matching `-=` in `Dispose` removes this handler
        // even though each cast creates a new delegate.
        L.OnLanguageChanged += (Action)StateHasChanged;
    }

    public void Dispose()
    {
        L.OnLanguageChanged -= (Action)StateHasChanged;
    }

    private void Logout()
    {
        // The redirect sits inside this check, so with any other provider a click does nothing at
        // all.
        if (AuthStateProvider is DesktopAuthenticationStateProvider desktopProvider)
        {
            desktopProvider.Logout();
            // With forceLoad false the router handles the move to the login page inside the
            // running app.
            Navigation.NavigateTo("/login", forceLoad: false);
        }
    }

    /// <summary>
    /// Yields null when expanded; null concatenates as empty text, so the side menu's class becomes
    /// " nav-scrollable" instead of "collapse nav-scrollable".
    /// </summary>
    private string? NavMenuCssClass => collapseNavMenu ? "collapse" : null;

    private void ToggleNavMenu()
    {
        collapseNavMenu = !collapseNavMenu;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position, not per frame emitted, so the diffing step
    /// can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Header bar
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "top-row navbar navbar-dark");
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid d-flex justify-content-between align-items-center");
        builder.AddAttribute(5, CssScope);
        builder.AddMarkupContent(6, BrandMarkup);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "header-actions");
        builder.AddAttribute(9, CssScope);
        builder.OpenComponent<AuthorizeView>(10);
        // The Authorized fragment renders only for signed-in users, so anonymous visitors see no
        // profile or logout buttons.
        builder.AddAttribute(11, "Authorized", (RenderFragment<AuthenticationState>)(context => actions =>
        {
            actions.OpenElement(12, "a");
            actions.AddAttribute(13, "href", "profile");
            actions.AddAttribute(14, "class", "header-btn");
            actions.AddAttribute(15, "title", L.T("nav.profile"));
            actions.AddAttribute(16, CssScope);
            actions.AddMarkupContent(17, ProfileIconMarkup);
            actions.CloseElement();
            actions.AddMarkupContent(18, "\n                    ");
            actions.OpenElement(19, "button");
            actions.AddAttribute(20, "class", "header-btn logout-btn");
            // Creating the callback with `this` as receiver makes the component re-render after
            // `Logout` runs.
            actions.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            actions.AddAttribute(22, "title", L.T("nav.logout"));
            actions.AddAttribute(23, CssScope);
            actions.AddMarkupContent(24, LogoutIconMarkup);
            actions.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "title", "Navigation menu");
        builder.AddAttribute(28, "class", "navbar-toggler");
        // Each click flips `collapseNavMenu`, and the re-render then recomputes `NavMenuCssClass`
        // for the side menu.
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
        builder.AddAttribute(30, CssScope);
        builder.AddMarkupContent(31, "<span class=\"navbar-toggler-icon\" b-yjax43dkz7></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n\n");

        // Side menu
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", NavMenuCssClass + " nav-scrollable");
        // A click anywhere inside the side menu, including on a link, also toggles it, so an
        // expanded menu collapses again after a choice.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
        builder.AddAttribute(36, CssScope);
        builder.OpenElement(37, "nav");
        builder.AddAttribute(38, "class", "flex-column");
        builder.AddAttribute(39, CssScope);

        AddSectionHeader(builder, 40, "bi-house", "nav.home");
        // The empty href is the base path; `matchAll` keeps this link from counting as active on
        // every page, which a prefix match on an empty path would do.
        AddNavItem(builder, 41, "", "bi-house-door-fill", "nav.dashboard", matchAll: true);
        AddNavItem(builder, 42, "announcements", "bi-megaphone-fill", "nav.announcements");

        AddSectionHeader(builder, 43, "bi-pencil-square", "nav.section.journal");
        AddNavItem(builder, 44, "transactions", "bi-list-check", "nav.transactions");
        AddNavItem(builder, 45, "spreadsheet-input", "bi-grid-3x3", "nav.spreadsheet");
        AddNavItem(builder, 46, "recurring-transactions", "bi-arrow-repeat", "nav.recurring");
        AddNavItem(builder, 47, "receipts", "bi-receipt", "nav.receipts");

        AddSectionHeader(builder, 48, "bi-building", "nav.section.assets");
        AddNavItem(builder, 49, "fixed-assets", "bi-building", "nav.fixed_assets");
        AddNavItem(builder, 50, "apportionment", "bi-calculator-fill", "nav.apportionment");

        AddSectionHeader(builder, 51, "bi-search", "nav.section.search");
        AddNavItem(builder, 52, "transaction-search", "bi-search", "nav.transaction_search");
        AddNavItem(builder, 53, "generation-history", "bi-clock-history", "nav.generation_history");

        AddSectionHeader(builder, 54, "bi-file-earmark-bar-graph", "nav.section.reports");
        // Exact matching stops "reports" from also lighting up while the user is on
        // "reports/blue-return".
        AddNavItem(builder, 55, "reports", "bi-file-earmark-bar-graph", "nav.reports", matchAll: true);
        AddNavItem(builder, 56, "reports/blue-return", "bi-file-earmark-text", "nav.blue_return");

        // Administration, visible to admins only
        builder.OpenComponent<AuthorizeView>(57);
        // The `ChildContent` below renders only for users in the role named here.
        builder.AddComponentParameter(58, "Roles", "Admin");
        builder.AddAttribute(59, "ChildContent", (RenderFragment<AuthenticationState>)(context => admin =>
        {
            // Numbering restarts at 0 because this fragment writes into its own builder. Each
            // helper also opens a region, so the 0, 1 and 2 here cannot clash.
            AddSectionHeader(admin, 0, "bi-shield-lock", "nav.section.admin");
            AddNavItem(admin, 1, "admin/users", "bi-people-fill", "nav.users");
            AddNavItem(admin, 2, "settings/data", "bi-database-fill", "nav.data_mgmt");
        }));
        builder.CloseComponent();

        // Settings, visible to owners only
        builder.OpenComponent<AuthorizeView>(60);
        // The role name is passed exactly as written.
        builder.AddComponentParameter(61, "Roles", "OWNER");
        builder.AddAttribute(62, "ChildContent", (RenderFragment<AuthenticationState>)(context => owner =>
        {
            AddSectionHeader(owner, 0, "bi-gear", "nav.section.settings");
            AddNavItem(owner, 1, "app-settings", "bi-sliders", "nav.app_settings");
            AddNavItem(owner, 2, "team", "bi-people-fill", "nav.team");
        }));
        builder.CloseComponent();

        // Login link for anonymous users
        builder.OpenComponent<AuthorizeView>(63);
        // `NotAuthorized` renders only when no user is signed in, so the login link vanishes after
        // sign-in.
        builder.AddAttribute(64, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => anonymous =>
        {
            // The extra "mt-3" class gives the lone login entry space above it.
            AddNavItem(anonymous, 0, "login", "bi-box-arrow-in-right", "nav.login", itemClass: "nav-item px-3 mt-3");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Opening a region under the caller's sequence number gives the inner frames their own
    /// numbering, 0 to 4, so several headers in one builder do not collide.
    /// </summary>
    private void AddSectionHeader(RenderTreeBuilder builder, int sequence, string icon, string textKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-section-header");
        builder.AddAttribute(2, CssScope);
        // `icon` is placed straight into raw markup, so it must be a plain class name. Every call
        // here passes a constant.
        builder.AddMarkupContent(3, $"<span class=\"bi {icon}\" {CssScope}></span> ");
        // `AddContent` writes the translated label as escaped text rather than markup.
        builder.AddContent(4, L.T(textKey));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a div of `itemClass` that wraps a `NavLink` with an icon and a translated label,
    /// inside its own region like `AddSectionHeader`.
    /// </summary>
    private void AddNavItem(RenderTreeBuilder builder, int sequence, string href, string icon, string textKey,
        bool matchAll = false, string itemClass = "nav-item px-3")
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", itemClass);
        builder.AddAttribute(2, CssScope);
        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", "nav-link");
        builder.AddComponentParameter(5, "href", href);
        // When this is omitted, `NavLink` keeps its default prefix matching. Sequence 6 stays
        // reserved either way, so the frames that follow keep stable numbers.
        if (matchAll)
            builder.AddComponentParameter(6, "Match", NavLinkMatch.All);
        // The lambda captures `icon` and `textKey`. It runs when `NavLink` renders its content, so
        // `L.T` is read at that time, after any language change.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(8, $"<span class=\"bi {icon}\" aria-hidden=\"true\" {CssScope}></span> ");
            content.AddContent(9, L.T(textKey));
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
