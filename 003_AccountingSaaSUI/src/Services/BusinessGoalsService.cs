using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AccountingSaaS.UI.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Services;

public class BusinessGoalsService
{
    private readonly DbConnectionService _dbConnection;
    private readonly DataService _dataService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICredentialProvider _credentials;
    private readonly HttpClient _httpClient;

    public const int MaxGoals = 40;
    public const int MaxLabelLength = 80;
    public const int MaxKeyLength = 64;
    public const int MaxNotesLength = 500;
    public const int MaxDocumentBytes = 64 * 1024;

    private static readonly HashSet<string> AllowedMetrics = new(StringComparer.OrdinalIgnoreCase)
    {
        "revenue",
        "expense",
        "net_income",
        "cash_balance",
        "account_balance",
        "custom",
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public event Action? OnGoalsChanged;

    public BusinessGoalsService(
        DbConnectionService dbConnection,
        DataService dataService,
        IServiceScopeFactory scopeFactory,
        ICredentialProvider credentials,
        HttpClient httpClient)
    {
        _dbConnection = dbConnection;
        _dataService = dataService;
        _scopeFactory = scopeFactory;
        _credentials = credentials;
        _httpClient = httpClient;
    }

    private string GetLocalPath() => _dbConnection.GetDatabasePath() + ".goals.json";

    /// <summary>デフォルト DB（accounting.db）のゴールファイル。ファイル名の拡張子サフィックスは accounting.db.goals.json。</summary>
    private string GetDefaultLocalPath() =>
        Path.Combine(Path.GetDirectoryName(_dbConnection.GetDatabasePath()) ?? "", "accounting.db") + ".goals.json";

    public async Task<BusinessGoalsDocument> LoadAsync()
    {
        var path = GetLocalPath();
        if (!File.Exists(path))
        {
            var defPath = GetDefaultLocalPath();
            // The fallback to the default file applies only when the current database is not the
            // default one; otherwise a missing file just means no goals yet.
            if (!string.Equals(path, defPath, StringComparison.OrdinalIgnoreCase) && File.Exists(defPath))
            {
                // レガシー（AppSettings.json に DB 設定が保存されず Default にフォールバックしていたバグ）で
                // 目標が accounting.db.goals.json に保存されていたケース。消さずに最初の読み込み時に
                // 現在の DB 用ファイルへ移行する。
                try
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // The copy never overwrites, so a file created at the current path in the
                    // meantime is kept. On any failure the old file is read in place and stays
                    // untouched.
                    File.Copy(defPath, path, overwrite: false);
                }
                catch
                {
                    // 移行失敗時は旧ファイルを直接読み続ける（データを失わない）
                    path = defPath;
                }
            }
            else
            {
                return new BusinessGoalsDocument();
            }
        }

        try
        {
            var raw = await File.ReadAllTextAsync(path);
            // An oversized file yields an empty document rather than an error. Callers cannot tell
            // it apart from a missing or unreadable file, and saving then replaces it.
            if (Encoding.UTF8.GetByteCount(raw) > MaxDocumentBytes)
                return new BusinessGoalsDocument();

            var doc = JsonSerializer.Deserialize<BusinessGoalsDocument>(raw, JsonOptions) ?? new BusinessGoalsDocument();
            SanitizeInPlace(doc);
            return doc;
        }
        catch
        {
            return new BusinessGoalsDocument();
        }
    }

    public async Task<(bool ok, string? error)> SaveAsync(BusinessGoalsDocument doc, string source = "manual", bool syncCloud = true)
    {
        var (valid, validationError, clean) = ValidateAndSanitize(doc);
        if (!valid || clean == null)
            return (false, validationError);

        clean.Source = SanitizeToken(source, 32) ?? "manual";
        clean.UpdatedAtUtc = DateTime.UtcNow;
        // Version is always reset to 1 on save, whatever the incoming document carried.
        clean.Version = 1;

        var json = JsonSerializer.Serialize(clean, JsonOptions);
        var utf8NoBom = new UTF8Encoding(false);
        if (utf8NoBom.GetByteCount(json) > MaxDocumentBytes)
            return (false, "目標データが大きすぎます。");

        var path = GetLocalPath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The JSON is written to a temporary file first and copied over the target, so a failed
        // write leaves the previous goals file intact.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, json, utf8NoBom);
        File.Copy(tmp, path, overwrite: true);
        try { File.Delete(tmp); } catch { }

        // The local file is already saved at this point, so a sync failure is swallowed and the
        // save still reports success.
        if (syncCloud && _credentials.HasCredentials)
        {
            try
            {
                await SyncToCloudAsync(clean);
            }
            catch
            {
                // クラウド同期は任意（ローカルは保存済み）
            }
        }

        // Subscribers are notified only after a successful local save, not on validation or size
        // failures.
        OnGoalsChanged?.Invoke();
        return (true, null);
    }

