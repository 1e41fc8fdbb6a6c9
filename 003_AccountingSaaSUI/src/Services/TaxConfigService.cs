/*
 * Supplies tax rates, brackets, deductions and invoice credit ratios from one in-memory TaxConfig
 * that the getters and calculators read. The constructor makes sure a Telvoto folder exists under
 * local application data and loads tax_config.json from it. When that file is missing, unreadable
 * or deserializes to null, it falls back to the built-in table in LoadDefaultConfig, so _config is
 * set once construction ends. SyncFromServerAsync later fetches JSON from the API, swaps it in
 * only when ShouldApplyServerConfig accepts it, and writes the raw text back to the same file for
 * the next start. Getters walk _config with null-conditional chains and fall back to constants
 * when a section is absent.
 */
using System.IO;
using System.Text.Json;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// 税制設定を管理するサービス
/// </summary>
public class TaxConfigService
{
    /// <summary>
    /// Used only by SyncFromServerAsync; the service never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The single shared configuration. It is non-null once the constructor ends, because
    /// LoadConfigSync either keeps a deserialized object or installs the defaults, and
    /// SyncFromServerAsync only assigns non-null results. Its sections can still be null when they
    /// come from JSON.
    /// </summary>
    private TaxConfig? _config;
    private readonly string _localConfigPath;
    /// <summary>
    /// Recomputed on every access, so a later change to AuthenticatedApiClient.ApiBaseUrl is picked
    /// up; the trailing slash lets endpoint names be appended directly.
    /// </summary>
    private string _apiBaseUrl => AuthenticatedApiClient.ApiBaseUrl + "/";

    public TaxConfigService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var telvotoDir = Path.Combine(appData, "Telvoto");
        // CreateDirectory succeeds when the folder already exists; creating it here lets
        // SyncFromServerAsync write the cache file without checking first.
        Directory.CreateDirectory(telvotoDir);
        _localConfigPath = Path.Combine(telvotoDir, "tax_config.json");

