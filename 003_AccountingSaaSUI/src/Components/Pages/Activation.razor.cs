/*
 * Renders a full-screen license activation card and moves it through three states: key entry, busy
 * while the key is checked, and success. Typing updates LicenseKey through a binder. The Activate
 * button passes the key to LicenseService.VerifyAndActivateAsync, and the IsBusy, IsError and
 * IsSuccess flags it sets decide what BuildRenderTree draws on the next render. If the service
 * already reports a license when the page initialises, or once the user confirms success,
 * ContinueToApp forces a full reload of the root route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AccountingSaaS.UI.Components.Pages
{
    [Route("/activation")]
    public class ActivationScreen : ComponentBase
    {
        /// <summary>
        /// Every visible text on the card comes from this service through L.T keys. Only the key
        /// placeholder and the support link are fixed strings.
        /// </summary>
        [Inject] private AccountingSaaS.UI.Services.LocalizationService L { get; set; } = default!;
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private AccountingSaaS.UI.Services.LicenseService LicenseService { get; set; } = default!;

        private string LicenseKey { get; set; } = "";
        private string Message { get; set; } = "";
        /// <summary>
        /// True only while Activate awaits verification. It disables the input and the button and
        /// swaps the button text for a spinner.
        /// </summary>
        private bool IsBusy { get; set; } = false;
        /// <summary>
        /// Set when verification fails or throws. It adds is-invalid to the input and shows Message
        /// in the alert, and it is cleared at the start of each attempt.
        /// </summary>
        private bool IsError { get; set; } = false;
        /// <summary>
        /// Nothing in this class sets it back to false, so after a valid key the card stays on the
        /// success view until the page is left.
        /// </summary>
        private bool IsSuccess { get; set; } = false;

        /// <summary>
        /// Emitted as raw markup at the top of every render. The wrapper is fixed to the full
        /// viewport with a high z-index, so the card covers the rest of the layout.
        /// </summary>
        private const string PageStyles = """
<style>
    .activation-wrapper {
        position: fixed;
        top: 0;
        left: 0;
        width: 100vw;
        height: 100vh;
        z-index: 9999; /* Force on top of everything including sidebar */
        display: flex;
        align-items: center;
        justify-content: center;
        background: linear-gradient(135deg, #f5f7fa 0%, #c3cfe2 100%);
        padding: 2rem;
    }

    .activation-card {
        background: rgba(255, 255, 255, 0.95);
        backdrop-filter: blur(10px);
        border: 1px solid rgba(255, 255, 255, 0.4);
        border-radius: 1rem;
        box-shadow: 0 10px 40px rgba(0, 0, 0, 0.1);
        width: 100%;
        max-width: 500px;
        padding: 3rem;
        animation: fadeInUp 0.5s ease-out forwards;
    }

    @keyframes fadeInUp {
        from { opacity: 0; transform: translateY(20px); }
        to { opacity: 1; transform: translateY(0); }
    }

    .icon-header {
        font-size: 3rem;
        color: #258cfb;
        margin-bottom: 1rem;
    }

    .activation-title {
        font-weight: 700;
        color: #052767;
        margin-bottom: 0.5rem;
    }

    .form-control-lg {
        padding: 0.8rem 1rem;
        font-size: 1.1rem;
    }

    .btn-activate {
        padding: 0.8rem;
        font-weight: 600;
        font-size: 1.1rem;
        transition: all 0.3s ease;
    }
    
    .btn-activate:hover {
        transform: translateY(-2px);
        box-shadow: 0 5px 15px rgba(37, 140, 251, 0.3);
    }
</style>

