/*
 * Renders the signed-in user's settings page and saves it back: language and theme take effect as
 * soon as they change, while the profile, consumption-tax and e-Tax fields are only held in
 * component fields until the save button is pressed. OnInitializedAsync must run first: it
 * subscribes to the localization and theme change events, loads the saved language and reads the
 * user row into the form fields through a short-lived DbContext scope. BuildRenderTree draws the
 * form from those fields, and its change binders write edits back into them. SaveSettings loads
 * the same user again in a new scope, copies every field onto it, commits, and shows a success or
 * error alert. Dispose removes both event subscriptions.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// The user id read in OnInitializedAsync comes from the NameIdentifier claim of the current
/// authentication state, so the page relies on an authenticated principal.
/// </summary>
[Authorize]
[Route("/app-settings")]
public class AppSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Only used after a successful save, to signal a refresh under the "settings" key.
    /// </summary>
    [Inject] private UiDataRefreshService DataRefresh { get; set; } = default!;
    [Inject] private UserSettingsService UserSettingsService { get; set; } = default!;
    /// <summary>
    /// Serves two roles: L.T looks up every localized label, and its OnLanguageChanged event
    /// re-renders this page after a language switch.
    /// </summary>
    [Inject] private LocalizationService L { get; set; } = default!;
    [Inject] private ThemeService ThemeService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    /// <summary>
    /// Each database access creates its own scope and ApplicationDbContext, so a context lives only
    /// for one load or one save call rather than for the whole life of the component.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private UserManager<ApplicationUser> UserManager { get; set; } = default!;

    /// <summary>
    /// Set only when OnInitializedAsync finds the user row. While it is null, SaveSettings refuses
    /// to save. After load its Id is the key used to fetch the row again, because the context it
    /// came from has already been disposed.
    /// </summary>
    private ApplicationUser? user;
    /// <summary>
    /// Form copies of the user's profile columns. A null column is loaded as "", and SaveSettings
    /// writes these strings back unchanged, so a column that was null and left untouched is saved
    /// as an empty string.
    /// </summary>
    private string fullName = "";
    private string tradeName = "";
    private string address = "";
    private string phoneNumber = "";
    private string invoiceRegistrationNumber = "";
    private string taxpayerIdentificationNumber = "";
    private string taxOfficeCode = "";
    private string taxOfficeName = "";
    /// <summary>
    /// Also decides whether the simplified-tax switch is rendered at all.
    /// </summary>
    private bool isTaxablePerson = false;
    private bool isSimplifiedTax = false;
    /// <summary>
    /// Holds "ja" only until OnInitializedAsync replaces it with the language from the loaded user
    /// settings.
    /// </summary>
    private string selectedLanguage = "ja";
    /// <summary>
    /// Copied from ThemeService once at initialization, then changed only through ChangeTheme.
    /// </summary>
    private bool isDarkMode = false;
    /// <summary>
    /// A non-null value renders a dismissible alert, and setting it back to null removes the alert
    /// on the next render.
    /// </summary>
    private string? successMessage;
    private string? errorMessage;

    /// <summary>
    /// Builds the page by hand. Each sequence number is a fixed literal tied to its call site. The
    /// renderer matches frames between renders by these numbers, so they must stay constant rather
    /// than be computed, and a newly added call needs its own number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle gets its text through a ChildContent fragment, so the tab title follows the
        // current language like the heading below.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, L.T("settings.title"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "h3");
        builder.AddMarkupContent(5, "<i class=\"bi bi-gear me-2\"></i>");
        builder.AddContent(6, L.T("settings.title"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n\n");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "row");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-lg-8");

        // Closing the alert sets successMessage to null. The EventCallback then re-renders this
        // component and the alert disappears.
        if (successMessage != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "alert alert-success alert-dismissible fade show");
            builder.AddContent(14, successMessage);
            builder.AddMarkupContent(15, "\n                ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "btn-close");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { successMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Same pattern as the success alert. It is cleared by its close button, by a successful
        // save, or replaced by a later error.
        if (errorMessage != null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "alert alert-danger alert-dismissible fade show");
            builder.AddContent(22, errorMessage);
            builder.AddMarkupContent(23, "\n                ");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "btn-close");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { errorMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Language card
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card mb-4");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card-header");
        builder.AddMarkupContent(32, "<i class=\"bi bi-translate me-2\"></i>");
        builder.AddContent(33, L.T("settings.language"));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n            ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "card-body");
        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "form-label");
        builder.AddAttribute(39, "for", "languageSelect");
        builder.AddContent(40, L.T("settings.language"));
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n                ");
        // Selecting a language applies it at once through L.SetLanguageAsync. It is not part of
        // the form that SaveSettings writes.
        builder.OpenElement(42, "select");
        builder.AddAttribute(43, "id", "languageSelect");
        builder.AddAttribute(44, "class", "form-select");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(selectedLanguage));
        // The binder converts the selected option's string, stores it in selectedLanguage, and
        // only then awaits OnLanguageChanged, so the service always receives the new value.
        builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            selectedLanguage = value;
            await OnLanguageChanged();
        }, selectedLanguage));
        // Tells the renderer that this handler updates the value attribute, which keeps the
        // rendered selection in step with selectedLanguage after the event.
        builder.SetUpdatesAttributeName("value");
        // One option per supported language. Sequence numbers 47 to 49 repeat on every pass of the
        // loop, which is allowed because they belong to the same call sites.
        foreach (var language in LocalizationResources.SupportedLanguages)
        {
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", language);
            builder.AddContent(49, LocalizationResources.GetLanguageDisplayName(language));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n                ");
        builder.OpenElement(51, "small");
        builder.AddAttribute(52, "class", "text-muted d-block mt-2");
        builder.AddContent(53, L.T("settings.language_desc"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n\n        ");

        // Theme card
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "card mb-4");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "card-header");
        builder.AddMarkupContent(59, "<i class=\"bi bi-palette me-2\"></i>");
        builder.AddContent(60, L.T("settings.theme"));
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n            ");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "card-body");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "form-check");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "class", "form-check-input");
        builder.AddAttribute(68, "type", "radio");
        builder.AddAttribute(69, "name", "themeOptions");
        builder.AddAttribute(70, "id", "lightTheme");
        // Both radios share the name themeOptions, so the browser keeps just one of them checked.
        // The checked states come from isDarkMode and its negation.
        builder.AddAttribute(71, "checked", !isDarkMode);
        // The ChangeEventArgs is ignored. Each radio passes its fixed choice, false here and true
        // for the dark radio.
        builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ChangeTheme(false)));
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n                    ");
        builder.OpenElement(74, "label");
        builder.AddAttribute(75, "class", "form-check-label");
        builder.AddAttribute(76, "for", "lightTheme");
        builder.AddMarkupContent(77, "<i class=\"bi bi-sun me-1\"></i>");
        builder.AddContent(78, L.T("settings.light"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n                ");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "form-check");
        builder.OpenElement(82, "input");
        builder.AddAttribute(83, "class", "form-check-input");
        builder.AddAttribute(84, "type", "radio");
        builder.AddAttribute(85, "name", "themeOptions");
        builder.AddAttribute(86, "id", "darkTheme");
        builder.AddAttribute(87, "checked", isDarkMode);
        builder.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ChangeTheme(true)));
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n                    ");
        builder.OpenElement(90, "label");
        builder.AddAttribute(91, "class", "form-check-label");
        builder.AddAttribute(92, "for", "darkTheme");
        builder.AddMarkupContent(93, "<i class=\"bi bi-moon-stars me-1\"></i>");
        builder.AddContent(94, L.T("settings.dark"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n\n        ");

        // Tax filing profile card
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "card mb-4");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "card-header");
        builder.AddMarkupContent(100, "<i class=\"bi bi-file-earmark-text me-2\"></i>");
        builder.AddContent(101, L.T("settings.tax_filing"));
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n            ");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "card-body");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "row");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "col-md-6 mb-3");
        builder.OpenElement(109, "label");
        builder.AddAttribute(110, "class", "form-label");
        builder.AddContent(111, L.T("settings.full_name"));
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n                        ");
        // Text inputs use onchange, so a field's value reaches its backing field when the browser
        // fires change, typically on blur after an edit, not on each keystroke.
        builder.OpenElement(113, "input");
        builder.AddAttribute(114, "class", "form-control");
        builder.AddAttribute(115, "placeholder", L.T("settings.placeholder_name"));
        builder.AddAttribute(116, "value", BindConverter.FormatValue(fullName));
        builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => fullName = value, fullName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n                        ");
        builder.OpenElement(119, "small");
        builder.AddAttribute(120, "class", "text-muted");
        builder.AddContent(121, L.T("settings.full_name_hint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n                    ");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "col-md-6 mb-3");
        builder.OpenElement(125, "label");
        builder.AddAttribute(126, "class", "form-label");
        builder.AddContent(127, L.T("settings.trade_name"));
        builder.CloseElement();
        builder.AddMarkupContent(128, "\n                        ");
        builder.OpenElement(129, "input");
        builder.AddAttribute(130, "class", "form-control");
        builder.AddAttribute(131, "placeholder", L.T("settings.placeholder_trade"));
        builder.AddAttribute(132, "value", BindConverter.FormatValue(tradeName));
        builder.AddAttribute(133, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => tradeName = value, tradeName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n                        ");
        builder.OpenElement(135, "small");
        builder.AddAttribute(136, "class", "text-muted");
        builder.AddContent(137, L.T("settings.trade_name_hint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n                ");
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "row");
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "col-md-8 mb-3");
        builder.OpenElement(143, "label");
        builder.AddAttribute(144, "class", "form-label");
        builder.AddContent(145, L.T("settings.address"));
        builder.CloseElement();
        builder.AddMarkupContent(146, "\n                        ");
        builder.OpenElement(147, "input");
        builder.AddAttribute(148, "class", "form-control");
        builder.AddAttribute(149, "placeholder", L.T("settings.placeholder_address"));
        builder.AddAttribute(150, "value", BindConverter.FormatValue(address));
        builder.AddAttribute(151, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => address = value, address));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n                        ");
        builder.OpenElement(153, "small");
        builder.AddAttribute(154, "class", "text-muted");
        builder.AddContent(155, L.T("settings.address_hint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(156, "\n                    ");
        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "col-md-4 mb-3");
        builder.OpenElement(159, "label");
        builder.AddAttribute(160, "class", "form-label");
        builder.AddContent(161, L.T("settings.phone"));
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n                        ");
        builder.OpenElement(163, "input");
        builder.AddAttribute(164, "class", "form-control");
        builder.AddAttribute(165, "placeholder", L.T("settings.placeholder_phone"));
        builder.AddAttribute(166, "value", BindConverter.FormatValue(phoneNumber));
        builder.AddAttribute(167, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => phoneNumber = value, phoneNumber));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(168, "\n\n        ");

        // Consumption tax card
        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "class", "card mb-4");
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "card-header");
        builder.AddMarkupContent(173, "<i class=\"bi bi-receipt me-2\"></i>");
        builder.AddContent(174, L.T("settings.consumption_tax"));
        builder.CloseElement();
        builder.AddMarkupContent(175, "\n            ");
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "card-body");
        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "mb-3");
        builder.OpenElement(180, "label");
        builder.AddAttribute(181, "class", "form-label");
        builder.AddContent(182, L.T("settings.invoice_number"));
        builder.CloseElement();
        builder.AddMarkupContent(183, "\n                    ");
        builder.OpenElement(184, "input");
        builder.AddAttribute(185, "class", "form-control");
        // A fixed literal, not localized.
        builder.AddAttribute(186, "placeholder", "T1234567890123");
        builder.AddAttribute(187, "value", BindConverter.FormatValue(invoiceRegistrationNumber));
        builder.AddAttribute(188, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => invoiceRegistrationNumber = value, invoiceRegistrationNumber));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(189, "\n\n                ");
        builder.OpenElement(190, "div");
        builder.AddAttribute(191, "class", "form-check form-switch mb-2");
        builder.OpenElement(192, "input");
        builder.AddAttribute(193, "class", "form-check-input");
        builder.AddAttribute(194, "type", "checkbox");
        builder.AddAttribute(195, "id", "taxablePerson");
        // Checkbox binding goes through the checked attribute and a bool binder instead of value.
        builder.AddAttribute(196, "checked", BindConverter.FormatValue(isTaxablePerson));
        builder.AddAttribute(197, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => isTaxablePerson = value, isTaxablePerson));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(198, "\n                    ");
        builder.OpenElement(199, "label");
        builder.AddAttribute(200, "class", "form-check-label");
        builder.AddAttribute(201, "for", "taxablePerson");
        builder.AddContent(202, L.T("settings.taxable_person"));
        builder.CloseElement();
        builder.CloseElement();
        // Unchecking the taxable switch hides the simplified-tax switch, but isSimplifiedTax keeps
        // its last value, and SaveSettings still writes it.
        if (isTaxablePerson)
        {
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "form-check form-switch ms-4");
            builder.OpenElement(205, "input");
            builder.AddAttribute(206, "class", "form-check-input");
            builder.AddAttribute(207, "type", "checkbox");
            builder.AddAttribute(208, "id", "simplifiedTax");
            builder.AddAttribute(209, "checked", BindConverter.FormatValue(isSimplifiedTax));
            builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => isSimplifiedTax = value, isSimplifiedTax));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(211, "\n                        ");
            builder.OpenElement(212, "label");
            builder.AddAttribute(213, "class", "form-check-label");
            builder.AddAttribute(214, "for", "simplifiedTax");
            builder.AddContent(215, L.T("settings.simplified_tax"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(216, "\n\n        ");

        // e-Tax card
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "card mb-4");
        // The labels and hints of the e-Tax card are fixed markup strings, not L.T lookups, so
        // they do not change when the language is switched.
        builder.AddMarkupContent(219, "<div class=\"card-header\"><i class=\"bi bi-cloud-upload me-2\"></i>e-Tax 電子申告設定\n            </div>\n            ");
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "card-body");
        builder.OpenElement(222, "div");
        builder.AddAttribute(223, "class", "row");
        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "col-md-6 mb-3");
        builder.AddMarkupContent(226, "<label class=\"form-label\">利用者識別番号（16桁）</label>\n                        ");
        builder.OpenElement(227, "input");
        builder.AddAttribute(228, "class", "form-control");
        builder.AddAttribute(229, "placeholder", "0000000000000000");
        // maxlength limits typing in the browser only. SaveSettings stores whatever string the
        // field holds, without checking its length or digits.
        builder.AddAttribute(230, "maxlength", "16");
        builder.AddAttribute(231, "value", BindConverter.FormatValue(taxpayerIdentificationNumber));
        builder.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => taxpayerIdentificationNumber = value, taxpayerIdentificationNumber));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(233, "\n                        ");
        builder.AddMarkupContent(234, "<small class=\"text-muted\">e-Taxの利用者識別番号を入力してください</small>");
        builder.CloseElement();
        builder.AddMarkupContent(235, "\n                    ");
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "col-md-3 mb-3");
        builder.AddMarkupContent(238, "<label class=\"form-label\">提出先税務署コード</label>\n                        ");
        builder.OpenElement(239, "input");
        builder.AddAttribute(240, "class", "form-control");
        // No maxlength is set here, unlike the identification number field.
        builder.AddAttribute(241, "placeholder", "00000");
        builder.AddAttribute(242, "value", BindConverter.FormatValue(taxOfficeCode));
        builder.AddAttribute(243, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => taxOfficeCode = value, taxOfficeCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(244, "\n                        ");
        builder.AddMarkupContent(245, "<small class=\"text-muted\">税務署コード（5桁）</small>");
        builder.CloseElement();
        builder.AddMarkupContent(246, "\n                    ");
        builder.OpenElement(247, "div");
        builder.AddAttribute(248, "class", "col-md-3 mb-3");
        builder.AddMarkupContent(249, "<label class=\"form-label\">提出先税務署名</label>\n                        ");
        builder.OpenElement(250, "input");
        builder.AddAttribute(251, "class", "form-control");
        builder.AddAttribute(252, "placeholder", "○○税務署");
        builder.AddAttribute(253, "value", BindConverter.FormatValue(taxOfficeName));
        builder.AddAttribute(254, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => taxOfficeName = value, taxOfficeName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(255, "\n\n        ");

        builder.OpenElement(256, "button");
        builder.AddAttribute(257, "class", "btn btn-primary btn-lg");
        // The EventCallback awaits SaveSettings and then re-renders, which is how its success or
        // error message appears.
        builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
        builder.AddMarkupContent(259, "<i class=\"bi bi-check-lg me-1\"></i>");
        builder.AddContent(260, L.T("settings.save"));
        builder.CloseElement();
        // These two closes end the col-lg-8 column and the outer row opened at the top.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The event subscriptions come first, so a language or theme change that fires while the
    /// awaits below are pending still re-renders this page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribe to changes
        L.OnLanguageChanged += StateHasChanged;
        // Dispose removes both handlers, so these two subscriptions must stay paired with it.
        ThemeService.OnThemeChanged += StateHasChanged;

        // Load current theme state
        isDarkMode = ThemeService.IsDarkMode;

        // Load user settings from server
        await UserSettingsService.LoadSettingsAsync();
        // Must follow LoadSettingsAsync, because Settings.Language is read only after that await.
        selectedLanguage = UserSettingsService.Settings.Language;

        // Get current user
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // Takes the user id from the NameIdentifier claim. A missing claim gives null.
        var userId = authState.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

        // Returning here leaves user null and all fields at their defaults, so a later save shows
        // the not-loaded error.
        if (userId == null) return;

        // Use scope to get user
        using var scope = ScopeFactory.CreateScope();
        // The using declaration disposes the scope, and this context with it, when the method
        // returns, so the loaded user is no longer tracked afterwards.
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Matches on Id. No row leaves user null, with the same effect as a missing claim.
        user = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId);
        if (user != null)
        {
            // Nullable columns become "" so every input binds to a non-null string.
            fullName = user.FullName ?? "";
            tradeName = user.TradeName ?? "";
            address = user.Address ?? "";
            phoneNumber = user.PhoneNumber ?? "";
            invoiceRegistrationNumber = user.InvoiceRegistrationNumber ?? "";
            taxpayerIdentificationNumber = user.TaxpayerIdentificationNumber ?? "";
            taxOfficeCode = user.TaxOfficeCode ?? "";
            taxOfficeName = user.TaxOfficeName ?? "";
            // The two flags are plain bools and are copied without a fallback.
            isTaxablePerson = user.IsTaxablePerson;
            isSimplifiedTax = user.IsSimplifiedTax;
        }
    }

    /// <summary>
    /// Called by the language select binder after selectedLanguage has been set. The re-render
    /// comes through the OnLanguageChanged subscription when L raises that event.
    /// </summary>
    private async Task OnLanguageChanged()
    {
        await L.SetLanguageAsync(selectedLanguage);
    }

    /// <summary>
    /// isDarkMode is set before the await, so the render that Blazor runs while the task is still
    /// pending already shows the chosen radio as checked.
    /// </summary>
    private async Task ChangeTheme(bool isDark)
    {
        isDarkMode = isDark;
        await ThemeService.SetThemeAsync(isDark);
    }

    /// <summary>
    /// Persists every form field to the user row in one SaveChangesAsync. A null user, a vanished
    /// row or any thrown exception ends in errorMessage instead of a save.
    /// </summary>
    private async Task SaveSettings()
    {
        // Guards against saving before the user row was loaded.
        if (user == null)
        {
            errorMessage = L.T("settings.error_user_not_loaded");
            return;
        }

        try
        {
            // A new scope and context separate from the one used at load, released when the try
            // block ends.
            using var scope = ScopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Fetches the row again by the loaded Id so this context tracks it. The earlier user
            // object came from a context that has been disposed.
            var dbUser = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == user.Id);
            if (dbUser == null)
            {
                // The row existed at load but is gone now.
                errorMessage = L.T("settings.error_user_not_found");
                return;
            }

            // Every field is assigned, including unchanged ones. The tracking context marks as
            // modified only the values that differ from the database.
            dbUser.FullName = fullName;
            dbUser.TradeName = tradeName;
            dbUser.Address = address;
            dbUser.PhoneNumber = phoneNumber;
            dbUser.InvoiceRegistrationNumber = invoiceRegistrationNumber;
            dbUser.TaxpayerIdentificationNumber = taxpayerIdentificationNumber;
            dbUser.TaxOfficeCode = taxOfficeCode;
            dbUser.TaxOfficeName = taxOfficeName;
            dbUser.IsTaxablePerson = isTaxablePerson;
            dbUser.IsSimplifiedTax = isSimplifiedTax;

            // If this throws, the catch below sets the error message and leaves user and
            // successMessage as they were.
            await dbContext.SaveChangesAsync();
            // Keeps the freshly saved entity, so a later save looks up the same Id again.
            user = dbUser;
            successMessage = L.T("settings.saved");
            // Clears an error left from an earlier failed attempt, so only the success alert
            // shows.
            errorMessage = null;
            // Sent only after the commit succeeds.
            DataRefresh.RequestRefresh("settings");
        }
        catch (Exception ex)
        {
            // The exception message is passed as an argument to the localized error_save text.
            errorMessage = L.T("settings.error_save", ex.Message);
        }
    }

    /// <summary>
    /// Without these removals, L and ThemeService would keep a reference to this component and keep
    /// calling StateHasChanged on it after it leaves the page.
    /// </summary>
    public void Dispose()
    {
        L.OnLanguageChanged -= StateHasChanged;
        ThemeService.OnThemeChanged -= StateHasChanged;
    }
}
