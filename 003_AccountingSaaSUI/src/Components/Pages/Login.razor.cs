/*
 * Renders the sign-in screen as a hand-built render tree: a login card holding the email and
 * password form, a register button and alert boxes, plus a language picker fixed to the
 * bottom-left corner. Submitting the form runs HandleLogin, which checks the rate limiter for the
 * typed email, signs in through the desktop authentication provider, then redirects to email
 * verification, or syncs cloud data, creates or updates the local Identity user and reloads the
 * app, or records a failed attempt. The handlers only change component state (Email, Password, the
 * messages, IsSyncing, langMenuOpen), and the next render reads that state. The component
 * subscribes to language changes in OnInitializedAsync and unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using AccountingSaaS.UI.Components.Controls;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// Routable page component at /login; it implements IDisposable so it can detach its
/// language-change handler when the renderer disposes it.
/// </summary>
[Route("/login")]
public class Login : ComponentBase, IDisposable
{
    /// <summary>
    /// Stylesheet emitted as raw markup at the top of every render; the dark-mode rules take effect
    /// only when an ancestor carries data-bs-theme="dark", and the picker's z-index of 200 keeps it
    /// above the fixed full-screen wrapper at 100.
    /// </summary>
    private const string PageStyles = """
    <style>
        * {
            box-sizing: border-box;
        }
        
        .login-wrapper {
            position: fixed;
            top: 0;
            left: 0;
            width: 100vw;
            height: 100vh;
            z-index: 100;
            display: flex;
            align-items: center;
            justify-content: center;
            background: linear-gradient(135deg, #f5f7fa 0%, #c3cfe2 100%);
            padding: 2rem;
        }

        .login-card {
            background: rgba(255, 255, 255, 0.9);
            backdrop-filter: blur(10px);
            border: 1px solid rgba(255, 255, 255, 0.2);
            border-radius: 1rem;
            box-shadow: 0 8px 32px 0 rgba(31, 38, 135, 0.37);
            width: 100%;
            max-width: 450px;
            padding: 2.5rem;
            animation: fadeInUp 0.6s ease-out forwards;
            opacity: 0;
            transform: translateY(20px);
        }

        @keyframes fadeInUp {
            to {
                opacity: 1;
                transform: translateY(0);
            }
        }



        .login-title {
            font-weight: 800;
            color: #052767;
            margin-bottom: 0.5rem;
            font-family: 'Inter', system-ui, -apple-system, sans-serif;
            letter-spacing: -0.5px;
        }

        .login-subtitle {
            color: #6c757d;
            margin-bottom: 2.5rem;
            font-size: 0.95rem;
        }

        .form-control {
            border-radius: 0.75rem;
            border: 2px solid #eef2f6;
            background-color: #f8f9fa;
            padding: 0.8rem 1.2rem;
            font-size: 1rem;
            transition: all 0.2s ease-in-out;
            color: #495057;
        }

        .form-control:focus {
            background-color: #fff;
            border-color: #258cfb;
            box-shadow: 0 0 0 4px rgba(37, 140, 251, 0.15);
            transform: translateY(-1px);
        }
        
        .form-label {
            margin-bottom: 0.5rem;
            display: block;
            color: #64748b;
            font-size: 0.85rem;
            font-weight: 600;
            letter-spacing: 0.5px;
        }

        .btn-login {
            background: linear-gradient(135deg, #052767 0%, #258cfb 100%);
            border: none;
            color: white;
            font-weight: 700;
            padding: 1rem;
            border-radius: 0.75rem;
            width: 100%;
            font-size: 1.1rem;
            letter-spacing: 0.5px;
            box-shadow: 0 4px 6px rgba(37, 140, 251, 0.2);
            transition: all 0.3s cubic-bezier(0.4, 0, 0.2, 1);
        }

        .btn-login:hover {
            transform: translateY(-2px);
            box-shadow: 0 10px 20px rgba(37, 140, 251, 0.3);
            filter: brightness(1.1);
        }
        
        .btn-login:active {
            transform: translateY(0);
        }

        .btn-register {
            border: 2px solid #258cfb;
            background-color: transparent;
            color: #258cfb;
            font-weight: 700;
            border-radius: 50rem; /* Pill shape */
            padding: 0.75rem 2rem;
            transition: all 0.3s cubic-bezier(0.4, 0, 0.2, 1);
            font-size: 1rem;
            letter-spacing: 0.5px;
            display: inline-flex;
            align-items: center;
            justify-content: center;
            text-decoration: none; /* In case it's an anchor */
        }

        .btn-register:hover {
            background-color: #258cfb;
            color: white;
            transform: translateY(-2px);
            box-shadow: 0 4px 12px rgba(37, 140, 251, 0.25);
        }
        
        .btn-register:active {
            transform: translateY(0);
        }

        /* Dark Mode Overrides */
        [data-bs-theme="dark"] .login-wrapper {
            background: linear-gradient(135deg, #1a1d21 0%, #212529 100%);
        }

        [data-bs-theme="dark"] .login-card {
            background: rgba(33, 37, 41, 0.9);
            border: 1px solid rgba(255, 255, 255, 0.1);
            box-shadow: 0 8px 32px 0 rgba(0, 0, 0, 0.5);
        }

        [data-bs-theme="dark"] .login-title {
            color: #e9ecef;
        }

        [data-bs-theme="dark"] .login-subtitle {
            color: #adb5bd;
        }

        [data-bs-theme="dark"] .form-control {
            background-color: #2b3035;
            border-color: #495057;
            color: #e9ecef;
        }

        [data-bs-theme="dark"] .form-control:focus {
            background-color: #2b3035;
            border-color: #0d6efd;
            color: #fff;
        }

        [data-bs-theme="dark"] .form-label {
            color: #ced4da !important;
        }
        
        [data-bs-theme="dark"] .text-muted {
            color: #adb5bd !important;
        }

        /* Language picker — bottom-left of login screen */
        .login-lang-picker {
            position: fixed;
            left: 1.25rem;
            bottom: 1.25rem;
            z-index: 200;
            font-family: 'Inter', system-ui, -apple-system, sans-serif;
        }

        .login-lang-btn {
            display: inline-flex;
            align-items: center;
            gap: 0.45rem;
            padding: 0.55rem 0.85rem;
            border-radius: 999px;
            border: 1px solid rgba(5, 39, 103, 0.12);
            background: rgba(255, 255, 255, 0.92);
            backdrop-filter: blur(10px);
            box-shadow: 0 4px 16px rgba(5, 39, 103, 0.12);
            color: #052767;
            font-weight: 700;
            font-size: 0.85rem;
            letter-spacing: 0.04em;
            cursor: pointer;
            transition: transform 0.15s ease, box-shadow 0.15s ease, background 0.15s ease;
        }

        .login-lang-btn:hover {
            transform: translateY(-1px);
            box-shadow: 0 6px 20px rgba(5, 39, 103, 0.18);
            background: #fff;
        }

        .login-lang-btn:focus-visible {
            outline: 2px solid #258cfb;
            outline-offset: 2px;
        }

        .login-lang-btn svg {
            width: 1.15rem;
            height: 1.15rem;
            flex-shrink: 0;
            opacity: 0.9;
        }

        .login-lang-btn .lang-code {
            min-width: 1.6rem;
            text-align: left;
        }

        .login-lang-btn .lang-chevron {
            width: 0.85rem;
            height: 0.85rem;
            opacity: 0.55;
            transition: transform 0.15s ease;
        }

        .login-lang-btn.open .lang-chevron {
            transform: rotate(180deg);
        }

        .login-lang-menu {
            position: absolute;
            left: 0;
            bottom: calc(100% + 0.5rem);
            min-width: 11.5rem;
            padding: 0.35rem;
            border-radius: 0.85rem;
            border: 1px solid rgba(5, 39, 103, 0.1);
            background: rgba(255, 255, 255, 0.98);
            backdrop-filter: blur(12px);
            box-shadow: 0 10px 32px rgba(15, 23, 42, 0.16);
            animation: langMenuIn 0.16s ease-out;
        }

        @keyframes langMenuIn {
            from { opacity: 0; transform: translateY(6px); }
            to { opacity: 1; transform: translateY(0); }
        }

        .login-lang-option {
            display: flex;
            align-items: center;
            justify-content: space-between;
            width: 100%;
            border: none;
            background: transparent;
            text-align: left;
            padding: 0.55rem 0.7rem;
            border-radius: 0.55rem;
            color: #334155;
            font-size: 0.9rem;
            font-weight: 600;
            cursor: pointer;
            transition: background 0.12s ease;
        }

        .login-lang-option:hover {
            background: rgba(37, 140, 251, 0.1);
            color: #052767;
        }

        .login-lang-option.active {
            background: linear-gradient(135deg, rgba(5, 39, 103, 0.08), rgba(37, 140, 251, 0.14));
            color: #052767;
        }

        .login-lang-option .opt-code {
            font-size: 0.72rem;
            font-weight: 800;
            letter-spacing: 0.06em;
            color: #64748b;
            margin-left: 0.75rem;
        }

        .login-lang-option.active .opt-code {
            color: #258cfb;
        }

        [data-bs-theme="dark"] .login-lang-btn {
            background: rgba(33, 37, 41, 0.92);
            border-color: rgba(255, 255, 255, 0.12);
            color: #e9ecef;
            box-shadow: 0 4px 16px rgba(0, 0, 0, 0.35);
        }

        [data-bs-theme="dark"] .login-lang-btn:hover {
            background: rgba(45, 50, 56, 0.98);
        }

        [data-bs-theme="dark"] .login-lang-menu {
            background: rgba(33, 37, 41, 0.98);
            border-color: rgba(255, 255, 255, 0.1);
            box-shadow: 0 10px 32px rgba(0, 0, 0, 0.45);
        }

        [data-bs-theme="dark"] .login-lang-option {
            color: #ced4da;
        }

        [data-bs-theme="dark"] .login-lang-option:hover,
        [data-bs-theme="dark"] .login-lang-option.active {
            background: rgba(37, 140, 251, 0.18);
            color: #fff;
        }
    </style>
    """;

    /// <summary>
    /// Inline SVG markup for the picker button, added with AddMarkupContent so it is inserted as
    /// HTML rather than escaped text.
    /// </summary>
    private const string GlobeIcon =
        "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">" +
        "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle>\n" +
        "<path d=\"M3 12h18\"></path>\n" +
        "<path d=\"M12 3a14 14 0 0 1 0 18\"></path>\n" +
        "<path d=\"M12 3a14 14 0 0 0 0 18\"></path></svg>\n";

    /// <summary>
    /// Chevron SVG; its lang-chevron class lets the stylesheet rotate it 180 degrees while the
    /// picker button carries the open class.
    /// </summary>
    private const string ChevronIcon =
        "<svg class=\"lang-chevron\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><polyline points=\"6 9 12 15 18 9\"></polyline></svg>";

    /// <summary>
    /// Injected services are filled in by the DI container before any lifecycle method runs;
    /// default! only silences the nullable warning until then.
    /// </summary>
    [Inject] private UserManager<ApplicationUser> UserManager { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;
    [Inject] private LoginRateLimiterService RateLimiter { get; set; } = default!;
    [Inject] private EmailHistoryService EmailHistory { get; set; } = default!;
    [Inject] private CloudBackupService BackupService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    /// <summary>
    /// Written by the EmailAutocomplete ValueChanged callback; the same string is the rate-limiter
    /// key, the login name, and the UserName and Email of a newly created local user.
    /// </summary>
    private string Email { get; set; } = "";
    /// <summary>
    /// Updated only on the input's change event, so it holds the last committed value of the
    /// password field; it is also passed on to the cloud sync after a successful login.
    /// </summary>
    private string Password { get; set; } = "";
    /// <summary>
    /// Both messages are cleared at the start of every login attempt, and each alert box renders
    /// only while its message is non-empty, so zero, one or both alerts can show.
    /// </summary>
    private string ErrorMessage { get; set; } = "";
    private string WarningMessage { get; set; } = "";

    private bool IsLockedOut { get; set; } = false;
    private int LockoutSecondsRemaining { get; set; } = 0;
    /// <summary>
    /// While true the submit button is disabled and shows the syncing label; the catch block in
    /// HandleLogin also reads it to tell whether the failure happened after the login had already
    /// succeeded.
    /// </summary>
    private bool IsSyncing { get; set; } = false;

    /// <summary>
    /// Sequence numbers run continuously across this method and both helpers (0–3 here, 4–80 in the
    /// card, 81, then 82–113 in the picker), so each source position keeps a unique, stable number
    /// for the diffing renderer.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, PageStyles);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "login-wrapper");
        // Any click that reaches the wrapper closes the language menu; the card and the picker
        // stop propagation, so only clicks on the surrounding backdrop get here.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLangMenu));

        // The card is emitted inside the wrapper div before the picker, so both become children of
        // the same full-screen element.
        BuildLoginCard(builder);

        builder.AddMarkupContent(81, "\n");
        BuildLanguagePicker(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the header, the form, the register button and the conditional alerts, closing every
    /// element it opens before returning so the caller's wrapper div stays balanced.
    /// </summary>
    private void BuildLoginCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-card");
        // Stopping propagation in the browser keeps clicks in the form from reaching the wrapper's
        // handler, so typing in a field never closes the language menu as a side effect.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        // Header
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-center mb-5");
        builder.OpenElement(9, "h3");
        builder.AddAttribute(10, "class", "login-title");
        builder.AddAttribute(11, "style", "font-size: 1.75rem;");
        builder.AddContent(12, L.T("login.welcome"));
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "login-subtitle mb-0");
        builder.AddContent(16, L.T("login.subtitle"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        // Login form
        builder.OpenElement(18, "form");
        // Submitting the form, by the button or by Enter in a field, runs HandleLogin; because the
        // callback is created with this, the component re-renders once the returned task
        // completes.
        builder.AddAttribute(19, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleLogin));

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "style", "margin-bottom: 1.5rem; text-align: left; width: 100%;");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "form-label fw-bold text-muted small mb-2");
        builder.AddContent(24, L.T("login.email"));
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        // Two-way binding by hand: Value pushes the current Email down and ValueChanged writes the
        // child's new value back, which also triggers a re-render of this page.
        builder.OpenComponent<EmailAutocomplete>(26);
        builder.AddComponentParameter(27, "CssClass", "form-control form-control-lg py-3");
        builder.AddComponentParameter(28, "Style", "width: 100%; box-sizing: border-box;");
        builder.AddComponentParameter(29, "Value", Email);
        builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => Email = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "style", "margin-bottom: 1.5rem; text-align: left; width: 100%;");
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "form-label fw-bold text-muted small mb-2");
        builder.AddContent(36, L.T("login.password"));
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "type", "password");
        builder.AddAttribute(40, "class", "form-control form-control-lg py-3");
        builder.AddAttribute(41, "style", "width: 100%; box-sizing: border-box;");
        builder.AddAttribute(42, "placeholder", L.T("login.password_placeholder"));
        builder.AddAttribute(43, "autocomplete", "off");
        // FormatValue turns the string into the attribute value; together with the binder below
        // this is the expanded form of a bind on the change event.
        builder.AddAttribute(44, "value", BindConverter.FormatValue(Password));
        // The binder assigns the converted value to Password when the browser fires change, which
        // happens when the field loses focus or the form is submitted, not on each keystroke.
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
        // Tells the renderer the browser updates the value attribute itself, so diffing compares
        // against what the user typed instead of overwriting it.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "style", "margin-top: 4rem; width: 100%;");
        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "submit");
        builder.AddAttribute(51, "class", "btn btn-primary btn-lg shadow-lg btn-login py-3");
        builder.AddAttribute(52, "style", "width: 100%; display: block; box-sizing: border-box;");
        // A bool attribute value makes the renderer omit disabled entirely when IsSyncing is
        // false, so the button is clickable again as soon as syncing is reset.
        builder.AddAttribute(53, "disabled", IsSyncing);
        // The label swaps between the normal button text and the syncing text on each render
        // driven by IsSyncing.
        builder.AddContent(54, IsSyncing ? L.T("login.syncing") : L.T("login.button"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");

        // Register link
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "text-center");
        builder.AddAttribute(58, "style", "margin-top: 2rem;");
        builder.OpenElement(59, "p");
        builder.AddAttribute(60, "class", "text-muted small mb-3");
        builder.AddContent(61, L.T("login.no_account"));
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n");
        // This button sits after the form has been closed, so it has no submit role and only
        // navigates.
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "class", "btn btn-register");
        builder.AddAttribute(65, "style", "border: 2px solid #258cfb; padding: 10px 30px; border-radius: 50px;");
        // Clicking goes to NavigateToRegister; the card's propagation stop also keeps this click
        // from reaching the wrapper.
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToRegister));
        builder.AddMarkupContent(67, "<i class=\"bi bi-person-plus-fill me-2\"></i>");
        builder.AddContent(68, L.T("login.register"));
        builder.CloseElement();
        builder.CloseElement();

        // Warning alert, used for the remaining-attempts notice after a failed login; it appears
        // above the error alert when both are set.
        if (!string.IsNullOrEmpty(WarningMessage))
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "alert alert-warning mt-3 d-flex align-items-center shadow-sm");
            builder.AddAttribute(71, "role", "alert");
            builder.AddMarkupContent(72, "<i class=\"bi bi-shield-exclamation me-2 fs-5\"></i>\n");
            builder.OpenElement(73, "div");
            builder.AddContent(74, WarningMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Error alert showing whichever message HandleLogin left: lockout text, the provider's
        // error, the exception text or the provider-mismatch text.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "alert alert-danger mt-3 d-flex align-items-center shadow-sm");
            builder.AddAttribute(77, "role", "alert");
            builder.AddMarkupContent(78, "<i class=\"bi bi-exclamation-triangle-fill me-2 fs-5\"></i>\n");
            builder.OpenElement(79, "div");
            builder.AddContent(80, ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the floating language control; when open, the option list is emitted before the
    /// toggle button in the same container, and the stylesheet positions it above the button.
    /// </summary>
    private void BuildLanguagePicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "login-lang-picker");
        // Stopping propagation here means clicks on the toggle or an option are handled only by
        // their own callbacks and never by the wrapper's close handler in the same click.
        builder.AddEventStopPropagationAttribute(84, "onclick", true);

        // The option list exists in the tree only while langMenuOpen is true; closing the menu
        // removes the elements rather than hiding them.
        if (langMenuOpen)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "login-lang-menu");
            builder.AddAttribute(87, "role", "listbox");
            builder.AddAttribute(88, "aria-label", "Language");

            // Every loop iteration reuses sequence numbers 89–100, which is how a loop is
            // expressed in a render tree; with no key, options are matched by position on
            // re-render.
            foreach (var lang in LocalizationResources.SupportedLanguages)
            {
                // Compared ignoring case, so a supported code of "en" is marked active when the
                // current language is "EN".
                var isCurrent = string.Equals(lang, L.CurrentLanguage, StringComparison.OrdinalIgnoreCase);

                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "type", "button");
                builder.AddAttribute(91, "class", "login-lang-option " + (isCurrent ? "active" : ""));
                builder.AddAttribute(92, "role", "option");
                builder.AddAttribute(93, "aria-selected", isCurrent);
                // The lambda captures the foreach variable, which is fresh for each iteration in
                // C#, so each option button selects its own language.
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectLanguageAsync(lang)));
                builder.OpenElement(95, "span");
                builder.AddContent(96, LocalizationResources.GetLanguageDisplayName(lang));
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n");
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "opt-code");
                // The option shows its language code uppercased next to the display name, for
                // example "ja" shown as "JA".
                builder.AddContent(100, lang.ToUpperInvariant());
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "type", "button");
        // Adding "open" lets the stylesheet rotate the chevron while the menu is showing; the
        // trailing space when closed is harmless in a class list.
        builder.AddAttribute(103, "class", "login-lang-btn " + (langMenuOpen ? "open" : ""));
        builder.AddAttribute(104, "title", LocalizationResources.GetLanguageDisplayName(L.CurrentLanguage));
        builder.AddAttribute(105, "aria-haspopup", "listbox");
        builder.AddAttribute(106, "aria-expanded", langMenuOpen);
        // Toggling goes through an EventCallback bound to this, so the component re-renders after
        // the flag flips without an explicit StateHasChanged.
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLangMenu));
        builder.AddMarkupContent(108, GlobeIcon);
        builder.OpenElement(109, "span");
        builder.AddAttribute(110, "class", "lang-code");
        // The button always shows the current language code uppercased, and its title gives the
        // full display name for that same code.
        builder.AddContent(111, L.CurrentLanguage.ToUpperInvariant());
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n");
        builder.AddMarkupContent(113, ChevronIcon);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The language service is awaited before subscribing; the renderer may draw a first frame
    /// while this await is pending and draws again once it finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await L.InitializeAsync();
        L.OnLanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Raised by the language service; InvokeAsync moves the re-render onto the component's
    /// dispatcher whichever thread raises the event.
    /// </summary>
    private void OnLanguageChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only the three menu methods below change this flag; the renderer reads it to decide whether
    /// the option list exists and which state the toggle button shows.
    /// </summary>
    private bool langMenuOpen;

    private void ToggleLangMenu()
    {
        langMenuOpen = !langMenuOpen;
    }

    private void CloseLangMenu()
    {
        langMenuOpen = false;
    }

    /// <summary>
    /// Closes the menu first, so choosing the language that is already active still closes the list
    /// before the early return.
    /// </summary>
    private async Task SelectLanguageAsync(string language)
    {
        langMenuOpen = false;
        // Skips the service call when the chosen code equals the current one ignoring case, which
        // avoids a redundant language change and its event.
        if (string.Equals(language, L.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
            return;
        await L.SetLanguageAsync(language);
        StateHasChanged();
    }

    /// <summary>
    /// Removes the handler so the language service no longer holds a delegate to this component and
    /// will not try to re-render it after disposal.
    /// </summary>
    public void Dispose()
    {
        L.OnLanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Drives one login attempt end to end; each exit path leaves ErrorMessage, WarningMessage and
    /// IsSyncing set for the render that follows the handler.
    /// </summary>
    private async Task HandleLogin()
    {
        ErrorMessage = "";
        WarningMessage = "";

        // Check lockout
        var (isAllowed, secondsRemaining, _) = RateLimiter.CheckLoginAllowed(Email);
        
        // A locked-out email stops here before any credentials are sent; the error shows the
        // lockout message built from the seconds the limiter reported.
        if (!isAllowed)
        {
            IsLockedOut = true;
            LockoutSecondsRemaining = secondsRemaining;
            ErrorMessage = RateLimiter.GetLockoutMessage(secondsRemaining);
            return;
        }

        // Cleared once the limiter allows the attempt, so a lockout flag from an earlier attempt
        // does not carry over.
        IsLockedOut = false;

        // Only the desktop provider exposes LoginAsync and CurrentToken, so any other registered
        // provider drops to the mismatch message in the else branch.
        if (AuthStateProvider is DesktopAuthenticationStateProvider desktopAuth)
        {
            try
            {
                // The provider reports one of three outcomes in a tuple: verification needed,
                // success, or failure with an error message.
                var (success, errorMsg, requiresVerification, verificationEmail) = await desktopAuth.LoginAsync(Email, Password);
                if (requiresVerification)
                {
                    Navigation.NavigateTo($"/verify-email?email={Uri.EscapeDataString(verificationEmail)}", false, false);
                    return;
                }

                if (success)
                {
                    // Recorded before the sync starts, so the limiter already counts this email as
                    // a success even if a later step throws.
                    RateLimiter.RecordSuccessfulLogin(Email);

                    // Show the syncing state while data is synchronized
                    IsSyncing = true;
                    // Explicit render so the disabled button and syncing label appear now, instead
                    // of only after the whole handler has finished.
                    StateHasChanged(); // Force UI update to show the syncing state

                    // Give the UI a moment to render the syncing state
                    await Task.Delay(100);

                    // Claims are read back from the provider after LoginAsync, so the user id,
                    // role and permission flags come from the freshly signed-in principal.
                    var state = await AuthStateProvider.GetAuthenticationStateAsync();
                    var userIdStr = state.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                    
                    // Cloud sync runs only when the NameIdentifier claim parses as an integer; a
                    // missing or non-numeric id skips it without an error.
                    if (int.TryParse(userIdStr, out int userId))
                    {
                        // Unified Cloud Sync
                        await BackupService.SyncOnStartAsync(userId, desktopAuth.CurrentToken, Password);
                    }

                    // The local user is mirrored for any non-empty id, even one that skipped the
                    // sync because it did not parse as an integer.
                    if (!string.IsNullOrEmpty(userIdStr))
                    {
                        var localUser = await UserManager.FindByIdAsync(userIdStr);
                        
                        var principal = state.User;
                        // Missing claims fall back to the OWNER role with write and report access;
                        // for example a principal with no can_write claim gets CanWrite = true.
                        var role = principal.FindFirst(ClaimTypes.Role)?.Value ?? "OWNER";
                        // Flags are compared to "true" exactly and case-sensitively, so a claim
                        // value of "True" or "1" yields false.
                        var canWrite = principal.FindFirst("can_write")?.Value ?? "true";
                        var canViewReports = principal.FindFirst("can_view_reports")?.Value ?? "true";

                        // First sign-in on this machine creates the Identity user with the cloud
                        // id as its key and the email confirmed; later sign-ins only refresh role
                        // and permissions.
                        if (localUser == null)
                        {
                            localUser = new ApplicationUser
                            {
                                Id = userIdStr,
                                UserName = Email,
                                Email = Email,
                                CloudUserId = int.Parse(userIdStr),
                                EmailConfirmed = true,
                                FullName = "",
                                Role = role,
                                CanWrite = canWrite == "true",
                                CanViewReports = canViewReports == "true"
                            };
                            await UserManager.CreateAsync(localUser);
                        }
                        else
                        {
                            localUser.Role = role;
                            localUser.CanWrite = canWrite == "true";
                            localUser.CanViewReports = canViewReports == "true";
                            await UserManager.UpdateAsync(localUser);
                        }
                    }
                    
                    IsSyncing = false;
                    // The email is added to the history only after the sync and the local user
                    // steps have completed without throwing.
                    EmailHistory.AddEmail(Email);

                    // A page load gives the signed-in pages a new scope, whose context opens the
                    // user's database instead of the offline one this page's context was made on.
                    Navigation.NavigateTo("/", true, false);
                    // Returning right after the forced navigation keeps the code below from
                    // touching messages or state on a page that is being unloaded.
                    return;
                }
                else
                {
                    // Record failed attempt
                    var (isNowLocked, lockoutSecs, attemptsRemaining) = RateLimiter.RecordFailedAttempt(Email);
                    
                    // When this failure triggers a lockout, the lockout text replaces the
                    // provider's error and no attempts warning is shown.
                    if (isNowLocked)
                    {
                        IsLockedOut = true;
                        LockoutSecondsRemaining = lockoutSecs;
                        ErrorMessage = RateLimiter.GetLockoutMessage(lockoutSecs);
                    }
                    else
                    {
                        // Otherwise the provider's own error is shown together with a warning
                        // built from the attempts remaining before lockout.
                        ErrorMessage = errorMsg;
                        WarningMessage = RateLimiter.GetAttemptWarningMessage(attemptsRemaining);
                    
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception raised before the login succeeds counts as a failed attempt as well,
                // so repeated errors also move the email toward lockout. The tuple that comes back
                // is ignored, so no lockout message is shown on this path.
                if (!IsSyncing)
                    RateLimiter.RecordFailedAttempt(Email);
                // Reset on every exception so the submit button is re-enabled and shows its normal
                // label again.
                IsSyncing = false;
                
                // The exception's own message is shown after a fixed prefix, whatever step of the
                // login, sync or user update it came from.
                ErrorMessage = $"ログインエラー: {ex.Message}";
            }
        }
        else
        {
            // Fallback
            ErrorMessage = "Internal Error: Authentication Provider Mismatch";
            
        }
    }

    /// <summary>
    /// Handler for the register button; it only navigates.
    /// </summary>
    private void NavigateToRegister()
    {
        // The relative URI is resolved against the app's base URI, and without a forced load the
        // navigation stays within the running app.
        Navigation.NavigateTo("register");
    }
}
