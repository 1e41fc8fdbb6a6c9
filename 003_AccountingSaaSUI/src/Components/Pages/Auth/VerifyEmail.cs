/*
 * Renders an email-verification page by building the Blazor render tree by hand. The page has a
 * six-box code entry form, a resend button with a countdown, and a success view once the server
 * accepts the code. The address comes from the route segment and falls back to an "email" query
 * parameter at initialization. Each keystroke updates the shared codeDigits array, and when the
 * joined code reaches six characters OnDigitInput calls VerifyCode, which posts the email and code
 * as JSON and switches to the verified view on success. ResendCode posts only the address and, on
 * success, starts a one-second timer that counts down a cooldown; Dispose stops that timer.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AccountingSaaS.UI.Components.Pages.Auth
{
    /// <summary>
    /// Two routes: the bare path leaves Email null, and the second fills Email from the path
    /// segment.
    /// </summary>
    [Route("/verify-email")]
    [Route("/verify-email/{Email}")]
    public class VerifyEmail : ComponentBase, IDisposable
    {
        /// <summary>
        /// Fixed markup inserted raw through AddMarkupContent, so it is neither HTML-encoded nor
        /// diffed element by element.
        /// </summary>
        private const string HeaderMarkup =
            "<div class=\"verify-header\">" +
            "<svg class=\"verify-icon\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" +
            "<path d=\"M3 8l7.89 5.26a2 2 0 002.22 0L21 8M5 19h14a2 2 0 002-2V7a2 2 0 00-2-2H5a2 2 0 00-2 2v10a2 2 0 002 2z\"></path>" +
            "</svg>\n<h2>メールアドレスの確認</h2></div>";

        /// <summary>
        /// Shown only in the verified branch of the render tree.
        /// </summary>
        private const string CheckIconMarkup =
            "<svg class=\"check-icon\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" +
            "<path d=\"M22 11.08V12a10 10 0 11-5.93-9.14\"></path>\n" +
            "<polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg>\n";

        // 迷惑メール注意
        private const string SpamNoticeMarkup =
            "<div class=\"spam-notice\">" +
            "<svg class=\"info-icon\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" +
            "<circle cx=\"12\" cy=\"12\" r=\"10\"></circle>\n" +
            "<line x1=\"12\" y1=\"16\" x2=\"12\" y2=\"12\"></line>\n" +
            "<line x1=\"12\" y1=\"8\" x2=\"12.01\" y2=\"8\"></line></svg>\n" +
            "<span>メールが届かない場合は、<strong>迷惑メールフォルダ</strong>もご確認ください。</span></div>\n";

        /// <summary>
        /// Rendered only while the code form is visible, not in the verified view.
        /// </summary>
        private const string BackLinkMarkup =
            "<div class=\"back-section\"><a href=\"/login\" class=\"back-link\">← ログイン画面に戻る</a></div>";

        /// <summary>
        /// Emitted after the card on every render; the container is fixed to the full viewport with
        /// z-index 9999, so it covers whatever layout surrounds the page.
        /// </summary>
        private const string StyleMarkup = @"<style>
    .verify-email-container {
        position: fixed;
        top: 0;
        left: 0;
        width: 100vw;
        height: 100vh;
        z-index: 9999;
        display: flex;
        justify-content: center;
        align-items: center;
        padding: 2rem;
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
    }

    .verify-email-card {
        background: var(--bs-body-bg, #fff);
        border-radius: 16px;
        padding: 2.5rem;
        max-width: 450px;
        width: 100%;
        box-shadow: 0 10px 40px rgba(0, 0, 0, 0.2);
    }

    .verify-header {
        text-align: center;
        margin-bottom: 2rem;
    }

    .verify-icon {
        width: 64px;
        height: 64px;
        color: #667eea;
        margin-bottom: 1rem;
    }

    .verify-header h2 {
        margin: 0;
        font-weight: 600;
    }

    .instruction-text {
        text-align: center;
        color: var(--bs-secondary-color, #666);
        margin-bottom: 2rem;
        line-height: 1.6;
    }

    .code-input-group {
        display: flex;
        justify-content: center;
        gap: 0.5rem;
        margin-bottom: 1.5rem;
    }

    .code-digit {
        width: 48px;
        height: 56px;
        text-align: center;
        font-size: 1.5rem;
        font-weight: 600;
        border: 2px solid var(--bs-border-color, #ddd);
        border-radius: 8px;
        outline: none;
        transition: border-color 0.2s;
    }

    .code-digit:focus {
        border-color: #667eea;
        box-shadow: 0 0 0 3px rgba(102, 126, 234, 0.2);
    }

    .verify-btn {
        width: 100%;
        padding: 0.875rem;
        font-size: 1rem;
        font-weight: 600;
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        border: none;
        border-radius: 8px;
    }

    .verify-btn:hover:not(:disabled) {
        transform: translateY(-1px);
        box-shadow: 0 4px 12px rgba(102, 126, 234, 0.4);
    }

    .resend-section {
        text-align: center;
        margin-top: 1.5rem;
    }

    .cooldown-text {
        color: var(--bs-secondary-color, #888);
        font-size: 0.875rem;
    }

    .resend-btn {
        font-size: 0.875rem;
    }

    .back-section {
        text-align: center;
        margin-top: 1rem;
    }

    .back-link {
        color: var(--bs-secondary-color, #666);
        font-size: 0.875rem;
        text-decoration: none;
    }

    .back-link:hover {
        color: #667eea;
    }

    .verified-section {
        text-align: center;
        padding: 2rem 0;
    }

    .check-icon {
        width: 80px;
        height: 80px;
        color: #28a745;
        margin-bottom: 1rem;
    }

    .verified-section p {
        font-size: 1.125rem;
        margin-bottom: 1.5rem;
    }

    .alert {
        padding: 0.75rem 1rem;
        border-radius: 8px;
        margin-bottom: 1rem;
    }

    .alert-danger {
        background: #f8d7da;
        color: #721c24;
        border: 1px solid #f5c6cb;
    }

    .alert-success {
        background: #d4edda;
        color: #155724;
        border: 1px solid #c3e6cb;
    }

    .spam-notice {
        display: flex;
        align-items: center;
        gap: 0.5rem;
        background: #fff3cd;
        color: #856404;
        padding: 0.75rem 1rem;
        border-radius: 8px;
        font-size: 0.875rem;
        margin-top: 1rem;
        border: 1px solid #ffeeba;
    }

    .info-icon {
        width: 20px;
        height: 20px;
        flex-shrink: 0;
        color: #856404;
    }
</style>";

        /// <summary>
        /// Read only in OnInitialized, so a later change to this parameter does not update
        /// displayEmail.
        /// </summary>
        [Parameter]
        public string? Email { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        [Inject]
        private HttpClient HttpClient { get; set; } = default!;

        /// <summary>
        /// Address shown in the instructions and sent in both requests; it stays empty when neither
        /// the route nor the query supplies one, and the requests still send it.
        /// </summary>
        private string displayEmail = "";
        /// <summary>
        /// One entry per box, joined by GetFullCode; OnDigitInput stores "" or a single digit,
        /// while the onchange binder stores the raw box value.
        /// </summary>
        private string[] codeDigits = new string[] { "", "", "", "", "", "" };
        private ElementReference[] digitInputs = new ElementReference[6];
        private string errorMessage = "";
        private string successMessage = "";
        /// <summary>
        /// While true, the inputs and both buttons are disabled and the verify button shows a
        /// spinner.
        /// </summary>
        private bool isLoading;
        private bool isVerified;
        /// <summary>
        /// Seconds left before resending is allowed; any value above zero replaces the resend
        /// button with countdown text.
        /// </summary>
        private int resendCooldown = 0;
        private System.Threading.Timer? cooldownTimer;

        // API Base URL
        private string _apiBaseUrl => AccountingSaaS.UI.Services.AuthenticatedApiClient.ApiBaseUrl + "/";

        /// <summary>
        /// Shape of both endpoints' replies; the lowercase names match the JSON keys because
        /// JsonSerializer's default options compare property names case-sensitively.
        /// </summary>
        private class VerifyResponse
        {
            public bool success { get; set; }
            public string? message { get; set; }
        }

        /// <summary>
        /// Sequence numbers are constants tied to source positions, which the renderer's diff
        /// relies on. The six inputs in the loop reuse 30 to 40 as repeated siblings.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "verify-email-container");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "verify-email-card");
            builder.AddMarkupContent(4, HeaderMarkup);

            // Each request clears both messages first, so at most the latest outcome is shown.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "alert alert-danger");
                builder.AddContent(7, errorMessage);
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(successMessage))
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "alert alert-success");
                builder.AddContent(10, successMessage);
                builder.CloseElement();
            }

            if (isVerified)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "verified-section");
                builder.AddMarkupContent(13, CheckIconMarkup);
                builder.AddMarkupContent(14, "<p>メールアドレスの確認が完了しました！</p>\n");
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "btn btn-primary");
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
                builder.AddMarkupContent(18, "ログインへ進む");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "verify-form");

                builder.OpenElement(21, "p");
                builder.AddAttribute(22, "class", "instruction-text");
                builder.OpenElement(23, "strong");
                builder.AddContent(24, displayEmail);
                builder.CloseElement();
                // displayEmail goes through AddContent above, so it is text-encoded, unlike this
                // literal markup.
                builder.AddMarkupContent(25, " に確認コードを送信しました。<br>\nメール内の6桁のコードを入力してください。\n");
                builder.CloseElement();

                builder.AddMarkupContent(26, "\n");
                builder.AddMarkupContent(27, SpamNoticeMarkup);

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "code-input-group");
                for (int i = 0; i < 6; i++)
                {
                    // Each lambda below captures this per-iteration copy; capturing i itself would
                    // see 6 after the loop and index past the array.
                    var index = i;
                    builder.OpenElement(30, "input");
                    builder.AddAttribute(31, "type", "text");
                    builder.AddAttribute(32, "class", "code-digit");
                    builder.AddAttribute(33, "maxlength", "1");
                    // Runs on every keystroke and handles digit filtering and auto-submit.
                    builder.AddAttribute(34, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnDigitInput(index, e)));
                    builder.AddAttribute(35, "inputmode", "numeric");
                    builder.AddAttribute(36, "pattern", "[0-9]*");
                    builder.AddAttribute(37, "disabled", isLoading);
                    // Bound from codeDigits, so clearing the array after a rejected code empties
                    // the boxes on the next render.
                    builder.AddAttribute(38, "value", BindConverter.FormatValue(codeDigits[index]));
                    // When a box loses focus, writes its raw value into codeDigits;
                    // SetUpdatesAttributeName tells the renderer this binder owns the value
                    // attribute.
                    builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value => codeDigits[index] = value ?? "", codeDigits[index]));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddElementReferenceCapture(40, reference => digitInputs[index] = reference);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(41, "\n");

                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "class", "btn btn-primary verify-btn");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyCode));
                // Any non-empty partial code enables the button; VerifyCode itself rejects codes
                // that are not six characters long.
                builder.AddAttribute(45, "disabled", isLoading || string.IsNullOrEmpty(GetFullCode()));
                if (isLoading)
                {
                    builder.AddMarkupContent(46, "<span class=\"spinner-border spinner-border-sm\"></span>\n");
                    builder.AddMarkupContent(47, "<span>確認中...</span>");
                }
                else
                {
                    builder.AddMarkupContent(48, "<span>確認する</span>");
                }
                builder.CloseElement();

                builder.AddMarkupContent(49, "\n");

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "resend-section");
                if (resendCooldown > 0)
                {
                    builder.OpenElement(52, "p");
                    builder.AddAttribute(53, "class", "cooldown-text");
                    builder.AddMarkupContent(54, "再送信まで ");
                    builder.AddContent(55, resendCooldown);
                    builder.AddMarkupContent(56, " 秒");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(57, "button");
                    builder.AddAttribute(58, "class", "btn btn-link resend-btn");
                    builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResendCode));
                    builder.AddAttribute(60, "disabled", isLoading);
                    builder.AddMarkupContent(61, "\n確認メールを再送信\n");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(62, "\n");
                builder.AddMarkupContent(63, BackLinkMarkup);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(64, "\n");
            builder.AddMarkupContent(65, StyleMarkup);
        }

        protected override void OnInitialized()
        {
            displayEmail = Email ?? "";

            // URLクエリパラメータからも取得
            var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            if (string.IsNullOrEmpty(displayEmail) && !string.IsNullOrEmpty(query["email"]))
            {
                displayEmail = query["email"]!;
            }
        }

        /// <summary>
        /// Empty boxes add nothing, so {"1","2","","4","5","6"} joins to "12456", whose length of 5
        /// blocks submission.
        /// </summary>
        private string GetFullCode()
        {
            return string.Join("", codeDigits);
        }

        /// <summary>
        /// Keeps only the first character and only if it is a digit; any other input clears that
        /// box. Boxes before the last wait 50 ms before the completeness check, and the last box
        /// checks at once. For example, typing 6 into box 5 while the others are filled gives
        /// length 6, and verification starts immediately.
        /// </summary>
        private async Task OnDigitInput(int index, ChangeEventArgs e)
        {
            var value = e.Value?.ToString() ?? "";
            if (!string.IsNullOrEmpty(value) && char.IsDigit(value[0]))
            {
                codeDigits[index] = value[0].ToString();

                if (index < 5)
                {
                    await Task.Delay(50);
                }

                // 全部入力されたら自動で確認
                if (GetFullCode().Length == 6)
                {
                    await VerifyCode();
                }
            }
            else
            {
                codeDigits[index] = "";
            }
        }

        /// <summary>
        /// Posts the six-character code with displayEmail. When it returns early, the error appears
        /// through the re-render that follows the event handler.
        /// </summary>
        private async Task VerifyCode()
        {
            errorMessage = "";
            successMessage = "";

            var code = GetFullCode();
            if (code.Length != 6)
            {
                errorMessage = "6桁のコードを入力してください";
                return;
            }

            // Renders the loading state before the request is awaited, so the spinner and disabled
            // inputs show during the call.
            isLoading = true;
            StateHasChanged();

            try
            {
                var request = new { email = displayEmail, code = code };

                var response = await HttpClient.PostAsJsonAsync(_apiBaseUrl + "verify_email.php", request);
                var content = await response.Content.ReadAsStringAsync();
                // The body is parsed whatever the HTTP status. A JSON literal null gives a null
                // result and the fallback message below, while malformed JSON throws and lands in
                // the catch.
                var result = System.Text.Json.JsonSerializer.Deserialize<VerifyResponse>(content);

                if (result?.success == true)
                {
                    isVerified = true;
                    successMessage = result.message ?? "確認完了";
                }
                else
                {
                    // The server's message is preferred, and the fixed text is used only when it
                    // sent none.
                    errorMessage = result?.message ?? "確認に失敗しました";
                    // コードをクリア
                    for (int i = 0; i < 6; i++) codeDigits[i] = "";
                }
            }
            catch (Exception ex)
            {
                // Network and parse failures alike surface as the exception text; the entered
                // digits are kept.
                errorMessage = "エラー: " + ex.Message;
            }
            finally
            {
                // Runs on every path, so the form is re-enabled even after an exception.
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Same request and reply shape as VerifyCode, but it sends only the address. On success it
        /// shows a fixed message rather than the server's, and the cooldown starts only in that
        /// case.
        /// </summary>
        private async Task ResendCode()
        {
            errorMessage = "";
            successMessage = "";
            isLoading = true;
            StateHasChanged();

            try
            {
                var request = new { email = displayEmail };
                var response = await HttpClient.PostAsJsonAsync(_apiBaseUrl + "resend_verification.php", request);
                var content = await response.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<VerifyResponse>(content);

                if (result?.success == true)
                {
                    successMessage = "確認メールを再送信しました";
                    StartResendCooldown();
                }
                else
                {
                    errorMessage = result?.message ?? "再送信に失敗しました";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "エラー: " + ex.Message;
            }
            finally
            {
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Sets 60 seconds and ticks every 1000 ms after an initial 1000 ms delay, so the count
        /// goes 59 after one second and reaches 0 after sixty. The callback runs off the renderer's
        /// context, so StateHasChanged is marshalled through InvokeAsync, and at zero the timer
        /// disposes itself and the resend button returns.
        /// </summary>
        private void StartResendCooldown()
        {
            resendCooldown = 60;
            cooldownTimer = new System.Threading.Timer(async _ =>
            {
                resendCooldown--;
                await InvokeAsync(StateHasChanged);
                if (resendCooldown <= 0)
                {
                    cooldownTimer?.Dispose();
                    cooldownTimer = null;
                }
            }, null, 1000, 1000);
        }

        /// <summary>
        /// Client-side navigation without a full reload that pushes a new history entry.
        /// </summary>
        private void GoToLogin()
        {
            Navigation.NavigateTo("/login", forceLoad: false, replace: false);
        }

        /// <summary>
        /// Stops a running cooldown timer so no tick calls into the component after it leaves the
        /// page.
        /// </summary>
        public void Dispose()
        {
            cooldownTimer?.Dispose();
        }
    }
}