""";

        /// <summary>
        /// Builds the page by hand. Sequence numbers are fixed per source position, and the two
        /// branches use separate ranges (5–16 for success, 17–64 for entry), so Blazor's diff can
        /// tell them apart. Any new element needs its own new number, and every OpenElement must be
        /// closed inside the same branch.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, PageStyles);
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "activation-wrapper");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "activation-card text-center");

            if (IsSuccess)
            {
                builder.AddMarkupContent(5, "<div class=\"mb-4\"><i class=\"bi bi-patch-check-fill text-success\" style=\"font-size: 4rem;\"></i></div>\n            ");

                builder.OpenElement(6, "h2");
                builder.AddAttribute(7, "class", "activation-title mb-3");
                builder.AddContent(8, L.T("activation.success_title"));
                builder.CloseElement();
                builder.AddMarkupContent(9, "\n            ");

                builder.OpenElement(10, "p");
                builder.AddAttribute(11, "class", "text-muted mb-4");
                builder.AddContent(12, L.T("activation.success_body"));
                builder.CloseElement();

                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "btn btn-success btn-lg w-100 btn-activate");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueToApp));
                builder.AddContent(16, L.T("activation.start"));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(17, "<div class=\"mb-3\"><i class=\"bi bi-shield-lock-fill icon-header\"></i></div>\n            ");

                builder.OpenElement(18, "h2");
                builder.AddAttribute(19, "class", "activation-title");
                builder.AddContent(20, L.T("activation.title"));
                builder.CloseElement();
                builder.AddMarkupContent(21, "\n            ");

                builder.OpenElement(22, "p");
                builder.AddAttribute(23, "class", "text-muted mb-4");
                builder.AddContent(24, L.T("activation.need_key"));
                builder.AddMarkupContent(25, "<br>\n                ");
                builder.AddContent(26, L.T("activation.enter_key"));
                builder.CloseElement();

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "form-floating mb-3 text-start");
                builder.OpenElement(29, "input");
                builder.AddAttribute(30, "type", "text");
                builder.AddAttribute(31, "class", "form-control form-control-lg " + (IsError ? "is-invalid" : ""));
                builder.AddAttribute(32, "id", "licenseKey");
                builder.AddAttribute(33, "placeholder", "XXXX-XXXX-XXXX-XXXX");
                // A bool disabled attribute is written when true and left out entirely when false.
                builder.AddAttribute(34, "disabled", IsBusy);
                builder.AddAttribute(35, "autocomplete", "off");
                builder.AddAttribute(36, "value", BindConverter.FormatValue(LicenseKey));
                // Two-way binding: each keystroke writes the input text into LicenseKey, with null
                // becoming an empty string. The component then re-renders, so the button's
                // disabled state follows what was typed.
                builder.AddAttribute(37, "oninput", EventCallback.Factory.CreateBinder(this, value => LicenseKey = value ?? "", LicenseKey));
                // Tells the renderer that the oninput handler updates value, so the DOM value and
                // the render tree stay in step instead of the typed text being overwritten.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(38, "\n                ");
                builder.OpenElement(39, "label");
                builder.AddAttribute(40, "for", "licenseKey");
                builder.AddContent(41, L.T("activation.key_label"));
                builder.CloseElement();
                builder.CloseElement();

                // Message is shown only inside this error branch.
                if (IsError)
                {
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "alert alert-danger d-flex align-items-center mb-3 text-start");
                    builder.AddAttribute(44, "role", "alert");
                    builder.AddMarkupContent(45, "<i class=\"bi bi-exclamation-triangle-fill me-2\"></i>\n                        ");
                    builder.OpenElement(46, "div");
                    builder.AddContent(47, Message);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "class", "btn btn-primary btn-lg w-100 btn-activate");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
                // Disabled while a check runs or while the key is empty or only whitespace; for
                // example, "   " keeps it disabled.
                builder.AddAttribute(51, "disabled", IsBusy || string.IsNullOrWhiteSpace(LicenseKey));
                if (IsBusy)
                {
                    builder.AddMarkupContent(52, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\"></span>\n                    ");
                    builder.OpenElement(53, "span");
                    builder.AddContent(54, L.T("activation.checking"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(55, "span");
                    builder.AddContent(56, L.T("activation.activate"));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "mt-4");
                builder.OpenElement(59, "a");
                builder.AddAttribute(60, "href", "https://example.com/support");
                builder.AddAttribute(61, "target", "_blank");
                builder.AddAttribute(62, "class", "text-muted small text-decoration-none");
                builder.AddMarkupContent(63, "<i class=\"bi bi-question-circle me-1\"></i> ");
                builder.AddContent(64, L.T("activation.unknown_key"));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Checks the license before the form is used, so an already licensed user is sent straight
        /// on to the main screen.
        /// </summary>
        protected override void OnInitialized()
        {
            // 既にライセンスが有効なら、そのままメイン画面へ誘導
            if (LicenseService.IsLicensed)
            {
                ContinueToApp();
            }
        }

        /// <summary>
        /// Runs through an EventCallback, so ComponentBase re-renders when the method first awaits
        /// and again when it finishes. At the first await IsBusy is already true, which shows the
        /// spinner.
        /// </summary>
        private async Task Activate()
        {
            // Repeats the button's whitespace check in case the handler is reached with a blank
            // key.
            if (string.IsNullOrWhiteSpace(LicenseKey)) return;

            IsBusy = true;
            // Clearing the old error first removes the previous alert and the is-invalid style
            // while the new check runs.
            IsError = false;
            Message = "";

            try
            {
                (bool Valid, string Error) result = await LicenseService.VerifyAndActivateAsync(LicenseKey);
                if (result.Valid)
                {
                    IsSuccess = true;
                    Message = L.T("activation.ok_msg");
                }
                else
                {
                    IsError = true;
                    Message = result.Error;
                }
            }
            catch (Exception ex)
            {
                // An exception from verification becomes an error message built from the localised
                // template plus the exception text, so the form stays usable for another try.
                IsError = true;
                Message = L.T("activation.system_error", ex.Message);
            }
            finally
            {
                // Runs on every outcome, so the input and button are re-enabled even after an
                // exception.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Shared by the already-licensed path in OnInitialized and the success button, so both end
        /// on the root route.
        /// </summary>
        private void ContinueToApp()
        {
            // FullPageReload でメインレイアウトを再描画（認証状態を確定させる）
            NavigationManager.NavigateTo("/", forceLoad: true);
        }
    }
}
