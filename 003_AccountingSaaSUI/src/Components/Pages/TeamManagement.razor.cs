/*
 * Renders an owner-only team page that lists the account's members, lets the owner switch two
 * permission flags for each non-owner member, delete members, and add new ones by email and
 * password. The render tree reads the shared fields members, newEmail, newPassword, isBusy and the
 * two message strings, and the event handlers change those fields and call PermissionService.
 * OnInitializedAsync runs LoadMembers first, which sets currentUserId from the signed-in user's
 * NameIdentifier claim; every later add, delete and update call passes that id. After a successful
 * add or delete, and after a failed permission update, LoadMembers replaces the list so the page
 * shows what the service returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components.Authorization;
using AccountingSaaS.UI.Components.Shared;
namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// The Authorize attribute limits this routed page to users in the OWNER role, and the Route
/// attribute serves it at /team.
/// </summary>
[Authorize(Roles = "OWNER")]
[Route("/team")]
public class TeamManagement : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    /// <summary>
    /// L.T supplies only the page title here; the rest of the page text is fixed markup.
    /// </summary>
    [Inject] private LocalizationService L { get; set; } = default!;
    [Inject] private PermissionService PermissionService { get; set; } = default!;

    /// <summary>
    /// Starts as an empty list and is replaced as a whole by LoadMembers; the only in-place change
    /// is UpdatePermission editing a member's Permissions object.
    /// </summary>
    private List<PermissionService.TeamMember> members = new();
    private string newEmail = "";
    private string newPassword = "";
    /// <summary>
    /// Stays 0 when the claim is missing or not an integer, and that value is then what add, delete
    /// and update send to the service.
    /// </summary>
    private int currentUserId;
    private string? successMessage;
    private string? errorMessage;
    /// <summary>
    /// Only the add button reads this flag; the delete button and the permission switches do not
    /// check it.
    /// </summary>
    private bool isBusy = false;

    /// <summary>
    /// Assigned by the reference capture at the end of BuildRenderTree, so it is set once the first
    /// render completes; DeleteMember is only reachable from a rendered button.
    /// </summary>
    ConfirmationModal ConfirmModal = default!;

    /// <summary>
    /// Each integer passed to the builder is a sequence number that Blazor's diff uses to match
    /// frames between renders; they are fixed literals and the same numbers repeat on every loop
    /// iteration, so computing them or changing them per render would make the diff mismatch or
    /// rebuild elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container mt-4");

        builder.OpenElement(2, "h3");
        builder.AddMarkupContent(3, "<i class=\"bi bi-people-fill me-2\"></i>");
        builder.AddContent(4, L.T("team.title"));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n    ");
        builder.AddMarkupContent(6, "<p class=\"text-muted\">あなたのアカウントに紐づくサブユーザーを管理します。（最大二名）</p>");

        if (!string.IsNullOrEmpty(successMessage))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert alert-success alert-dismissible fade show");
            builder.AddAttribute(9, "role", "alert");
            builder.AddContent(10, successMessage);
            builder.AddMarkupContent(11, "\r\n            ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn-close");
            // The close button only clears the message; the event callback re-renders the
            // component, and the alert disappears because the condition above is then false.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => successMessage = null));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert alert-danger alert-dismissible fade show");
            builder.AddAttribute(18, "role", "alert");
            builder.AddContent(19, errorMessage);
            builder.AddMarkupContent(20, "\r\n            ");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "btn-close");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => errorMessage = null));
            builder.CloseElement();
            builder.CloseElement();
        }

        // メンバー一覧
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "card shadow-sm mb-4");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "card-header");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "fw-bold");
        builder.AddMarkupContent(31, "メンバー一覧 (");
        // The count includes the owner, since every returned member gets a row and only the
        // controls are hidden for OWNER.
        builder.AddContent(32, members.Count);
        builder.AddContent(33, " / 3)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n        ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "list-group list-group-flush");
        if (members == null)
        {
            builder.AddMarkupContent(37, "<div class=\"list-group-item text-center py-4\">Loading...</div>");
        }
        else
        {
            foreach (var member in members)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "list-group-item d-flex justify-content-between align-items-center");

                builder.OpenElement(40, "div");
                builder.OpenElement(41, "h6");
                builder.AddAttribute(42, "class", "mb-0");
                builder.AddContent(43, member.Email);
                builder.CloseElement();
                builder.AddMarkupContent(44, "\r\n                            ");
                builder.OpenElement(45, "small");
                builder.AddAttribute(46, "class", "text-muted d-block");
                builder.AddContent(47, member.Department);
                builder.CloseElement();
                builder.AddMarkupContent(48, "\r\n                            ");
                builder.OpenElement(49, "small");
                builder.AddAttribute(50, "class", "text-muted");
                builder.AddContent(51, "Role: ");
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "badge " + (member.Role == "OWNER" ? "bg-primary" : "bg-secondary"));
                builder.AddContent(54, member.Role);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Owner rows get no switches and no delete button, so the owner cannot remove or
                // restrict their own entry from this page.
                if (member.Role != "OWNER")
                {
                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "d-flex align-items-center");

                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "form-check form-switch me-3");
                    builder.OpenElement(59, "input");
                    builder.AddAttribute(60, "class", "form-check-input");
                    builder.AddAttribute(61, "type", "checkbox");
                    // With no Permissions object both switches render checked; a member whose
                    // Permissions is null shows write on and reports on.
                    builder.AddAttribute(62, "checked", member.Permissions?.CanWrite ?? true);
                    // The handler sends the new state of this switch together with the current
                    // state of the other one, because UpdatePermission always writes both flags;
                    // with CanWrite true and CanViewReports false, unchecking write calls
                    // UpdatePermission(member, false, false).
                    builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        e => UpdatePermission(member, (bool)e.Value!, member.Permissions?.CanViewReports ?? true)));
                    builder.CloseElement();
                    builder.AddMarkupContent(64, "\r\n                                    ");
                    builder.AddMarkupContent(65, "<label class=\"form-check-label\">書き込み</label>");
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\r\n                                ");

                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "form-check form-switch me-3");
                    builder.OpenElement(69, "input");
                    builder.AddAttribute(70, "class", "form-check-input");
                    builder.AddAttribute(71, "type", "checkbox");
                    builder.AddAttribute(72, "checked", member.Permissions?.CanViewReports ?? true);
                    builder.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        e => UpdatePermission(member, member.Permissions?.CanWrite ?? true, (bool)e.Value!)));
                    builder.CloseElement();
                    builder.AddMarkupContent(74, "\r\n                                    ");
                    builder.AddMarkupContent(75, "<label class=\"form-check-label\">レポート閲覧</label>");
                    builder.CloseElement();
                    builder.AddMarkupContent(76, "\r\n                                ");

                    builder.OpenElement(77, "button");
                    builder.AddAttribute(78, "class", "btn btn-outline-danger btn-sm");
                    // The click only starts DeleteMember, which asks for confirmation before
                    // anything is deleted.
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteMember(member)));
                    builder.AddAttribute(80, "title", "削除");
                    builder.AddMarkupContent(81, "<i class=\"bi bi-trash\"></i>");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // 新規メンバー追加
        if (members != null && members.Count < 3)
        {
            // The add form shows while fewer than three members are listed; at three or more the
            // info alert in the else branch replaces it.
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "card shadow-sm");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "card-body");
            builder.AddMarkupContent(86, "<h5 class=\"card-title mb-3\">新規メンバー追加</h5>\r\n                ");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "row g-3");

            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "col-md-5");
            builder.OpenElement(91, "input");
            builder.AddAttribute(92, "type", "email");
            builder.AddAttribute(93, "class", "form-control");
            builder.AddAttribute(94, "placeholder", "Email Address");
            builder.AddAttribute(95, "value", BindConverter.FormatValue(newEmail));
            // CreateBinder updates newEmail on the input's change event, and
            // SetUpdatesAttributeName tells the renderer that this event changes the value
            // attribute, so typed text is kept across re-renders.
            builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newEmail = value, newEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n                    ");

            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "col-md-5");
            builder.OpenElement(100, "input");
            builder.AddAttribute(101, "type", "password");
            builder.AddAttribute(102, "class", "form-control");
            builder.AddAttribute(103, "placeholder", "Password");
            builder.AddAttribute(104, "value", BindConverter.FormatValue(newPassword));
            builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newPassword = value, newPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                    ");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "col-md-2");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "class", "btn btn-success w-100");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMember));
            // isBusy is set before AddMember's first await, so the render Blazor performs at that
            // await already shows the button disabled until the service call returns.
            builder.AddAttribute(112, "disabled", isBusy);
            builder.AddMarkupContent(113, "追加");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(114, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle me-2\"></i>メンバー上限に達しています。\r\n        </div>");
        }

        builder.CloseElement();
        builder.AddMarkupContent(115, "\r\n\r\n");

        builder.OpenComponent<ConfirmationModal>(116);
        // Stores the rendered modal instance so DeleteMember can call ShowDeleteAsync on it.
        builder.AddComponentReferenceCapture(117, value => ConfirmModal = (ConfirmationModal)value);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadMembers();
    }

    private async Task LoadMembers()
    {
        var user = (await AuthStateProvider.GetAuthenticationStateAsync()).User;
        var idClaim = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // TryParse fails on a null or non-numeric claim, and then neither currentUserId nor
        // members changes.
        if (int.TryParse(idClaim, out int myId))
        {
            currentUserId = myId;
            members = await PermissionService.GetTeamMembersAsync(myId);
        }
    }

    // ★メンバー追加
    private async Task AddMember()
    {
        // Empty fields stop here before any other state changes, so isBusy and any earlier success
        // message stay as they were.
        if (string.IsNullOrEmpty(newEmail) || string.IsNullOrEmpty(newPassword))
        {
            errorMessage = "Emailとパスワードを入力してください。";
            return;
        }

        isBusy = true;
        // Both messages are cleared so only the outcome of this attempt is shown.
        errorMessage = null; successMessage = null;

        (bool Success, string Message) result = await PermissionService.AddMemberAsync(currentUserId, newEmail, newPassword);

        if (result.Success)
        {
            successMessage = "メンバーを追加しました。";
            // The inputs are cleared only on success, so a failed entry stays in place to be
            // corrected.
            newEmail = ""; newPassword = "";
            // Reloading shows the new member and updates the count, which can hide the add form
            // once three members are listed.
            await LoadMembers(); // リスト再読み込み
        }
        else
        {
            errorMessage = "エラー: " + result.Message;
        }
        isBusy = false;
    }

    // ★メンバー削除
    private async Task DeleteMember(PermissionService.TeamMember member)
    {
        var confirmed = await ConfirmModal.ShowDeleteAsync("を削除してもよろしいですか？\nこの操作は取り消せません。", member.Email);
        // When the user cancels, nothing is sent and no state changes.
        if (!confirmed) return;

        isBusy = true;
        errorMessage = null; successMessage = null;

        (bool Success, string Message) result = await PermissionService.DeleteMemberAsync(currentUserId, member.Id);

        if (result.Success)
        {
            successMessage = "メンバーを削除しました。";
            // Reloading removes the deleted row and can bring the add form back once fewer than
            // three members are listed.
            await LoadMembers();
        }
        else
        {
            errorMessage = "削除エラー: " + result.Message;
        }
        isBusy = false;
    }

    // ★権限更新
    private async Task UpdatePermission(PermissionService.TeamMember member, bool canWrite, bool canView)
    {
        // A missing PermissionSet is created so both flags can be assigned; both are overwritten
        // on the next lines, so the new set's own defaults are not kept.
        if (member.Permissions == null) member.Permissions = new PermissionService.PermissionSet();

        // 楽観的UI更新
        member.Permissions.CanWrite = canWrite;
        // The flags are written before the service call, so the switches keep the new state while
        // the call is in flight.
        member.Permissions.CanViewReports = canView;

        (bool Success, string Message) result = await PermissionService.UpdatePermissionsAsync(currentUserId, member.Id, canWrite, canView);
        // Unlike add and delete, this method neither sets isBusy nor clears successMessage.
        if (!result.Success)
        {
            errorMessage = "権限更新に失敗しました: " + result.Message;
            // Reloading replaces the list with the service's data, discarding the local edits made
            // above.
            await LoadMembers(); // 失敗したら元に戻す
        }
        else
        {
            // Requests a re-render so the switches reflect the saved flags.
            StateHasChanged(); // 画面更新
        }
    }
}
