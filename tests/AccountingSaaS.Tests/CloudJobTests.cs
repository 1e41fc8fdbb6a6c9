/*
 * Drives account, licence, backup, team and announcement jobs through the program's own services,
 * which TestProgram builds against the cloud API the tests run against. The tests share one
 * sign-in: a test that logs out signs the owner back in inside a finally block, and others check
 * that a failed login leaves the owner's token in place. The backup test relies on an ordered
 * sequence. It syncs on start so that saves trigger uploads, saves a transaction, and polls until
 * the decrypted cloud copy matches a snapshot of the local database. It then changes a row without
 * SaveChanges and checks that a restore brings back the uploaded value.
 */
using System.Security.Claims;
using System.Text.Json;
using AccountingSaaS.UI;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.Tests;

/// <summary>Jobs 2-4, 16, 17, 19 and 20 through the program's services against the cloud stand-in.</summary>
public class CloudJobTests
{
    [Fact]
    public async Task New_account_registers_verifies_signs_in_as_owner_and_is_unpaid_until_a_plan_is_set()
    {
        // The provider and its authentication state outlast this test, so the finally block below
        // signs the owner in again for the tests that follow.
        var sp = await TestProgram.ServicesAsync();
        var auth = sp.GetRequiredService<DesktopAuthenticationStateProvider>();
        // A fresh Guid in the address keeps each run from registering an address that already
        // exists.
        var email = $"new-{Guid.NewGuid():N}@example.com";
        var reg = await TestProgram.RegisterAsync(email);
        // A new registration must succeed and still need verification; the server's message is
        // shown if it does not.
        Assert.True(reg.Success && reg.RequiresVerification, reg.Message);
        // reg.Code is the verification code that came back with the registration, so no mail is
        // read.
        Assert.True(await TestProgram.VerifyAsync(email, reg.Code!));
        try
        {
            // Logging out first makes the login below start from no session instead of the
            // owner's.
            auth.Logout();
            var login = await auth.LoginAsync(email, TestProgram.Password);

            Assert.True(login.Success, login.ErrorMessage);
            var user = (await auth.GetAuthenticationStateAsync()).User;
            Assert.Equal(email, user.Identity!.Name);
            Assert.True(user.IsInRole("OWNER"));
            // The NameIdentifier claim must carry the same id that the provider exposes as
            // CurrentUserId.
            Assert.Equal(auth.CurrentUserId.ToString(), user.FindFirstValue(ClaimTypes.NameIdentifier));
            Assert.Equal("true", user.FindFirstValue("can_write"));
            Assert.Equal("true", user.FindFirstValue("can_view_reports"));
            using var scope = sp.CreateScope();
            var subscription = scope.ServiceProvider.GetRequiredService<SubscriptionService>();
            // Both status reads pass forceRefresh, so the second read reflects the plan set
            // between them instead of repeating this FREE answer.
            var unpaid = await subscription.GetStatusAsync(forceRefresh: true);
            Assert.True(unpaid.Success);
            // A verified new account signs in as OWNER with full claims but has no access while
            // its plan is FREE.
            Assert.False(unpaid.CanAccess);
            Assert.Equal("FREE", unpaid.PlanType);
            await TestProgram.SetPlanAsync(email);
            var paid = await subscription.GetStatusAsync(forceRefresh: true);
            Assert.True(paid.CanAccess);
            Assert.Equal("ACTIVE", paid.Status);
        }
        finally
        {
            auth.Logout();
            await TestProgram.SignInOwnerAsync();
        }
    }