        // 初期化時にローカル設定を読み込む
        LoadConfigSync();
    }

    /// <summary>
    /// ローカル設定を同期読み込み
    /// </summary>
    private void LoadConfigSync()
    {
        // Read errors and JSON errors are only written to debug output and lead to the defaults,
        // so a corrupt cache never stops construction.
        try
        {
            if (File.Exists(_localConfigPath))
            {
                var json = File.ReadAllText(_localConfigPath);
                // Case-insensitive matching lets camelCase keys such as version or lastUpdated
                // bind to the PascalCase properties; the same options are used for server JSON.
                _config = JsonSerializer.Deserialize<TaxConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // A file whose JSON is the literal null yields null here and so also falls through
                // to the defaults.
                if (_config != null) return;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TaxConfigService] ローカル設定読み込みエラー: {ex.Message}");
        }

        // デフォルト設定を使用
        LoadDefaultConfig();
    }

    /// <summary>
    /// デフォルト設定を読み込み
    /// </summary>
    private void LoadDefaultConfig()
    {
        // 所得税率テーブル
        const int LOWER_BRACKET = 1950000;
        // Each bracket's Deduction keeps the formula continuous at the limits. At 1,950,000 the
        // first bracket gives 1,950,000 × 0.05 = 97,500 and the second gives 1,950,000 × 0.10 −
        // 97,500 = 97,500. At 3,300,000 both neighbouring brackets give 232,500, so the tax does
        // not jump when income crosses a limit.
        const int UPPER_BRACKET = 3300000;
        const int HIGHER_BRACKET = 6950000;
        const int HIGH_BRACKET = 9000000;
        const int VERY_HIGH_BRACKET = 18000000;
        const int SUPER_HIGH_BRACKET = 40000000;

        // Version and LastUpdated set here are what ShouldApplyServerConfig compares the first
        // server response against. One consumption rate is flagged IsDefault for
        // GetDefaultConsumptionTaxRate, and the brackets are in the ascending order that
        // CalculateIncomeTax needs.
        _config = new TaxConfig
        {
            Version = "2026.1",
            LastUpdated = "2026-01-01",
            EffectiveYear = 2026,
            ConsumptionTax = new ConsumptionTaxConfig
            {
                Rates = new List<TaxRate>
                {
                    new TaxRate { Id = "standard", Name = "標準税率", Rate = 0.10m, Description = "一般的な商品・サービス", IsDefault = true },
                    new TaxRate { Id = "reduced", Name = "軽減税率", Rate = 0.08m, Description = "飲食料品（酒類・外食除く）、定期購読新聞", IsDefault = false },
                    new TaxRate { Id = "exempt", Name = "非課税", Rate = 0m, Description = "非課税取引", IsDefault = false }
                }
            },
            IncomeTax = new IncomeTaxConfig
            {
                Brackets = new List<TaxBracket>
                {
                    new TaxBracket { UpperLimit = LOWER_BRACKET, Rate = 0.05m, Deduction = 0 },
                    new TaxBracket { UpperLimit = UPPER_BRACKET, Rate = 0.10m, Deduction = 97500 },
                    new TaxBracket { UpperLimit = HIGHER_BRACKET, Rate = 0.20m, Deduction = 427500 },
                    new TaxBracket { UpperLimit = HIGH_BRACKET, Rate = 0.23m, Deduction = 636000 },
                    new TaxBracket { UpperLimit = VERY_HIGH_BRACKET, Rate = 0.33m, Deduction = 1536000 },
                    new TaxBracket { UpperLimit = SUPER_HIGH_BRACKET, Rate = 0.40m, Deduction = 2796000 },
                    new TaxBracket { UpperLimit = null, Rate = 0.45m, Deduction = 4796000 }
                },
                BasicDeduction = 1230000m,
                BlueReturnDeduction = 650000m,
                TotalDeductionSimplified = 1880000m
            },
            ResidentTax = new ResidentTaxConfig
            {
                IncomeRate = 0.10m,
                PerCapitaLevy = 5000m,
                Description = "住民税均等割（都道府県1,500円+市区町村3,500円）+ 森林環境税1,000円"
            },
            EnterpriseTax = new EnterpriseTaxConfig
            {
                Exemption = 2900000m,
                Rate = 0.05m
            },
            Depreciation = new DepreciationConfig
            {
                DefaultMethod = "straight_line",
                AssetCategories = new List<AssetCategory>
                {
                    new AssetCategory { Id = "computer", Name = "器具備品（パソコン）", UsefulLife = 4, Method = "straight_line" },
                    new AssetCategory { Id = "vehicle_car", Name = "車両運搬具（普通自動車）", UsefulLife = 6, Method = "straight_line" },
                    new AssetCategory { Id = "software", Name = "無形固定資産（ソフトウェア）", UsefulLife = 5, Method = "straight_line" },
                    new AssetCategory { Id = "other", Name = "その他", UsefulLife = 5, Method = "straight_line" }
                }
            },
            InvoiceSystem = new InvoiceSystemConfig
            {
                QualifiedCreditRatio = 1.00m,
                TransitionalMeasures = new List<TransitionalMeasure>
                {
                    new TransitionalMeasure { StartDate = "2023-10-01", EndDate = "2026-09-30", CreditRatio = 0.80m },
                    new TransitionalMeasure { StartDate = "2026-10-01", EndDate = "2029-09-30", CreditRatio = 0.50m },
                    new TransitionalMeasure { StartDate = "2029-10-01", EndDate = null, CreditRatio = 0m }
                }
            }
        };
    }

    /// <summary>
    /// サーバーから設定を同期
    /// </summary>
    public async Task SyncFromServerAsync()
    {
        try
        {
            // A network failure throws and is caught below; a non-success status leaves the
            // current config and cache untouched without any log.
            var response = await _httpClient.GetAsync($"{_apiBaseUrl}tax_config.php");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var serverConfig = JsonSerializer.Deserialize<TaxConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Invalid JSON throws into the catch; a body of null or a config that fails the
                // check is dropped.
                if (serverConfig != null && ShouldApplyServerConfig(serverConfig))
                {
                    // Memory is updated before the file write, so if the write fails the new
                    // config is used until restart while the old cache is loaded next time. The
                    // raw response text is cached, not a re-serialized copy.
                    _config = serverConfig;
                    // ローカルにもキャッシュ
                    await File.WriteAllTextAsync(_localConfigPath, json);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TaxConfigService] サーバー同期エラー: {ex.Message}");
        }
    }

    /// <summary>
    /// Tests run in order and the first true wins: no local config, then any version difference,
    /// then a later parsable LastUpdated, then more transitional measures. For example, an equal
    /// version and date with 3 measures on each side returns false, so an identical response does
    /// not rewrite the cache.
    /// </summary>
    private bool ShouldApplyServerConfig(TaxConfig server)
    {
        if (_config == null) return true;
        // Inequality alone decides, so a server version older than the local one is still applied.
        if (!string.Equals(server.Version, _config.Version, StringComparison.OrdinalIgnoreCase)) return true;
        // Both dates must parse; if either does not, this test is skipped rather than failing the
        // sync.
        if (DateTime.TryParse(server.LastUpdated, out var s) &&
            DateTime.TryParse(_config.LastUpdated, out var l) && s > l) return true;
        // A missing section counts as zero measures.
        var serverMeasures = server.InvoiceSystem?.TransitionalMeasures?.Count ?? 0;
        var localMeasures = _config.InvoiceSystem?.TransitionalMeasures?.Count ?? 0;
        // 最小ガード: 経過措置が減っている場合、極端に古い/誤った設定としてスキップ
        return serverMeasures > localMeasures;
    }

    /// <summary>
    /// 消費税率一覧を取得
    /// </summary>
    public List<TaxRate> GetConsumptionTaxRates()
    {
        // Returns the config's own list, so a caller that changes it changes the shared config; a
        // new empty list is returned when the section is missing.
        return _config?.ConsumptionTax?.Rates ?? new List<TaxRate>();
    }

    /// <summary>
    /// デフォルト消費税率を取得
    /// </summary>
    public decimal GetDefaultConsumptionTaxRate()
    {
        // The first rate flagged IsDefault wins; with none flagged, or no rates, 0.10 is returned.
        return _config?.ConsumptionTax?.Rates?.FirstOrDefault(r => r.IsDefault)?.Rate ?? 0.10m;
    }

    /// <summary>
    /// 消費税率を取得（ID指定）
    /// </summary>
    public decimal GetConsumptionTaxRate(string id)
    {
        // Ids match exactly and case-sensitively. An unknown id falls back to the default rate
        // rather than zero, so exempt gives 0 by lookup while an id that matches nothing gives
        // 0.10 with the built-in table.
        return _config?.ConsumptionTax?.Rates?.FirstOrDefault(r => r.Id == id)?.Rate ?? GetDefaultConsumptionTaxRate();
    }

    /// <summary>
    /// 所得税を計算
    /// </summary>
    public decimal CalculateIncomeTax(decimal taxableIncome)
    {
        // Zero and negative income return 0 before any bracket is read, so a loss never produces a
        // negative tax.
        if (taxableIncome <= 0) return 0m;

        // Brackets are tried in list order and the first whose limit is null or not below the
        // income wins. They must therefore be sorted by ascending UpperLimit, with the open-ended
        // one last.
        var brackets = _config?.IncomeTax?.Brackets ?? new List<TaxBracket>();
        foreach (var bracket in brackets)
        {
            if (bracket.UpperLimit == null || taxableIncome <= bracket.UpperLimit)
            {
                // Example: 5,000,000 passes the 1,950,000 and 3,300,000 brackets and stops at
                // 6,950,000, giving 5,000,000 × 0.20 − 427,500 = 572,500. Floor drops any
                // fraction.
                return Math.Floor(taxableIncome * bracket.Rate - bracket.Deduction);
            }
        }

        // 最高税率を適用
        var lastBracket = brackets.LastOrDefault();
        // Reached only when no bracket has a null limit and the income is above every limit; the
        // last bracket's rate and deduction are then applied anyway.
        if (lastBracket != null)
        {
            return Math.Floor(taxableIncome * lastBracket.Rate - lastBracket.Deduction);
        }

        // An empty or missing bracket list yields zero tax.
        return 0m;
    }

    /// <summary>
    /// 控除合計額を取得
    /// </summary>
    public decimal GetTotalDeductionSimplified()
    {
        // A configured total of zero or less, including one omitted from JSON, is replaced by the
        // sum of the two deductions. With the defaults this is 1,230,000 + 650,000 = 1,880,000,
        // the same as the configured value.
        return _config?.IncomeTax?.TotalDeductionSimplified > 0
            ? _config.IncomeTax.TotalDeductionSimplified
            : (GetBasicDeduction() + GetBlueReturnDeduction());
    }

    /// <summary>
    /// The constant applies only when IncomeTax is missing; a present section that omits the field
    /// gives 0, since the property is a non-nullable decimal.
    /// </summary>
    public decimal GetBasicDeduction() => _config?.IncomeTax?.BasicDeduction ?? 1230000m;

    /// <summary>
    /// Same rule as GetBasicDeduction: a present section without this field returns 0, not 650,000.
    /// </summary>
    public decimal GetBlueReturnDeduction() => _config?.IncomeTax?.BlueReturnDeduction ?? 650000m;

    /// <summary>
    /// 住民税を計算（所得割＋均等割）
    /// </summary>
    public decimal CalculateResidentTax(decimal taxableIncome)
    {
        if (taxableIncome <= 0) return 0m;
        var incomeRate = _config?.ResidentTax?.IncomeRate ?? 0.10m;
        var perCapitaLevy = _config?.ResidentTax?.PerCapitaLevy ?? 5000m;
        // No rounding is applied here. Example with the defaults: 2,000,000 × 0.10 + 5,000 =
        // 205,000; the levy is added only when income is positive, as checked above.
        return taxableIncome * incomeRate + perCapitaLevy;
    }

    /// <summary>
    /// 個人事業税を計算
    /// </summary>
    public decimal CalculateEnterpriseTax(decimal netIncome)
    {
        var exemption = _config?.EnterpriseTax?.Exemption ?? 2900000m;
        var rate = _config?.EnterpriseTax?.Rate ?? 0.05m;
        // Income at or below the exemption clamps to zero and returns 0. Example: 4,000,000 −
        // 2,900,000 = 1,100,000, and 1,100,000 × 0.05 = 55,000, unrounded.
        var taxableAmount = Math.Max(0, netIncome - exemption);
        
        if (taxableAmount <= 0) return 0m;
        return taxableAmount * rate;
    }

    /// <summary>
    /// 資産カテゴリ一覧を取得
    /// </summary>
    public List<AssetCategory> GetAssetCategories()
    {
        return _config?.Depreciation?.AssetCategories ?? new List<AssetCategory>();
    }

    /// <summary>
    /// 適格請求書保存方式の経過措置率を取得
    /// </summary>
    public decimal GetNonQualifiedInvoiceCreditRatio(DateTime transactionDate)
    {
        var transitional = _config?.InvoiceSystem?.TransitionalMeasures;
        // With no measures configured, these fixed cutoffs reproduce the built-in periods: 0.80
        // before the first cutoff, then 0.50, then 0.
        if (transitional == null || !transitional.Any())
        {
            // デフォルトの経過措置期間を使用
            if (transactionDate < new DateTime(2026, 10, 1))
                return 0.80m;
            else if (transactionDate < new DateTime(2029, 10, 1))
                return 0.50m;
            else
                return 0m;
        }

        // Sorting is on the raw strings, which matches date order for zero-padded yyyy-MM-dd text.
        // The first period containing the date wins, so overlapping periods resolve to the
        // earliest start.
        foreach (var measure in transitional.OrderBy(m => m.StartDate))
        {
            // An unparsable start becomes DateTime.MinValue, opening the period on the left
            // instead of skipping it.
            var start = DateTime.TryParse(measure.StartDate, out var s) ? s : DateTime.MinValue;
            // A null, empty or unparsable end leaves the period open-ended.
            var end = string.IsNullOrEmpty(measure.EndDate) ? DateTime.MaxValue : 
                     (DateTime.TryParse(measure.EndDate, out var e) ? e : DateTime.MaxValue);
            
            // The end date parses to midnight, so only the transaction's calendar date is compared
            // with it, keeping the whole last day inside the period.
            if (transactionDate >= start && transactionDate.Date <= end)
                return measure.CreditRatio;
        }

        // A date before every start, or one inside a gap between periods, gets 0.
        return 0m;
    }

    /// <summary>
    /// 適格請求書保存方式での控除率を取得
    /// </summary>
    public decimal GetQualifiedInvoiceCreditRatio()
    {
        // The 1.00 fallback applies only when InvoiceSystem is missing; the class itself also
        // initializes QualifiedCreditRatio to 1.00, so JSON that omits the field keeps that value.
        return _config?.InvoiceSystem?.QualifiedCreditRatio ?? 1.00m;
    }

    /// <summary>
    /// 資産カテゴリー情報を取得
    /// </summary>
    public AssetCategory? GetAssetCategory(string id)
    {
        // Exact, case-sensitive id match; null when nothing matches or the section is missing.
        return _config?.Depreciation?.AssetCategories?.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// デフォルト償却方法を取得
    /// </summary>
    public string GetDefaultDepreciationMethod()
    {
        return _config?.Depreciation?.DefaultMethod ?? "straight_line";
    }
}