    public async Task<BusinessGoalProgressReport> GetProgressAsync(BusinessGoalsDocument? doc = null)
    {
        doc ??= await LoadAsync();
        var report = new BusinessGoalProgressReport
        {
            Name = doc.Name,
            UpdatedAtUtc = doc.UpdatedAtUtc,
            Source = doc.Source,
            TotalCount = doc.Goals.Count,
        };

        decimal weightSum = 0;
        decimal weightedProgress = 0;

        foreach (var g in doc.Goals)
        {
            var (start, end) = ResolvePeriod(g);
            var actual = await ResolveActualAsync(g, start, end);
            decimal pct;
            // Expenses are scored inversely: at or under target is 100%, and each percent over
            // target costs one point. Example: target 100,000, actual 130,000 gives 100 - 30 =
            // 70%.
            if (string.Equals(g.Metric, "expense", StringComparison.OrdinalIgnoreCase))
            {
                // 経費は小さいほど（目標以内なら）良い
                if (g.Target == 0)
                    pct = actual <= 0 ? 100m : 0m;
                else if (g.Target > 0)
                    pct = actual <= g.Target ? 100m : Math.Clamp(100m - ((actual - g.Target) / g.Target * 100m), 0m, 100m);
                else
                    pct = 0m;
            }
            else
            {
                if (g.Target == 0)
                    pct = actual >= 0 ? 100m : 0m;
                else
                    pct = Math.Clamp(actual / g.Target * 100m, 0m, 999m);
            }

            var item = new BusinessGoalProgressItem
            {
                Id = g.Id,
                Key = g.Key,
                Label = g.Label,
                Metric = g.Metric,
                Unit = g.Unit,
                Target = g.Target,
                Actual = actual,
                ProgressPercent = Math.Round(pct, 1),
                Achieved = pct >= 100m,
                PeriodStart = start,
                PeriodEnd = end,
                Notes = g.Notes,
            };
            report.Items.Add(item);
            if (item.Achieved) report.AchievedCount++;

            // SanitizeInPlace already forces Weight into (0, 100], but a document passed in
            // directly may not have been sanitized, so zero or negative weights count as 1 here.
            var w = g.Weight > 0 ? g.Weight : 1m;
            weightSum += w;
            // Each item is capped at 100 before weighting, so one over-achieved goal cannot lift
            // the overall figure past the others. Example: weights 1 and 3 at 150% and 40% give
            // (100 + 120) / 4 = 55%.
            weightedProgress += Math.Min(pct, 100m) * w;
        }

        report.OverallProgressPercent = weightSum > 0
            ? Math.Round(weightedProgress / weightSum, 1)
            : 0m;
        return report;
    }

    public async Task<MonthlySummaryModel> BuildMonthlySummaryAsync(int year, int month)
    {
        // The year range and the month both get the same exception and parameter name, so callers
        // cannot tell which one was out of range.
        if (year < 2000 || year > 2100 || month < 1 || month > 12)
            throw new ArgumentOutOfRangeException(nameof(month), "無効な年月です。");

        var start = new DateTime(year, month, 1);
        // End is the last calendar day of the month at midnight. Example: February 2024 runs from
        // 2024-02-01 to 2024-02-29.
        var end = start.AddMonths(1).AddDays(-1);

        var pl = await _dataService.GetProfitAndLossAsync(start, end);
        var cash = await _dataService.GetCashBalanceAsync();
        var runway = await _dataService.CalculateCashRunwayAsync();
        var expenses = await _dataService.GetExpenseBreakdownAsync(start, end);
        // Goal progress uses each goal's own period, not the requested month.
        var goals = await GetProgressAsync();

        return new MonthlySummaryModel
        {
            Year = year,
            Month = month,
            PeriodStart = start,
            PeriodEnd = end,
            ProfitAndLoss = pl,
            CashBalance = cash,
            RunwayMonths = runway.RunwayMonths < 999m ? runway.RunwayMonths : null,
            TopExpenses = expenses.Take(8).ToList(),
            GoalProgress = goals,
        };
    }