    [Fact]
    public async Task Wrong_password_and_unverified_logins_fail_with_a_message()
    {
        var auth = await TestProgram.SignInOwnerAsync();
        // Kept so the last assertion can show that neither failed login replaced the owner's
        // session.
        var token = auth.CurrentToken;
        var email = $"unverified-{Guid.NewGuid():N}@example.com";
        Assert.True((await TestProgram.RegisterAsync(email)).Success);

        // This address was registered but never verified, so the correct password must still be
        // refused with RequiresVerification set.
        var unverified = await auth.LoginAsync(email, TestProgram.Password);
        // The wrong password on the same unverified address must fail without
        // RequiresVerification, carrying a non-blank error message instead.
        var wrong = await auth.LoginAsync(email, "not-the-password");

        Assert.False(unverified.Success);
        Assert.True(unverified.RequiresVerification);
        Assert.Equal(email, unverified.Email);
        Assert.False(wrong.Success);
        Assert.False(wrong.RequiresVerification);
        Assert.False(string.IsNullOrWhiteSpace(wrong.ErrorMessage));
        Assert.Equal(token, auth.CurrentToken);
    }

    [Fact]
    public async Task Licence_check_is_refused()
    {
        var auth = await TestProgram.SignInOwnerAsync();
        using var scope = (await TestProgram.ServicesAsync()).CreateScope();
        var licence = scope.ServiceProvider.GetRequiredService<LicenseService>();

        // Both the licence service check and the direct AuthService activation are expected to be
        // refused for this key.
        var check = await licence.VerifyAndActivateAsync("TEST-0000-0000-0000");
        var activate = await scope.ServiceProvider.GetRequiredService<AuthService>()
            .ActivateLicenseAsync(auth.CurrentUserId!.Value.ToString(), null!, "TEST-0000-0000-0000", auth.CurrentToken);

        Assert.False(check.success);
        Assert.False(string.IsNullOrWhiteSpace(check.message));
        // After the refusal the service must not report itself licensed, and the activation answer
        // keeps the plan at FREE.
        Assert.False(licence.IsLicensed);
        Assert.False(activate.Success);
        Assert.Equal("FREE", activate.PlanType);
    }

