// Stand-in for the remote backend that ApiConfiguration.BaseUrl names (env TELVOTO_API_BASE_URL):
// backup, receipts, goals and the served data files, at the paths the client builds.
using System.Security.Cryptography;
using System.Text.Json;
using static CloudApi.CloudApiServer;

namespace CloudApi;

public static class FileEndpoints
{
    public static void Map(WebApplication app)
    {
        // CloudBackupService.UploadBackupAsync: multipart user_id, token | password, backup_file (already encrypted).
        app.MapPost("/upload.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var file = f.File("backup_file");
            if (file == null || file.Length == 0) return Fail("backup_file がありません", StatusCodes.Status400BadRequest);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var bytes = ms.ToArray();
            var path = store.BackupPath(user.DataOwnerId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            store.Write(s =>
            {
                File.WriteAllBytes(path, bytes);
                return s.Backups[user.DataOwnerId] = new BackupRecord
                {
                    UpdatedUtc = DateTime.UtcNow, Size = bytes.Length,
                    FileHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                };
            });
            return Ok(new { success = true, message = "Backup uploaded" });
        });

        // CloudBackupService.CheckUpdateAsync: form user_id, token | password.
        app.MapPost("/sync_check.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var backup = store.Read(s => s.Backups.GetValueOrDefault(user.DataOwnerId));
            return backup == null
                ? Fail("No backup found")
                : Ok(new { success = true, updated_at = Iso(backup.UpdatedUtc), file_hash = backup.FileHash, file_size = backup.Size });
        });