// ============================================
// 税制設定クラス
// ============================================

public class TaxConfig
{
    /// <summary>
    /// Version and LastUpdated are the fields ShouldApplyServerConfig compares to decide whether a
    /// server copy replaces this one.
    /// </summary>
    public string Version { get; set; } = "";
    public string LastUpdated { get; set; } = "";
    public int EffectiveYear { get; set; }
    public ConsumptionTaxConfig? ConsumptionTax { get; set; }
    public IncomeTaxConfig? IncomeTax { get; set; }
    public ResidentTaxConfig? ResidentTax { get; set; }
    public EnterpriseTaxConfig? EnterpriseTax { get; set; }
    public DepreciationConfig? Depreciation { get; set; }
    public InvoiceSystemConfig? InvoiceSystem { get; set; }
}

public class ConsumptionTaxConfig
{
    public List<TaxRate> Rates { get; set; } = new();
}

public class TaxRate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Rate { get; set; }
    public string Description { get; set; } = "";
    public bool IsDefault { get; set; }
}

public class IncomeTaxConfig
{
    public List<TaxBracket> Brackets { get; set; } = new();
    public decimal BasicDeduction { get; set; }
    public decimal BlueReturnDeduction { get; set; }
    public decimal TotalDeductionSimplified { get; set; }
}