    private async Task<decimal> ResolveActualAsync(BusinessGoalItem g, DateTime start, DateTime end)
    {
        // Unknown or null metrics fall through to the manual override, and a goal without an
        // override reports 0.
        var metric = (g.Metric ?? "custom").Trim().ToLowerInvariant();
        switch (metric)
        {
            case "revenue":
                return (await _dataService.GetProfitAndLossAsync(start, end)).TotalRevenue;
            case "expense":
                return (await _dataService.GetProfitAndLossAsync(start, end)).TotalExpense;
            case "net_income":
                return (await _dataService.GetProfitAndLossAsync(start, end)).NetIncome;
            case "cash_balance":
                return await _dataService.GetCashBalanceAsync();
            case "account_balance":
                return await GetAccountBalanceAsync(g, end);
            case "custom":
            default:
                return g.CurrentOverride ?? 0m;
        }
    }

    private async Task<decimal> GetAccountBalanceAsync(BusinessGoalItem g, DateTime asOf)
    {
        using var scope = _scopeFactory.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        Account? account = null;
        // A positive AccountId takes precedence, and the name is used only when no valid id is
        // set. The name lookup is an exact match on the trimmed name.
        if (g.AccountId.HasValue && g.AccountId.Value > 0)
            account = await ctx.Accounts.FirstOrDefaultAsync(a => a.Id == g.AccountId.Value);
        else if (!string.IsNullOrWhiteSpace(g.AccountName))
        {
            var name = g.AccountName.Trim();
            account = await ctx.Accounts.FirstOrDefaultAsync(a => a.Name == name);
        }
        if (account == null) return 0m;

        var endEx = TaxHelper.ExclusiveEnd(asOf);
        var debits = await ctx.Transactions
            .Where(t => t.DebitAccountId == account.Id && t.Date < endEx)
            .SumAsync(t => (decimal?)t.Amount) ?? 0m;
        var credits = await ctx.Transactions
            .Where(t => t.CreditAccountId == account.Id && t.Date < endEx)
            .SumAsync(t => (decimal?)t.Amount) ?? 0m;

        // The balance is debits minus credits up to and including the as-of day, so accounts with
        // a normal credit balance come out negative.
        return debits - credits;
    }

    private static (DateTime start, DateTime end) ResolvePeriod(BusinessGoalItem g)
    {
        var today = DateTime.Today;
        // A missing bound defaults to the current calendar year, so goals without a period shift
        // each January.
        var start = g.PeriodStart?.Date ?? new DateTime(today.Year, 1, 1);
        var end = g.PeriodEnd?.Date ?? new DateTime(today.Year, 12, 31);
        // Reversed bounds are swapped instead of rejected.
        if (start > end) (start, end) = (end, start);
        return (start, end);
    }

    public static (bool ok, string? error, BusinessGoalsDocument? doc) ValidateAndSanitize(BusinessGoalsDocument? doc)
    {
        if (doc == null)
            return (false, "目標データが空です。", null);

        // The document is cleaned first and then validated, so unknown metrics are already turned
        // into "custom" and the metric check below only rejects what remains after cleaning.
        SanitizeInPlace(doc);

        // SanitizeInPlace already trims the list to MaxGoals, so this check does not trigger after
        // it.
        if (doc.Goals.Count > MaxGoals)
            return (false, $"目標は最大 {MaxGoals} 件までです。", null);

        foreach (var g in doc.Goals)
        {
            if (string.IsNullOrWhiteSpace(g.Label))
                return (false, "目標の名称（label）は必須です。", null);
            if (!AllowedMetrics.Contains(g.Metric))
                return (false, "未対応の metric です: " + g.Metric, null);
            // Targets and overrides are limited to an absolute value of one trillion.
            if (Math.Abs(g.Target) > 1_000_000_000_000m)
                return (false, "目標値が不正です。", null);
            if (g.CurrentOverride.HasValue && Math.Abs(g.CurrentOverride.Value) > 1_000_000_000_000m)
                return (false, "実績オーバーライドが不正です。", null);
            if (g.Metric.Equals("account_balance", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(g.AccountName) && (!g.AccountId.HasValue || g.AccountId.Value <= 0))
                    return (false, "account_balance には accountName または accountId が必要です。", null);
            }
        }

        return (true, null, doc);
    }

