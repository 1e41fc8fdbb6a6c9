namespace AccountingSaaS.UI.Components.Pages;

public partial class Profile
{
    /// <summary>
    /// Memo's Save button: stores the department on the local user, then sends it to the server.
    /// A server failure leaves the local save in place and says so.
    /// </summary>
    private async Task SaveProfile()
    {
        successMessage = null;
        errorMessage = null;
        if (user is null)
        {
            errorMessage = "ユーザー情報の読み込みに失敗しました。再ログインをお試しください。";
            return;
        }

        user.Department = department;
        var local = await UserManager.UpdateAsync(user);
        if (!local.Succeeded)
        {
            errorMessage = string.Join(", ", local.Errors.Select(e => e.Description));
            return;
        }

        if (user.CloudUserId is int cloudUserId)
        {
            var (success, _) = await AuthService.UpdateProfileAsync(cloudUserId.ToString(), CredentialProvider.CurrentPassword ?? "", department);
            successMessage = L.T(success ? "profile.updated_server" : "profile.updated_local");
        }
        else
        {
            successMessage = L.T("profile.updated_local");
        }
    }
}