public class TaxBracket
{
    /// <summary>
    /// Null marks the open-ended top bracket that catches any remaining income; CalculateIncomeTax
    /// stops at the first bracket whose limit is null or reached.
    /// </summary>
    public decimal? UpperLimit { get; set; }
    public decimal Rate { get; set; }
    public decimal Deduction { get; set; }
}

public class ResidentTaxConfig
{
    public decimal IncomeRate { get; set; }
    public decimal PerCapitaLevy { get; set; }
    public string Description { get; set; } = "";
}

public class EnterpriseTaxConfig
{
    public decimal Exemption { get; set; }
    public decimal Rate { get; set; }
    public string Description { get; set; } = "";
}

public class DepreciationConfig
{
    public List<DepreciationMethod> Methods { get; set; } = new();
    public string DefaultMethod { get; set; } = "straight_line";
    public List<AssetCategory> AssetCategories { get; set; } = new();
}

public class DepreciationMethod
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class AssetCategory
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int UsefulLife { get; set; }
    public string Method { get; set; } = "";
}

public class InvoiceSystemConfig
{
    public decimal QualifiedCreditRatio { get; set; } = 1.00m;
    public string Note { get; set; } = "";
    public List<TransitionalMeasure> TransitionalMeasures { get; set; } = new();
}

public class TransitionalMeasure
{
    /// <summary>
    /// Sorted as text and then parsed with DateTime.TryParse in GetNonQualifiedInvoiceCreditRatio,
    /// so year-first text keeps the sort order consistent with the parsed dates.
    /// </summary>
    public string StartDate { get; set; } = "";
    /// <summary>
    /// Null or empty means the period has no end.
    /// </summary>
    public string? EndDate { get; set; }
    public decimal CreditRatio { get; set; }
    public string Description { get; set; } = "";
}