        // CloudBackupService.DownloadAndRestoreAsync: form user_id, token | password; answers the stored bytes.
        app.MapPost("/download.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var path = store.BackupPath(user.DataOwnerId);
            var bytes = store.Read(s => s.Backups.ContainsKey(user.DataOwnerId) && File.Exists(path) ? File.ReadAllBytes(path) : null);
            return bytes == null ? Fail("No backup found", StatusCodes.Status404NotFound) : Results.Bytes(bytes, "application/octet-stream", "backup.dat");
        });

        // ReceiptService.UploadAsync: multipart user_id, token | password, file, original_filename, description?, transaction_id?; Bearer.
        app.MapPost("/api/receipts/upload.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var file = f.File("file");
            if (file == null || file.Length == 0) return Fail("ファイルがありません", StatusCodes.Status400BadRequest);
            var original = f["original_filename"] is { Length: > 0 } o ? o : file.FileName;
            var uuid = Guid.NewGuid().ToString();
            var ext = Path.GetExtension(original).ToLowerInvariant();
            var record = new ReceiptRecord
            {
                Uuid = uuid, OwnerId = user.DataOwnerId, OriginalFilename = original, StoredName = uuid + ext,
                FileSize = file.Length, MimeType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
                TransactionId = int.TryParse(f["transaction_id"], out var t) ? t : null,
                Description = f["description"], UploadedUtc = DateTime.UtcNow,
            };
            var path = store.ReceiptPath(record);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var fs = File.Create(path)) await file.CopyToAsync(fs);
            store.Write(s =>
            {
                record.Id = s.NextReceiptId++;
                s.Receipts.Add(record);
                return record;
            });
            return Ok(new { success = true, message = "アップロードしました", receipt = ToJson(record) });
        });

        // ReceiptService.GetListAsync: GET ?user_id&limit&offset[&transaction_id][&unlinked=true]&_t; Bearer.
        app.MapGet("/api/receipts/list.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            int? txId = int.TryParse(f["transaction_id"], out var t) ? t : null;
            var unlinked = f["unlinked"] is "true" or "1";
            var limit = int.TryParse(f["limit"], out var l) && l > 0 ? l : 50;
            var offset = int.TryParse(f["offset"], out var o) && o >= 0 ? o : 0;
            var (total, page) = store.Read(s =>
            {
                var q = s.Receipts.Where(r => r.OwnerId == user.DataOwnerId
                    && (txId == null || r.TransactionId == txId) && (!unlinked || r.TransactionId == null))
                    .OrderByDescending(r => r.UploadedUtc).ThenByDescending(r => r.Id).ToList();
                return (q.Count, q.Skip(offset).Take(limit).Select(ToJson).ToList());
            });
            return Ok(new { success = true, receipts = page, total, limit, offset });
        });

        // ReceiptService.DownloadAsync: GET ?user_id&uuid&_t; Bearer.
        app.MapGet("/api/receipts/download.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var r = Find(store, user, f["uuid"]);
            if (r == null || !File.Exists(store.ReceiptPath(r))) return Fail("領収書が見つかりません", StatusCodes.Status404NotFound);
            return Results.File(store.ReceiptPath(r), r.MimeType, r.OriginalFilename);
        });

        // ReceiptService.DeleteAsync: form user_id, uuid, token | password; Bearer.
        app.MapPost("/api/receipts/delete.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var r = Find(store, user, f["uuid"]);
            if (r == null) return Fail("領収書が見つかりません", StatusCodes.Status404NotFound);
            store.Write(s => s.Receipts.Remove(r));
            File.Delete(store.ReceiptPath(r));
            return Ok(new { success = true, message = "削除しました" });
        });

        // ReceiptService.LinkToTransactionAsync: form user_id, uuid, transaction_id ("" unlinks), token | password; Bearer.
        app.MapPost("/api/receipts/link.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            var raw = f["transaction_id"];
            int? txId = null;
            if (!string.IsNullOrEmpty(raw))
            {
                if (!int.TryParse(raw, out var t)) return Fail("transaction_id が不正です", StatusCodes.Status400BadRequest);
                txId = t;
            }
            var r = Find(store, user, f["uuid"]);
            if (r == null) return Fail("領収書が見つかりません", StatusCodes.Status404NotFound);
            store.Write(s => r.TransactionId = txId);
            return Ok(new { success = true, message = txId == null ? "関連付けを解除しました" : "関連付けました", receipt = ToJson(r) });
        });

        // BusinessGoalsService.TryPullFromCloudAsync: GET ?user_id&_t; Bearer.
        app.MapGet("/api/web/goals.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            JsonElement? goals = store.Read(s => s.Goals.TryGetValue(user.DataOwnerId, out var g) ? g : (JsonElement?)null);
            return Ok(new { success = true, goals });
        });

        // BusinessGoalsService.SyncToCloudAsync: JSON {user_id, goals, token?}; Bearer.
        app.MapPost("/api/web/goals.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            if (f.Json("goals") is not { ValueKind: JsonValueKind.Object } goals) return Fail("goals がありません", StatusCodes.Status400BadRequest);
            store.Write(s => s.Goals[user.DataOwnerId] = goals);
            return Ok(new { success = true, message = "保存しました" });
        });

        // UserSettingsService.TryPullFiscalMonthFromCloudAsync / SyncFiscalMonthToCloudAsync.
        app.MapGet("/api/web/settings.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            int? month = store.Read(s => s.FiscalStartMonths.TryGetValue(user.DataOwnerId, out var m) ? m : (int?)null);
            return Ok(month is { } m ? new { success = true, fiscal_year_start_month = m } : (object)new { success = true });
        });
        app.MapPost("/api/web/settings.php", async (HttpRequest req, Store store) =>
        {
            var f = await Fields.ReadAsync(req);
            var user = Authenticate(req, f, store);
            if (user == null) return Unauthorized();
            if (f.Json("fiscal_year_start_month") is not { ValueKind: JsonValueKind.Number } m || !m.TryGetInt32(out var month) || month is < 1 or > 12)
                return Fail("fiscal_year_start_month がありません", StatusCodes.Status400BadRequest);
            store.Write(s => s.FiscalStartMonths[user.DataOwnerId] = month);
            return Ok(new { success = true });
        });

        // Served from the data files shipped in data/, as NotificationService, TaxConfigService and EtaxConfigService read them.
        app.MapGet("/get_announcements.php", () => DataFile("announcements.json"));
        app.MapGet("/version.json", () => DataFile("version.json"));
        app.MapGet("/tax_config.php", () => DataFile("tax_config.json"));
        app.MapGet("/etax_config.php", () => DataFile("etax_config.json"));
    }

    private static IResult DataFile(string name) =>
        Results.Text(File.ReadAllText(ShippedDataPath(name)), "application/json; charset=utf-8");

    private static ReceiptRecord? Find(Store store, UserRecord user, string? uuid) =>
        store.Read(s => s.Receipts.FirstOrDefault(r => r.OwnerId == user.DataOwnerId && r.Uuid == uuid));

    /// <summary>The receipt fields the client's Receipt model reads.</summary>
    private static object ToJson(ReceiptRecord r) => new
    {
        id = r.Id, uuid = r.Uuid, original_filename = r.OriginalFilename, file_size = r.FileSize,
        mime_type = r.MimeType, transaction_id = r.TransactionId, description = r.Description,
        uploaded_at = r.UploadedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
    };
}