    private static void SanitizeInPlace(BusinessGoalsDocument doc)
    {
        doc.Name = SanitizeText(doc.Name, MaxLabelLength) ?? "経営目標";
        doc.Source = SanitizeToken(doc.Source, 32) ?? "manual";
        doc.Goals ??= new List<BusinessGoalItem>();
        if (doc.Goals.Count > MaxGoals)
            doc.Goals = doc.Goals.Take(MaxGoals).ToList();

        foreach (var g in doc.Goals)
        {
            // An Id that is missing, too long, or not limited to letters, digits, underscore and
            // hyphen is replaced by a new GUID, so ids stay path- and URL-safe.
            if (string.IsNullOrWhiteSpace(g.Id) || g.Id.Length > MaxKeyLength || !Regex.IsMatch(g.Id, @"^[a-zA-Z0-9_\-]+$"))
                g.Id = Guid.NewGuid().ToString("N");
            g.Key = SanitizeToken(g.Key, MaxKeyLength) ?? "";
            // The label falls back to the key. An empty label then fails validation in
            // ValidateAndSanitize.
            g.Label = SanitizeText(g.Label, MaxLabelLength) ?? (string.IsNullOrWhiteSpace(g.Key) ? "" : g.Key);
            g.Metric = SanitizeToken(g.Metric, 32)?.ToLowerInvariant() ?? "custom";
            if (!AllowedMetrics.Contains(g.Metric)) g.Metric = "custom";
            g.Unit = SanitizeToken(g.Unit, 16) ?? "JPY";
            g.AccountName = SanitizeText(g.AccountName, MaxLabelLength);
            g.Notes = SanitizeText(g.Notes, MaxNotesLength);
            if (g.Weight <= 0 || g.Weight > 100) g.Weight = 1;
            if (g.PeriodStart.HasValue) g.PeriodStart = g.PeriodStart.Value.Date;
            if (g.PeriodEnd.HasValue) g.PeriodEnd = g.PeriodEnd.Value.Date;
        }
    }

    private static string? SanitizeText(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = value.Trim();
        // Control characters and angle brackets are removed before truncation, so the length limit
        // applies to the cleaned text.
        s = Regex.Replace(s, @"[\x00-\x1F\x7F<>]", "");
        if (s.Length > maxLen) s = s[..maxLen];
        return s;
    }

    private static string? SanitizeToken(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = value.Trim();
        s = Regex.Replace(s, @"[^a-zA-Z0-9_\-\.]", "");
        if (s.Length > maxLen) s = s[..maxLen];
        // A token made only of disallowed characters becomes null, so callers' defaults apply.
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private async Task SyncToCloudAsync(BusinessGoalsDocument doc)
    {
        if (!_credentials.HasCredentials || _credentials.CurrentUserId is not { } userId)
            return;

        var url = AuthenticatedApiClient.ApiBaseUrl.TrimEnd('/') + "/api/web/goals.php";
        var body = new Dictionary<string, object?>
        {
            ["user_id"] = userId,
            ["goals"] = doc,
        };
        if (!string.IsNullOrEmpty(_credentials.CurrentToken))
            body["token"] = _credentials.CurrentToken!;

        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json"),
        };
        AuthenticatedApiClient.ApplyAuth(req, _credentials);
        using var res = await _httpClient.SendAsync(req);
        // The response status is read but does not change the outcome, so sync failures are not
        // reported.
        _ = res.IsSuccessStatusCode;
    }

    public async Task TryPullFromCloudAsync()
    {
        if (!_credentials.HasCredentials || _credentials.CurrentUserId is not { } userId)
            return;

        try
        {
            using var req = AuthenticatedApiClient.CreateGet("api/web/goals.php", _credentials);
            using var resp = await _httpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;
            var text = await resp.Content.ReadAsStringAsync();
            // Any parse or type error here is caught below and the pull is skipped silently.
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("success", out var ok) || !ok.GetBoolean()) return;
            if (!doc.RootElement.TryGetProperty("goals", out var g)) return;

            var remote = JsonSerializer.Deserialize<BusinessGoalsDocument>(g.GetRawText(), JsonOptions);
            if (remote == null) return;

            var local = await LoadAsync();
            // Last write wins by UpdatedAtUtc. The local save stamps the current time, and cloud
            // sync is disabled so the pulled data is not pushed straight back.
            if (remote.UpdatedAtUtc > local.UpdatedAtUtc)
                await SaveAsync(remote, remote.Source ?? "cloud", syncCloud: false);
        }
        catch
        {
            // ignore
        }
    }
}
