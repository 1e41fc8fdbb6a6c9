// Stand-in for the remote backend that ApiConfiguration.BaseUrl names (env TELVOTO_API_BASE_URL):
// sign-in, licence (always refused), billing (unpaid) and team endpoints, at the paths the client builds.
using System.Net;
using System.Security.Cryptography;
using static CloudApi.CloudApiServer;

namespace CloudApi;

public static class AccountEndpoints
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromHours(1);

    public static void Map(WebApplication app)
    {
        // AuthService.RegisterAsync / CloudBackupService.RegisterAsync: {email, password}.
        app.MapPost("/register.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var email = f["email"]?.Trim().ToLowerInvariant();
            var password = f["password"];
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(password))
                return Fail("メールアドレスとパスワードを入力してください", StatusCodes.Status400BadRequest);
            var (salt, hash) = Store.HashPassword(password);
            var code = Store.NewVerificationCode();
            var user = store.Write(s =>
            {
                if (s.Users.Any(u => u.Email == email)) return null;
                var u = new UserRecord
                {
                    Id = s.NextUserId++, Email = email, PasswordSalt = salt, PasswordHash = hash,
                    VerificationCode = code, VerificationExpiresUtc = DateTime.UtcNow + CodeLifetime,
                    EncryptionKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                };
                s.Users.Add(u);
                return u;
            });
            if (user == null) return Fail("このメールアドレスは既に登録されています", StatusCodes.Status409Conflict);
            PrintCode(email, code);
            return Ok(new { success = true, message = "確認コードを送信しました。メールをご確認ください。", user_id = user.Id, requires_verification = true, email });
        });

        // VerifyEmail.VerifyCode: {email, code}.
        app.MapPost("/verify_email.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var email = f["email"]?.Trim().ToLowerInvariant();
            var code = f["code"]?.Trim();
            var error = store.Write(s =>
            {
                var u = s.Users.FirstOrDefault(x => x.Email == email);
                if (u == null) return "アカウントが見つかりません";
                if (u.Verified) return null;
                if (u.VerificationCode == null || u.VerificationExpiresUtc < DateTime.UtcNow) return "確認コードの有効期限が切れています。再送信してください";
                if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(u.VerificationCode), System.Text.Encoding.UTF8.GetBytes(code ?? "")))
                    return "確認コードが正しくありません";
                u.Verified = true;
                u.VerificationCode = null;
                u.VerificationExpiresUtc = null;
                return null;
            });
            return error == null ? Ok(new { success = true, message = "メールアドレスを確認しました" }) : Fail(error);
        });

        // VerifyEmail.ResendCode: {email}. A new code replaces the old one.
        app.MapPost("/resend_verification.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var email = f["email"]?.Trim().ToLowerInvariant();
            var code = Store.NewVerificationCode();
            var error = store.Write(s =>
            {
                var u = s.Users.FirstOrDefault(x => x.Email == email);
                if (u == null) return "アカウントが見つかりません";
                if (u.Verified) return "このメールアドレスは既に確認済みです";
                u.VerificationCode = code;
                u.VerificationExpiresUtc = DateTime.UtcNow + CodeLifetime;
                return null;
            });
            if (error != null) return Fail(error);
            PrintCode(email!, code);
            return Ok(new { success = true, message = "確認コードを再送信しました" });
        });

        // AuthService.LoginAsync: {email, password, device_name}; CloudBackupService.LoginAsync: {email, password}.
        app.MapPost("/login.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var email = f["email"]?.Trim().ToLowerInvariant();
            var user = store.Read(s => s.Users.FirstOrDefault(u => u.Email == email));
            if (user == null || !Store.CheckPassword(user, f["password"]))
                return Fail("メールアドレスまたはパスワードが正しくありません");
            if (!user.Verified)
                return Ok(new { success = false, requires_verification = true, email = user.Email, message = "メールアドレスの確認が必要です" });
            var token = Store.NewToken();
            var owner = store.Write(s =>
            {
                s.Tokens[token] = user.Id;
                return s.Users.First(u => u.Id == user.DataOwnerId);
            });
            var (planType, _, expires) = Plan(owner);
            return Ok(new
            {
                success = true, message = "Login successful", token,
                user_id = user.Id, owner_id = user.OwnerId, role = user.Role, roles = new[] { user.Role },
                permissions = Permissions(user), plan_type = planType,
                plan_expires_at = expires is { } e ? Iso(e) : null,
                email = user.Email,
                // Members work on the owner's data, so they get the owner's backup key.
                encryption_key = owner.EncryptionKey,
            });
        });

        // AuthService.LogoutAsync: {token}.
        app.MapPost("/logout.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var token = f["token"];
            if (!string.IsNullOrEmpty(token)) store.Write(s => s.Tokens.Remove(token));
            return Ok(new { success = true, message = "ログアウトしました" });
        });

        // AuthService.UpdateProfileAsync: {user_id, password, department}; the password authenticates.
        app.MapPost("/update_profile.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            store.Write(s => user.Department = f["department"]?.Trim() ?? "");
            return Ok(new { success = true, message = "プロフィールを更新しました" });
        });

        // Licences: LicenseService {key, deviceId, machineName} / {key, deviceId}; AuthService {user_id, license_code, token?}.
        // The stand-in never grants one.
        const string licenceRefused = "ライセンスを認証できませんでした（このサーバーはスタンドインのため、ライセンスは発行・認証されません）";
        app.MapPost("/license_check.php", () => Fail(licenceRefused));
        app.MapPost("/license_deactivate.php", () => Fail(licenceRefused));
        app.MapPost("/license_activate.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            if (req.Headers.Authorization.Count > 0 && Authenticate(req, f, store) == null) return Unauthorized();
            return Fail(licenceRefused);
        });

        // SubscriptionService.GetStatusAsync: GET ?user_id&_t, Bearer. Unpaid (FREE) has no access.
        app.MapGet("/subscription_status.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var (planType, status, expires) = Plan(store.Read(s => s.Users.First(u => u.Id == user.DataOwnerId)));
            return Ok(new
            {
                success = true, status, plan_type = planType, can_access = planType != "FREE",
                days_remaining = expires is { } e ? (int?)Math.Ceiling((e - DateTime.UtcNow).TotalDays) : null,
                trial_ends_at = (string?)null,
                plan_expires_at = expires is { } x ? Iso(x) : null,
                scheduled_deletion_at = (string?)null,
                message = planType == "FREE" ? "未契約（無料プラン）です" : "",
            });
        });

        // SubscriptionService.CreateCheckoutAsync: {plan_type, auth_token}, Bearer.
        app.MapPost("/create_checkout.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            if (Authenticate(req, f, store) == null) return Unauthorized();
            var plan = f["plan_type"];
            if (plan is not ("monthly" or "yearly")) return Fail("plan_type は monthly または yearly です", StatusCodes.Status400BadRequest);
            return Ok(new { success = true, checkout_url = $"{Origin(req)}/billing/checkout?plan={plan}" });
        });

        // SubscriptionService.CreatePortalSessionAsync: {auth_token}, Bearer.
        app.MapPost("/create_portal_session.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            if (Authenticate(req, f, store) == null) return Unauthorized();
            return Ok(new { success = true, url = $"{Origin(req)}/billing/portal" });
        });

        app.MapGet("/billing/{page}", (string page) => Results.Content(
            $"<!DOCTYPE html><html lang=\"ja\"><head><meta charset=\"utf-8\"><title>CloudApi stand-in</title></head><body>" +
            $"<h1>{WebUtility.HtmlEncode(page)}: CloudApi stand-in</h1>" +
            "<p>これは開発用のスタンドイン（CloudApi）です。決済・契約管理は行われません。プランは変更されません。</p>" +
            "<p>This is the CloudApi stand-in for the remote backend. No billing happens here and no plan is granted.</p>" +
            "</body></html>", "text/html; charset=utf-8"));

        // PermissionService.GetTeamMembersAsync: GET ?user_id&_t, Bearer.
        app.MapGet("/list_team.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var users = store.Read(s => s.Users.Where(u => u.DataOwnerId == user.DataOwnerId).OrderBy(u => u.Id)
                .Select(u => new { id = u.Id, email = u.Email, department = u.Department, role = u.Role, permissions = Permissions(u) })
                .ToList());
            return Ok(new { success = true, users });
        });

        // PermissionService.AddMemberAsync: {owner_id, token | password, new_email, new_password}.
        app.MapPost("/add_team_member.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var owner = Authenticate(req, f, store);
            if (owner == null) return Unauthorized();
            if (owner.Role != "OWNER") return Fail("チームを管理できるのはオーナーだけです", StatusCodes.Status403Forbidden);
            var email = f["new_email"]?.Trim().ToLowerInvariant();
            var password = f["new_password"];
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(password))
                return Fail("メールアドレスとパスワードを入力してください");
            var (salt, hash) = Store.HashPassword(password);
            var added = store.Write(s =>
            {
                if (s.Users.Any(u => u.Email == email)) return false;
                s.Users.Add(new UserRecord { Id = s.NextUserId++, Email = email, PasswordSalt = salt, PasswordHash = hash, Verified = true, OwnerId = owner.Id });
                return true;
            });
            return added ? Ok(new { success = true, message = "メンバーを追加しました" }) : Fail("このメールアドレスは既に登録されています");
        });

        // PermissionService.UpdatePermissionsAsync: {owner_id, token | password, target_user_id, permissions: {can_write, can_view_reports}}.
        app.MapPost("/update_permissions.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var owner = Authenticate(req, f, store);
            if (owner == null) return Unauthorized();
            if (owner.Role != "OWNER") return Fail("チームを管理できるのはオーナーだけです", StatusCodes.Status403Forbidden);
            var perms = f.Json("permissions");
            var target = int.TryParse(f["target_user_id"], out var t) ? t : 0;
            var found = store.Write(s =>
            {
                var m = s.Users.FirstOrDefault(u => u.Id == target && u.OwnerId == owner.Id);
                if (m == null) return false;
                if (perms?.TryGetProperty("can_write", out var w) == true) m.CanWrite = w.ValueKind == System.Text.Json.JsonValueKind.True;
                if (perms?.TryGetProperty("can_view_reports", out var r) == true) m.CanViewReports = r.ValueKind == System.Text.Json.JsonValueKind.True;
                return true;
            });
            return found ? Ok(new { success = true, message = "権限を更新しました" }) : Fail("メンバーが見つかりません", StatusCodes.Status404NotFound);
        });

        // PermissionService.DeleteMemberAsync: {owner_id, token | password, target_user_id}.
        app.MapPost("/delete_team_member.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var owner = Authenticate(req, f, store);
            if (owner == null) return Unauthorized();
            if (owner.Role != "OWNER") return Fail("チームを管理できるのはオーナーだけです", StatusCodes.Status403Forbidden);
            var target = int.TryParse(f["target_user_id"], out var t) ? t : 0;
            var removed = store.Write(s =>
            {
                if (s.Users.RemoveAll(u => u.Id == target && u.OwnerId == owner.Id) == 0) return false;
                foreach (var tok in s.Tokens.Where(kv => kv.Value == target).Select(kv => kv.Key).ToList()) s.Tokens.Remove(tok);
                return true;
            });
            return removed ? Ok(new { success = true, message = "削除しました" }) : Fail("メンバーが見つかりません", StatusCodes.Status404NotFound);
        });
    }

    /// <summary>
    /// Test-only (off unless the program is started with --test-endpoints=true or Build(..., enableTestEndpoints: true)):
    /// POST /_test/set_plan {email | user_id, plan_type = "PREMIUM", status = "ACTIVE", plan_expires_at = now + 30 days}.
    /// </summary>
    public static void MapTestEndpoints(WebApplication app)
    {
        app.MapPost("/_test/set_plan", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var email = f["email"]?.Trim().ToLowerInvariant();
            var id = int.TryParse(f["user_id"], out var i) ? i : 0;
            var expires = DateTime.TryParse(f["plan_expires_at"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                ? d : DateTime.UtcNow.AddDays(30);
            var owner = store.Write(s =>
            {
                var u = s.Users.FirstOrDefault(x => x.Email == email || x.Id == id);
                if (u == null) return null;
                var o = s.Users.First(x => x.Id == u.DataOwnerId);
                o.PlanType = f["plan_type"] ?? "PREMIUM";
                o.PlanStatus = f["status"] ?? "ACTIVE";
                o.PlanExpiresUtc = expires;
                return o;
            });
            return owner == null
                ? Fail("user not found", StatusCodes.Status404NotFound)
                : Ok(new { success = true, user_id = owner.Id, plan_type = owner.PlanType, status = owner.PlanStatus, plan_expires_at = Iso(expires) });
        });
    }

    /// <summary>The owner's plan; unpaid (FREE) unless a test set one that has not run out.</summary>
    private static (string PlanType, string Status, DateTime? ExpiresUtc) Plan(UserRecord owner) =>
        owner.PlanType != "FREE" && owner.PlanExpiresUtc > DateTime.UtcNow
            ? (owner.PlanType, owner.PlanStatus, owner.PlanExpiresUtc)
            : ("FREE", "FREE", null);

    private static Dictionary<string, bool> Permissions(UserRecord u) => u.Role == "OWNER"
        ? new() { ["can_write"] = true, ["can_view_reports"] = true }
        : new() { ["can_write"] = u.CanWrite, ["can_view_reports"] = u.CanViewReports };

    private static string Origin(HttpRequest req) => $"{req.Scheme}://{req.Host}{req.PathBase}";

    private static void PrintCode(string email, string code) =>
        Console.WriteLine($"[CloudApi] verification code for {email}: {code}");
}
