/*
 * Builds the authorized profile page as a hand-written render tree. OnInitializedAsync reads the
 * signed-in principal's claims and matches or creates the local Identity user. It also fetches the
 * subscription status and decrypts the stored agent token into fields, and BuildRenderTree reads
 * those fields on every render. Owners get buttons that ask SubscriptionService for a checkout or
 * billing-portal URL and open it in the system browser. The handlers share isCheckoutBusy,
 * checkoutMessage and checkoutSuccess, and Blazor re-renders after each handler finishes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using System.IO;
using System.Security.Claims;

namespace AccountingSaaS.UI.Components.Pages;

[Authorize]
[Route("/profile")]
public partial class Profile : ComponentBase
{
    /// <summary>
    /// Stays null until OnInitializedAsync resolves it, and remains null when the principal has no
    /// NameIdentifier claim or lookup and creation both fail.
    /// </summary>
    private ApplicationUser? user;
    /// <summary>
    /// Backing value for the memo input, seeded from user.Department and updated on every keystroke
    /// by the binder below.
    /// </summary>
    private string department = "";

    // ライセンス認証用プロパティ
    private string? userPlanType;
    /// <summary>
    /// Set from the plan-expiry claim when it parses, or from a successful license activation.
    /// </summary>
    private DateTime? userPlanExpiresAt;  // 期限（任意項目）
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private IDataProtectionProvider DataProtectionProvider { get; set; } = default!;
    [Inject] private ICredentialProvider CredentialProvider { get; set; } = default!;
    /// <summary>
    /// Left empty when no protected token file exists; a placeholder text replaces it if reading or
    /// decrypting throws.
    /// </summary>
    private string agentApiToken = "";

    // サブスクリプション課金
    [Inject] private SubscriptionService SubscriptionService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Null until GetStatusAsync returns, and stays null if that call throws, which keeps the
    /// "checking" text on screen.
    /// </summary>
    private SubscriptionStatus? subscriptionStatus;
    /// <summary>
    /// Shared by StartCheckout and OpenBillingPortal so all owner billing buttons disable together
    /// while either request runs.
    /// </summary>
    private bool isCheckoutBusy;
    private string? checkoutMessage;
    private bool checkoutSuccess;
    /// <summary>
    /// Opened by OpenSubscriptionPage through the OS shell.
    /// </summary>
    private const string SubscriptionUrl = "https://billing.example/dashboard.html";

    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private UserManager<ApplicationUser> UserManager { get; set; } = default!;
    /// <summary>
    /// Supplies the localized page title through its T lookup.
    /// </summary>
    [Inject] private LocalizationService L { get; set; } = default!;

    /// <summary>
    /// Input and result fields used by ActivateLicense.
    /// </summary>
    private string licenseKey = "";
    private bool isActivating = false;
    private string? activationMessage;
    private bool activationSuccess;

    /// <summary>
    /// Both alerts are shown while non-null and cleared by their close buttons.
    /// </summary>
    private string? successMessage;
    private string? errorMessage;

    /// <summary>
    /// Sequence numbers are literals that follow source order and never repeat, so the diff can
    /// match frames between renders. Each conditional branch owns a separate range: premium uses
    /// 7–15, trial 16–24 and free 25. A plan change therefore swaps whole branches instead of
    /// patching unrelated frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A RenderFragment has its own builder, so sequence 2 here is numbered independently of
        // the outer tree.
        RenderFragment titleContent = title => title.AddContent(2, L.T("profile.title"));
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", titleContent);
        builder.CloseComponent();

        // 見出しとプランバッジ
        builder.OpenElement(4, "h3");
        builder.AddMarkupContent(5, "<i class=\"bi bi-person-circle me-2\"></i>");
        builder.AddContent(6, L.T("profile.title"));
        // Only the exact strings PREMIUM and TRIAL get special badges; null or any other value
        // falls through to the free badge.
        if (userPlanType == "PREMIUM")
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "badge bg-primary ms-3");
            builder.AddAttribute(9, "style", "font-size: 0.9rem; vertical-align: middle;");
            builder.AddMarkupContent(10, "<i class=\"bi bi-patch-check-fill me-1\"></i>Premium Account\r\n");
            if (userPlanExpiresAt.HasValue)
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "ms-1 fw-normal text-white-50");
                builder.AddContent(13, "(");
                // Formatted with the current culture's short date pattern.
                builder.AddContent(14, userPlanExpiresAt.Value.ToShortDateString());
                builder.AddMarkupContent(15, " まで)");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (userPlanType == "TRIAL")
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "badge bg-info ms-3");
            builder.AddAttribute(18, "style", "font-size: 0.9rem; vertical-align: middle;");
            builder.AddMarkupContent(19, "<i class=\"bi bi-hourglass-split me-1\"></i>無料トライアル中\r\n");
            if (userPlanExpiresAt.HasValue)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "ms-1 fw-normal text-white-50");
                builder.AddContent(22, "(");
                builder.AddContent(23, userPlanExpiresAt.Value.ToShortDateString());
                builder.AddMarkupContent(24, " まで)");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(25, "<span class=\"badge bg-secondary ms-3\" style=\"font-size: 0.9rem; vertical-align: middle;\">Free Plan</span>");
        }
        // Closes the h3 opened for the heading and badge.
        builder.CloseElement();

        // The row and column opened here are closed by the last two CloseElement calls at the end
        // of the method.
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "row");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-md-6");

        // 通知
        if (successMessage != null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "alert alert-success alert-dismissible fade show");
            builder.AddContent(33, successMessage);
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "btn-close");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { successMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (errorMessage != null)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "alert alert-danger alert-dismissible fade show");
            builder.AddContent(41, errorMessage);
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "class", "btn-close");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { errorMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // アカウント情報
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "card mb-4");
        builder.AddMarkupContent(49, "<div class=\"card-header\"><i class=\"bi bi-person me-2\"></i>アカウント情報</div>");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "card-body");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "mb-3");
        builder.AddMarkupContent(54, "<label class=\"form-label\">ユーザー名 (Email)</label>");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "class", "form-control");
        // Before the user loads this is null, and Blazor omits a null-valued attribute, so the box
        // renders empty.
        builder.AddAttribute(57, "value", user?.UserName);
        // A name-only attribute is added with value true, rendering the input disabled.
        builder.AddAttribute(58, "disabled");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "mb-3");
        builder.AddMarkupContent(62, "<label class=\"form-label\">メモ</label>");
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "class", "form-control");
        builder.AddAttribute(65, "placeholder", "自由記入欄");
        // FormatValue, CreateBinder and SetUpdatesAttributeName together form two-way binding on
        // oninput. department therefore changes per keystroke instead of on blur.
        builder.AddAttribute(66, "value", BindConverter.FormatValue(department));
        builder.AddAttribute(67, "oninput", EventCallback.Factory.CreateBinder(this, value => department = value, department));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "btn btn-primary");
        // SaveProfile receives the click; department holds whatever the memo box last sent.
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfile));
        builder.AddMarkupContent(72, "<i class=\"bi bi-check-lg me-1\"></i>保存");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // バックアップ設定
        builder.OpenComponent<BackupSettings>(74);
        builder.CloseComponent();

        // AI・外部連携
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "mt-4 mb-4");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "card border-info shadow-sm");
        builder.AddMarkupContent(80, "<div class=\"card-header bg-info text-white\"><i class=\"bi bi-robot me-2\"></i>AI・外部連携 (Agent API)</div>");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "card-body");
        builder.AddMarkupContent(83, "<p class=\"small text-muted mb-2\">Claude Desktop などのMCPクライアントや、外部ツールから連携するためのセッショントークンです。</p>");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "mb-2");
        builder.AddMarkupContent(86, "<label class=\"form-label\">Agent API トークン</label>");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "type", "text");
        builder.AddAttribute(89, "class", "form-control font-monospace bg-light");
        // Read-only so the token can be selected and copied but not edited.
        builder.AddAttribute(90, "value", agentApiToken);
        builder.AddAttribute(91, "readonly");
        builder.CloseElement();
        builder.CloseElement();
        // Static markup with a fixed local endpoint, emitted as one frame.
        builder.AddMarkupContent(93, "<div class=\"mb-2\"><label class=\"form-label\">接続先URL (MCP Server / REST API)</label>\r\n"
            + "<input type=\"text\" class=\"form-control font-monospace bg-light\" value=\"http://127.0.0.1:9477\" readonly></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // サブスクリプション
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "mt-4 mb-4");
        builder.OpenElement(97, "div");
        // ?? binds tighter than ?:, so a null status counts as false. The border is green only
        // when CanAccess is true, and red otherwise, including while loading.
        builder.AddAttribute(98, "class", "card border-" + (subscriptionStatus?.CanAccess ?? false ? "success" : "danger") + " shadow-sm");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "card-body");
        builder.AddMarkupContent(101, "<h5 class=\"card-title\"><i class=\"bi bi-credit-card me-2\"></i>サブスクリプション</h5>");
        if (subscriptionStatus != null)
        {
            builder.OpenElement(102, "p");
            builder.AddAttribute(103, "class", "mb-1");
            builder.AddMarkupContent(104, "状態: ");
            builder.OpenElement(105, "strong");
            builder.AddContent(106, subscriptionStatus.Status);
            builder.CloseElement();
            if (subscriptionStatus.DaysRemaining.HasValue)
            {
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", "text-muted");
                builder.AddMarkupContent(109, "（残り ");
                // DaysRemaining is appended only when it has a value, inside the parenthesised
                // "remaining days" text.
                builder.AddContent(110, subscriptionStatus.DaysRemaining);
                builder.AddMarkupContent(111, " 日）");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(113, "p");
            builder.AddAttribute(114, "class", "small text-muted mb-3");
            builder.AddContent(115, subscriptionStatus.Message);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(116, "<p class=\"text-muted small\">状態を確認中...</p>");
        }

        // Exact string match on the role; every other role, or no loaded user, sees the owner-only
        // notice instead.
        if (user?.Role == "OWNER")
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "d-flex flex-wrap gap-2 mb-2");

            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "class", "btn btn-primary");
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCheckout("monthly")));
            // A false value makes Blazor drop the disabled attribute, so the button is enabled
            // whenever no billing request is running.
            builder.AddAttribute(122, "disabled", isCheckoutBusy);
            if (isCheckoutBusy)
                builder.AddMarkupContent(123, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            builder.AddMarkupContent(124, "月額で契約する");
            builder.CloseElement();

            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "class", "btn btn-outline-secondary");
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBillingPortal));
            builder.AddAttribute(129, "disabled", isCheckoutBusy);
            builder.AddMarkupContent(130, "カード変更・解約");
            builder.CloseElement();

            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "btn btn-link");
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSubscriptionPage));
            builder.AddMarkupContent(135, "公式サイトを開く");
            builder.CloseElement();

            builder.CloseElement();

            // The result alert sits inside the owner block, so non-owners never see checkout
            // messages.
            if (!string.IsNullOrEmpty(checkoutMessage))
            {
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "alert " + (checkoutSuccess ? "alert-success" : "alert-danger") + " py-2 small mb-0");
                builder.AddContent(138, checkoutMessage);
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(139, "<p class=\"small text-muted mb-0\">プラン契約はオーナーのみ行えます。オーナーにアップグレードを依頼してください。</p>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Claims are read first so the plan badge has a value even if the cloud status call fails.
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var principal = authState.User;

        var userId = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // プラン情報の復元
        userPlanType = principal.FindFirst("app_plan_type")?.Value;
        // A missing claim passes null to TryParse, which returns false and leaves the expiry null.
        if (DateTime.TryParse(principal.FindFirst("app_plan_expires")?.Value, out var exp))
            userPlanExpiresAt = exp;

        try
        {
            // Only a successful status overrides the claim's plan, and a null PlanType keeps the
            // claim value. For example, claim TRIAL plus a status with PlanType PREMIUM shows the
            // premium badge.
            subscriptionStatus = await SubscriptionService.GetStatusAsync(true);
            if (subscriptionStatus.Success)
                userPlanType = subscriptionStatus.PlanType ?? userPlanType;
        }
        catch
        {
            // クラウド未接続でもプロフィール画面は表示する
        }

        // Lookup order is by id, then by the identity name as email, then creation. For example,
        // id 42 with no id match but an email match whose CloudUserId is null stores 42 on that
        // user. A non-numeric id still uses the email match but leaves CloudUserId untouched.
        if (userId is not null)
        {
            user = await UserManager.FindByIdAsync(userId);
            if (user is null)
            {
                var email = principal.Identity?.Name ?? "unknown@example.com";
                user = await UserManager.FindByEmailAsync(email);
                if (user is not null && int.TryParse(userId, out var cloudUid))
                {
                    if (user.CloudUserId != cloudUid)
                    {
                        user.CloudUserId = cloudUid;
                        await UserManager.UpdateAsync(user);
                    }
                }
                else if (user is null)
                {
                    // Without a role claim the new local user becomes OWNER, and its Id is the
                    // claim id so later lookups by id succeed.
                    var role = principal.FindFirst(ClaimTypes.Role)?.Value ?? "OWNER";
                    var newUser = new ApplicationUser
                    {
                        Id = userId,
                        UserName = email,
                        Email = email,
                        EmailConfirmed = true,
                        Role = role
                    };
                    if (int.TryParse(userId, out var cloudUidLocal))
                        newUser.CloudUserId = cloudUidLocal;
                    // The user is reloaded after creation so the field holds the stored entity
                    // rather than the local object.
                    var create = await UserManager.CreateAsync(newUser);
                    if (create.Succeeded)
                        user = await UserManager.FindByIdAsync(userId);
                    else
                        errorMessage = "自動復旧失敗: " + string.Join(", ", create.Errors.Select(e => e.Description));
                }
            }
            // A resolved user clears any earlier error. The generic reload message is only written
            // when creation has not already set a more specific one.
            if (user is not null)
            {
                department = user.Department ?? "";
                errorMessage = null;
            }
            else if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = "ユーザー情報の読み込みに失敗しました。再ログインをお試しください。";
            }
        }

        // Runs whether or not a user was resolved, since the token comes from a file and not from
        // the user record.
        LoadAgentApiToken();
    }

    private void LoadAgentApiToken()
    {
        try
        {
            // The token file lives under the current OS user's roaming application-data folder.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var protectedFile = Path.Combine(appData, "Telvoto", "agent-token.enc");
            if (File.Exists(protectedFile))
            {
                // The purpose string must match the one used when the file was written. A
                // different purpose or key ring makes Unprotect throw, which lands in the catch
                // below.
                var protector = DataProtectionProvider.CreateProtector("Telvoto.AgentToken");
                agentApiToken = protector.Unprotect(File.ReadAllText(protectedFile));
            }
        }
        catch
        {
            agentApiToken = "（トークンの読み込みに失敗しました）";
        }
    }

    /// <summary>
    /// A blank key returns silently. Without a loaded user that has a cloud id, activation stops
    /// with an error message and the service is never called.
    /// </summary>
    private async Task ActivateLicense()
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return;
        if (user is null || user.CloudUserId is null)
        {
            activationMessage = "ユーザー情報が正しく読み込まれていません。";
            activationSuccess = false;
            return;
        }
        isActivating = true;
        activationMessage = "ライセンスを認証中...";
        activationSuccess = false;
        // Rendering before the await shows the in-progress message while the service call runs.
        StateHasChanged();

        var token = CredentialProvider.CurrentToken;
        // The cloud user id is sent as text with the credential provider's current token.
        var (success, message, planType, expiresAt) =
            await AuthService.ActivateLicenseAsync(user.CloudUserId.Value.ToString(), null, licenseKey, token);

        if (success)
        {
            activationSuccess = true;
            activationMessage = $"認証成功！プラン: {planType}";
            userPlanType = planType;
            userPlanExpiresAt = expiresAt;

            // The local user record is updated to match; a null plan from the service is stored as
            // FREE, while the in-memory badge uses the raw value.
            if (user is not null)
            {
                user.PlanType = planType ?? "FREE";
                user.PlanExpiresAt = expiresAt;
                await UserManager.UpdateAsync(user);
            }
            // The key is cleared only on success so a failed entry can be corrected and retried.
            licenseKey = "";
        }
        else
        {
            activationSuccess = false;
            activationMessage = $"認証失敗: {message}";
        }
        isActivating = false;
    }

    private void OpenSubscriptionPage()
    {
        try
        {
            // UseShellExecute is needed so the OS hands the URL to the default browser instead of
            // trying to run it as an executable. Launch failures are ignored.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(SubscriptionUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The caller passes the billing interval, monthly from the owner button.
    /// </summary>
    private async Task StartCheckout(string planType)
    {
        isCheckoutBusy = true;
        checkoutMessage = null;
        checkoutSuccess = false;
        // Flushes the spinner and disabled buttons before the awaited request.
        StateHasChanged();

        var (ok, url, message) = await SubscriptionService.CreateCheckoutAsync(planType);
        // A checkout only counts as successful when the service reports ok and returns a non-empty
        // URL; otherwise the service's message is shown as an error.
        if (ok && !string.IsNullOrEmpty(url))
        {
            // Success is set before launching, and the catch overwrites both fields if the browser
            // cannot open.
            checkoutSuccess = true;
            checkoutMessage = "決済ページをブラウザで開きます…";
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                checkoutSuccess = false;
                checkoutMessage = "ブラウザを開けませんでした。公式サイトのダッシュボードから手続きしてください。";
            }
        }
        else
        {
            checkoutSuccess = false;
            checkoutMessage = message;
        }

        // The final state shows in the re-render Blazor performs once the event handler's task
        // completes.
        isCheckoutBusy = false;
    }

    /// <summary>
    /// There is no explicit StateHasChanged here. The busy state still appears because
    /// ComponentBase renders once the awaited call first yields.
    /// </summary>
    private async Task OpenBillingPortal()
    {
        isCheckoutBusy = true;
        checkoutMessage = null;

        // Same ok-and-URL rule as checkout, but success is recorded only after the browser process
        // actually starts.
        var (ok, url, message) = await SubscriptionService.CreatePortalSessionAsync();
        if (ok && !string.IsNullOrEmpty(url))
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                checkoutSuccess = true;
                checkoutMessage = "請求ポータルを開きました。";
            }
            catch
            {
                checkoutSuccess = false;
                checkoutMessage = "ブラウザを開けませんでした。";
            }
        }
        else
        {
            checkoutSuccess = false;
            checkoutMessage = message;
        }

        isCheckoutBusy = false;
    }
}