    [Fact]
    public async Task Backup_is_uploaded_after_a_save_comes_back_byte_for_byte_and_restores()
    {
        var auth = await TestProgram.SignInOwnerAsync();
        var sp = await TestProgram.ServicesAsync();
        var backup = sp.GetRequiredService<CloudBackupService>();
        var userId = auth.CurrentUserId!.Value;
        var token = auth.CurrentToken!;
        await Task.Delay(2500); // lets the save notices of earlier tests run out first
        // As /login does after signing in: decides between local and cloud data, then allows uploads on save.
        Assert.True((await backup.SyncOnStartAsync(userId, token, null)).Success);

        // A unique description lets the restore check below identify this row by content.
        var description = $"backup {Guid.NewGuid():N}";
        int id;
        using (var scope = sp.CreateScope())
        {
            var created = await scope.ServiceProvider.GetRequiredService<TransactionCommandService>().CreateAsync(new Transaction
            {
                Description = description, Amount = 4200m, DebitAccountId = 1, CreditAccountId = 2, IsQualifiedInvoice = false,
            });
            Assert.True(created.success, created.message);
            // The id is kept for the raw UPDATE and the final lookup after the restore.
            id = created.created!.Id;
        }
        // The upload follows the save after 2 s; then the cloud copy, decrypted, is the local database byte for byte.
        var same = false;
        // Polls every 500 ms for at most 40 rounds, about 20 s, and stops at the first match.
        for (var i = 0; i < 40 && !same; i++)
        {
            await Task.Delay(500);
            same = await CloudCopyIsLocalDatabaseAsync(sp, userId, token, auth.CurrentEncryptionKey!);
        }
        Assert.True(same);

        // A change that bypasses SaveChanges, so no new upload follows; the restore must undo it.
        using (var scope = sp.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database
                .ExecuteSqlInterpolatedAsync($"UPDATE Transactions SET Description = 'changed' WHERE Id = {id}");
        // The download returns the copy uploaded before the raw UPDATE, so restoring it must bring
        // back the original description.
        var restored = await backup.DownloadAndRestoreAsync(userId, token, null);

        Assert.True(restored.Success, restored.Message);
        using (var scope = sp.CreateScope())
            Assert.Equal(description, (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Transactions.FindAsync(id))!.Description);
    }

    [Fact]
    public async Task Team_member_added_by_the_owner_is_listed()
    {
        await TestProgram.SignInOwnerAsync();
        using var scope = (await TestProgram.ServicesAsync()).CreateScope();
        var permissions = scope.ServiceProvider.GetRequiredService<PermissionService>();
        var email = $"member-{Guid.NewGuid():N}@example.com";

        // The owner signed in above adds the member with their own password.
        var added = await permissions.AddMemberAsync(email, "Member-Passw0rd!");

        Assert.True(added.success, added.message);
        // Assert.Single with the predicate fails if the new address is missing or listed more than
        // once.
        var member = Assert.Single(await permissions.GetTeamMembersAsync(), m => m.Email == email);
        Assert.Equal("MEMBER", member.Role);
    }

    [Fact]
    public async Task Announcements_and_version_come_from_the_cloud_data_files()
    {
        using var scope = (await TestProgram.ServicesAsync()).CreateScope();
        var notifications = scope.ServiceProvider.GetRequiredService<NotificationService>();
        // Expected values are read from the same data files the cloud API serves, so the test
        // follows those files when they change.
        using var announcementsFile = JsonDocument.Parse(await File.ReadAllTextAsync(CloudApi.CloudApiServer.ShippedDataPath("announcements.json")));
        using var versionFile = JsonDocument.Parse(await File.ReadAllTextAsync(CloudApi.CloudApiServer.ShippedDataPath("version.json")));

        var announcements = await notifications.GetAnnouncementsAsync();
        var version = await notifications.CheckVersionAsync();

        // A null LastError shows that both calls got an answer and did not fall back after an
        // error.
        Assert.Null(notifications.LastError);
        Assert.Equal(announcementsFile.RootElement.GetProperty("data").EnumerateArray().Select(a => a.GetProperty("title").GetString()),
            announcements.Select(a => a.Title));
        Assert.Equal(versionFile.RootElement.GetProperty("latest_version").GetString(), version!.LatestVersion);
        // The update flag must agree with AppVersion's comparison of the running version against
        // the served one, whichever way that comparison goes.
        Assert.Equal(AppVersion.IsNewerVersion(notifications.GetCurrentVersion(), version.LatestVersion), notifications.IsUpdateAvailable);
    }

    /// <summary>The stored backup as download.php answers it to CloudBackupService, decrypted, against a snapshot of the local database.</summary>
    private static async Task<bool> CloudCopyIsLocalDatabaseAsync(IServiceProvider sp, int userId, string token, string key)
    {
        using var http = new HttpClient();
        // Posts user_id and token as form fields and reads the raw encrypted body, without going
        // through CloudBackupService.
        var response = await http.PostAsync(AuthenticatedApiClient.ApiBaseUrl + "/download.php",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["user_id"] = userId.ToString(), ["token"] = token }));
        // A failed download counts as no match, so the polling loop tries again.
        if (!response.IsSuccessStatusCode) return false;
        // The cloud copy is decrypted with the signed-in user's encryption key.
        var cloud = sp.GetRequiredService<BackupEncryptionService>().DecryptWithKey(await response.Content.ReadAsByteArrayAsync(), key);
        var snapshot = Path.GetTempFileName();
        // The live database is copied into a temporary file; that file's bytes are read, and the
        // file is deleted before the comparison.
        SqliteOnlineBackup.CopyTo(sp.GetRequiredService<DbConnectionService>().GetDatabasePath(), snapshot);
        var local = await File.ReadAllBytesAsync(snapshot);
        File.Delete(snapshot);
        // Any byte difference, including a different length, gives false.
        return cloud.SequenceEqual(local);
    }
}
