/*
 * Lays out every page inside an error boundary: a sidebar with the navigation menu, then a main
 * area holding the sync indicator, an optional subscription banner, the page body and a CSV error
 * toast. On initialization it loads localization, attempts license verification, then asks the
 * subscription service for the plan status. From that status it sets the fields that decide the
 * banner and whether the page body is replaced by an access-restricted notice. The render output
 * reads showSubBanner, bannerClass, bannerText and isAccessLocked, so they must be set before the
 * render that should show them. The theme is set up only after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AccountingSaaS.UI.Components.Layout;
using AccountingSaaS.UI.Components.Shared;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    [Inject] private CloudBackupService CloudService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private SubscriptionService SubscriptionService { get; set; } = default!;
    [Inject] private LicenseService LicenseService { get; set; } = default!;
    [Inject] private LocalizationService Localization { get; set; } = default!;
    [Inject] private ThemeService ThemeService { get; set; } = default!;

    /// <summary>
    /// Set only by RefreshSubscriptionBannerAsync. showSubBanner, bannerText and bannerClass
    /// control the strip above the content, while isAccessLocked swaps the page body for a
    /// restricted notice.
    /// </summary>
    private bool showSubBanner;
    private bool isAccessLocked;
    private string bannerText = "";
    private string bannerClass = "alert-warning";

    /// <summary>
    /// The sequence numbers given to the builder identify each frame's position for Blazor's
    /// diffing, so each must stay unique and constant for its place in the tree; reusing or
    /// reordering them can make updates match the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Any exception thrown while rendering the child content below is caught here, and
        // ErrorContent is rendered in place of the layout.
        __builder.OpenComponent<ErrorBoundary>(0);
        __builder.AddAttribute(1, "ChildContent", new RenderFragment(__builder2 =>
        {
            __builder2.OpenElement(2, "div");
            __builder2.AddAttribute(3, "class", "page");
            __builder2.AddAttribute(4, "b-m0qqhfqbe4");
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", "sidebar");
            __builder2.AddAttribute(7, "b-m0qqhfqbe4");
            __builder2.OpenComponent<NavMenu>(8);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(9, "\r\n\r\n            ");
            __builder2.OpenElement(10, "main");
            __builder2.AddAttribute(11, "b-m0qqhfqbe4");

            // Sync Indicator
            __builder2.OpenComponent<SyncIndicator>(12);
            __builder2.CloseComponent();

            if (showSubBanner)
            {
                __builder2.OpenElement(13, "div");
                // bannerClass picks the Bootstrap alert colour: danger when access is denied,
                // warning for a trial near its end, and info for an active plan near renewal.
                __builder2.AddAttribute(14, "class", "alert " + bannerClass + " mb-0 rounded-0 py-2 px-4 d-flex justify-content-between align-items-center");
                __builder2.AddAttribute(15, "role", "status");
                __builder2.AddAttribute(16, "b-m0qqhfqbe4");
                __builder2.OpenElement(17, "span");
                __builder2.AddAttribute(18, "class", "small");
                __builder2.AddAttribute(19, "b-m0qqhfqbe4");
                __builder2.AddContent(20, bannerText);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(21, "\r\n                        ");
                __builder2.OpenElement(22, "a");
                __builder2.AddAttribute(23, "class", "btn btn-sm btn-light");
                __builder2.AddAttribute(24, "href", "profile");
                __builder2.AddAttribute(25, "b-m0qqhfqbe4");
                __builder2.AddContent(26, Localization.T("layout.view_plan"));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(27, "article");
            __builder2.AddAttribute(28, "class", "content px-4");
            __builder2.AddAttribute(29, "b-m0qqhfqbe4");
            // When locked, Body is not rendered, so the current page is replaced entirely by the
            // notice and its link to the profile page.
            if (isAccessLocked)
            {
                __builder2.OpenElement(30, "div");
                __builder2.AddAttribute(31, "class", "alert alert-danger mt-3");
                __builder2.AddAttribute(32, "role", "alert");
                __builder2.AddAttribute(33, "b-m0qqhfqbe4");
                __builder2.OpenElement(34, "h5");
                __builder2.AddAttribute(35, "class", "alert-heading");
                __builder2.AddAttribute(36, "b-m0qqhfqbe4");
                __builder2.AddContent(37, Localization.T("layout.access_restricted"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(38, "\r\n                            ");
                __builder2.OpenElement(39, "p");
                __builder2.AddAttribute(40, "class", "mb-2");
                __builder2.AddAttribute(41, "b-m0qqhfqbe4");
                // The lock branch fills bannerText from the status message or a localized text, so
                // this fallback applies only if that text is empty.
                __builder2.AddContent(42, bannerText.Length > 0 ? bannerText : Localization.T("layout.plan_expired"));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(43, "\r\n                            ");
                __builder2.OpenElement(44, "a");
                __builder2.AddAttribute(45, "class", "btn btn-primary btn-sm");
                __builder2.AddAttribute(46, "href", "profile");
                __builder2.AddAttribute(47, "b-m0qqhfqbe4");
                __builder2.AddContent(48, Localization.T("layout.view_plan_profile"));
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else
            {
                __builder2.AddContent(49, Body);
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(50, "\r\n        \r\n        ");
            __builder2.OpenComponent<CsvErrorToast>(51);
            __builder2.CloseComponent();
        }));
        // Shows the exception's message and stack trace in place of the whole layout, navigation
        // menu included.
        __builder.AddAttribute(52, "ErrorContent", ((RenderFragment<Exception>)((context) => (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(53, "div");
            __builder2.AddAttribute(54, "class", "alert alert-danger");
            __builder2.AddAttribute(55, "role", "alert");
            __builder2.AddAttribute(56, "b-m0qqhfqbe4");
            __builder2.OpenElement(57, "h4");
            __builder2.AddAttribute(58, "class", "alert-heading");
            __builder2.AddAttribute(59, "b-m0qqhfqbe4");
            __builder2.AddContent(60, Localization.T("layout.critical_error"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(61, "\r\n            ");
            __builder2.OpenElement(62, "p");
            __builder2.AddAttribute(63, "b-m0qqhfqbe4");
            __builder2.AddContent(64, context.Message);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(65, "\r\n            <hr b-m0qqhfqbe4>\r\n            ");
            __builder2.OpenElement(66, "pre");
            __builder2.AddAttribute(67, "class", "mb-0");
            __builder2.AddAttribute(68, "style", "white-space: pre-wrap;");
            __builder2.AddAttribute(69, "b-m0qqhfqbe4");
            __builder2.AddContent(70, context.StackTrace);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }))));
        __builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Localization is awaited first because the banner texts built afterward call
        // Localization.T.
        await Localization.InitializeAsync();

        // Any exception from license verification is ignored, so initialization still continues to
        // the subscription check.
        try
        {
            await LicenseService.EnsureVerifiedAsync();
        }
        catch
        {
        }

        await RefreshSubscriptionBannerAsync();
    }

    /// <summary>
    /// Theme initialization runs once, after the first render, rather than during
    /// OnInitializedAsync.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await ThemeService.InitializeAsync();
        }
    }

    /// <summary>
    /// The checks run in a fixed order, and the first match wins: denied access, then a trial with
    /// 7 or fewer days, then an active plan with 1 to 7 days; otherwise the banner is hidden. A
    /// failed status call or any exception clears both the banner and the lock rather than blocking
    /// the user. Here it is called only from OnInitializedAsync, so the result reflects the URL at
    /// that moment.
    /// </summary>
    private async Task RefreshSubscriptionBannerAsync()
    {
        try
        {
            var status = await SubscriptionService.GetStatusAsync(false);
            if (!status.Success)
            {
                showSubBanner = false;
                isAccessLocked = false;
                return;
            }

            // For example, a URI ending in /Profile/ becomes /profile. The site root becomes an
            // empty string after trimming, which is why both the empty string and the slash are
            // listed below.
            var path = new Uri(Navigation.Uri).AbsolutePath.TrimEnd('/').ToLowerInvariant();
            var isBillingSurface =
                path is "" or "/" or "/profile" or "/login" or "/register" or "/activation";

            if (!status.CanAccess)
            {
                showSubBanner = true;
                bannerClass = "alert-danger";
                bannerText = status.Message.Length > 0 ? status.Message : Localization.T("layout.plan_expired_monthly");
                // On these pages the red banner still shows but the body stays usable, so users
                // can log in, register, activate or reach their plan.
                isAccessLocked = !isBillingSurface;
                return;
            }

            // A trial with 7 days or fewer matches here, including zero or negative counts; for
            // example, 0 days gives a warning banner. The status strings must match exactly, in
            // upper case.
            if (status.Status == "TRIAL" && status.DaysRemaining is <= 7)
            {
                showSubBanner = true;
                bannerClass = "alert-warning";
                bannerText = Localization.T("layout.trial_remaining", status.DaysRemaining);
                isAccessLocked = false;
                return;
            }

            // Unlike the trial check, an active plan needs at least one day left. With 3 days an
            // info banner shows; with 0 days the check falls through and the banner is hidden.
            if (status.DaysRemaining is > 0 and <= 7 && status.Status == "ACTIVE")
            {
                showSubBanner = true;
                bannerClass = "alert-info";
                bannerText = Localization.T("layout.plan_days_remaining", status.DaysRemaining);
                isAccessLocked = false;
                return;
            }

            showSubBanner = false;
            isAccessLocked = false;
        }
        catch
        {
            showSubBanner = false;
            isAccessLocked = false;
        }
    }

    private async Task ToggleTheme()
    {
        await ThemeService.ToggleThemeAsync();
    }
}
