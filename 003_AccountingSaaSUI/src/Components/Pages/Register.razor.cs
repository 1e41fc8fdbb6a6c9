/*
 * Builds a registration form by hand: email, password, two required consent checkboxes and a
 * submit button, each bound to a private field through CreateBinder. Submitting runs
 * HandleRegister, which checks the fields again and calls AuthService.RegisterAsync with the
 * trimmed email. Depending on the result, the page shows the server's error text, shows its
 * success text, or moves to the verification page. The page subscribes to the language-change
 * event when initialized and unsubscribes in Dispose, so a language switch re-renders it with the
 * new texts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// Account registration, reached from Login's Register button. The server decides whether the
/// address must be verified; if so the page moves on to /verify-email?email=...
/// </summary>
[Route("/register")]
public class Register : ComponentBase, IDisposable
{
    /// <summary>
    /// Emitted as raw markup at the start of every render. The wrapper is fixed over the whole
    /// viewport, and the dark theme changes only its gradient.
    /// </summary>
    private const string PageStyles = """
    <style>
        .register-wrapper {
            position: fixed;
            inset: 0;
            z-index: 100;
            display: flex;
            align-items: center;
            justify-content: center;
            padding: 2rem;
            overflow-y: auto;
            background: linear-gradient(135deg, #f5f7fa 0%, #c3cfe2 100%);
        }

        .register-card {
            background: var(--bs-body-bg, #fff);
            border-radius: 1rem;
            box-shadow: 0 8px 32px rgba(31, 38, 135, 0.25);
            width: 100%;
            max-width: 450px;
            padding: 2.5rem;
        }

        [data-bs-theme="dark"] .register-wrapper {
            background: linear-gradient(135deg, #1a1d21 0%, #212529 100%);
        }
    </style>
    """;

    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Updated on the inputs' change events, so the fields hold the value from the last blur or
    /// change, not from each keystroke.
    /// </summary>
    private string Email = "";
    private string Password = "";
    private bool AgreeTerms;
    private bool AgreePrivacy;
    /// <summary>
    /// While true, the submit button is disabled and shows a spinner.
    /// </summary>
    private bool IsBusy;
    /// <summary>
    /// Both messages are cleared at the start of each submit, so at most one of them shows
    /// afterwards.
    /// </summary>
    private string ErrorMessage = "";
    private string SuccessMessage = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, PageStyles);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "register-wrapper");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "register-card");

        // Header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "text-center mb-4");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "badge bg-success mb-3");
        builder.AddContent(9, L.T("register.trial_badge"));
        builder.CloseElement();
        builder.OpenElement(10, "h3");
        builder.AddAttribute(11, "class", "fw-bold mb-1");
        builder.AddContent(12, L.T("register.title"));
        builder.CloseElement();
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "text-muted mb-0");
        builder.AddContent(15, L.T("register.subtitle"));
        builder.CloseElement();
        builder.CloseElement();

        // Form: required fields and the 8-character minimum are checked by the browser before
        // the submit event fires.
        builder.OpenElement(16, "form");
        // With an onsubmit handler on the form, Blazor prevents the browser's default submit, so
        // the page does not reload.
        builder.AddAttribute(17, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleRegister));

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "mb-3");
        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "for", "register-email");
        builder.AddAttribute(22, "class", "form-label");
        builder.AddContent(23, L.T("register.email"));
        builder.CloseElement();
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "id", "register-email");
        builder.AddAttribute(26, "type", "email");
        builder.AddAttribute(27, "class", "form-control");
        builder.AddAttribute(28, "required", true);
        builder.AddAttribute(29, "autocomplete", "email");
        // The value attribute, the onchange binder and SetUpdatesAttributeName together are the
        // hand-written form of @bind. The last call tells the renderer that the browser has
        // already changed value.
        builder.AddAttribute(30, "value", BindConverter.FormatValue(Email));
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value => Email = value, Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "mb-3");
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "for", "register-password");
        builder.AddAttribute(36, "class", "form-label");
        builder.AddContent(37, L.T("register.password"));
        builder.CloseElement();
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "id", "register-password");
        builder.AddAttribute(40, "type", "password");
        builder.AddAttribute(41, "class", "form-control");
        builder.AddAttribute(42, "required", true);
        // Matches the Password.Length < 8 check in HandleRegister.
        builder.AddAttribute(43, "minlength", "8");
        builder.AddAttribute(44, "autocomplete", "new-password");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(Password));
        builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "form-text");
        builder.AddContent(49, L.T("register.password_hint"));
        builder.CloseElement();
        builder.CloseElement();

        // The outer sequences 50 and 51 give each checkbox its own region, so both can reuse the
        // inner numbers in AddAgreement.
        AddAgreement(builder, 50, "register-terms", "register.terms", AgreeTerms, value => AgreeTerms = value);
        AddAgreement(builder, 51, "register-privacy", "register.privacy", AgreePrivacy, value => AgreePrivacy = value);

        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "type", "submit");
        builder.AddAttribute(54, "class", "btn btn-primary btn-lg w-100 mt-3");
        builder.AddAttribute(55, "disabled", IsBusy);
        if (IsBusy)
            builder.AddMarkupContent(56, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
        builder.AddContent(57, L.T("register.button"));
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "alert alert-danger mt-3 mb-0");
            builder.AddAttribute(60, "role", "alert");
            builder.AddContent(61, ErrorMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(SuccessMessage))
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "alert alert-success mt-3 mb-0");
            builder.AddAttribute(64, "role", "status");
            builder.AddContent(65, SuccessMessage);
            builder.CloseElement();
        }

        // Link back to login
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "text-center mt-4 small");
        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "text-muted me-2");
        builder.AddContent(70, L.T("register.have_account"));
        builder.CloseElement();
        builder.OpenElement(71, "a");
        builder.AddAttribute(72, "href", "login");
        builder.AddContent(73, L.T("register.login"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One required consent checkbox; each call site passes its own region sequence.</summary>
    private void AddAgreement(RenderTreeBuilder builder, int sequence, string id, string textKey, bool value, Action<bool> setter)
    {
        // Numbering restarts inside a region, so both checkboxes use the same numbers 0 to 12. The
        // diff tells them apart by the outer sequence.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-check mb-2");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "id", id);
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "class", "form-check-input");
        builder.AddAttribute(6, "required", true);
        // The checked attribute and the bool binder form a two-way binding. The binder writes back
        // through the caller's lambda, for example AgreeTerms = value.
        builder.AddAttribute(7, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "form-check-label");
        builder.AddAttribute(11, "for", id);
        builder.AddContent(12, L.T(textKey));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Localization is initialized before the handler is attached.
        await L.InitializeAsync();
        L.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        // The event may be raised outside the renderer's sync context, so the re-render goes
        // through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Detaching stops the service from keeping and re-rendering a disposed page.
        L.OnLanguageChanged -= OnLanguageChanged;
    }

    private async Task HandleRegister()
    {
        ErrorMessage = "";
        SuccessMessage = "";
        // The browser enforces these too; this guards a submit that bypassed it.
        if (string.IsNullOrWhiteSpace(Email) || Password.Length < 8 || !AgreeTerms || !AgreePrivacy)
            return;

        // Rendered at once, so the button is disabled before the network call starts.
        IsBusy = true;
        StateHasChanged();
        try
        {
            // The email is trimmed and the password is sent as typed. The second item of the
            // result is not used.
            var (success, _, message, requiresVerification, email) = await AuthService.RegisterAsync(Email.Trim(), Password);
            if (!success)
            {
                ErrorMessage = message;
                return;
            }

            if (requiresVerification)
            {
                Navigation.NavigateTo($"/verify-email?email={Uri.EscapeDataString(email)}");
                return;
            }

            // When no verification is needed, the page stays and shows the server's message.
            SuccessMessage = message;
        }
        finally
        {
            // This also runs after the early returns, so the button is enabled again after an
            // error.
            IsBusy = false;
        }
    }
}
