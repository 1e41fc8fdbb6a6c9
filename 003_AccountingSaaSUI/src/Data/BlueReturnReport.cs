/*
 * Data containers for a blue return report for one year. They hold business details, profit and
 * loss, monthly sales and purchases, the balance sheet, fixed assets with per-asset depreciation
 * rows, the special deduction and the income after it, filing notes, and validation warnings. Each
 * collection and sub-report starts non-null.
 */
namespace AccountingSaaS.UI.Data;

public class BlueReturnReport
{
    public int Year { get; set; }

    // 事業者情報
    public string CompanyName { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string BusinessType { get; set; } = string.Empty;

    // 損益計算書
    public ProfitAndLossReport PL { get; set; } = new();

    // 月別収支
    public List<MonthlyBreakdown> MonthlyData { get; set; } = new();

    // 貸借対照表
    public BalanceSheetReport BS { get; set; } = new();

    // 固定資産台帳
    public List<FixedAsset> FixedAssets { get; set; } = new();
    public List<DepreciationItem> DepreciationItems { get; set; } = new();

    // 青色申告特別控除
    public decimal BlueReturnSpecialDeduction { get; set; }

    // 控除後所得
    public decimal IncomeAfterBlueDeduction { get; set; }

    // e-Tax 提出時の注意喚起（借入金・固定資産など）
    public List<string> FilingLimitations { get; set; } = new();

    // 会計エラー判定
    public List<ValidationWarning> Warnings { get; set; } = new();

    /// <summary>
    /// This is false for an empty warning list and true as soon as one warning has Critical
    /// severity.
    /// </summary>
    public bool HasCriticalErrors =>
        Warnings.Any(w => w.Severity == WarningSeverity.Critical);
}

public class MonthlyBreakdown
{
    /// <summary>
    /// A month's number paired with that month's sales and purchase totals.
    /// </summary>
    public int Month { get; set; }
    public decimal Sales { get; set; }
    public decimal Purchases { get; set; }
}

public class DepreciationItem
{
    public string AssetName { get; set; } = string.Empty;
    public DateTime AcquisitionDate { get; set; }
    public decimal AcquisitionCost { get; set; }
    public int UsefulLife { get; set; }
    /// <summary>
    /// The method label defaults to "定額法" (straight-line).
    /// </summary>
    public string DepreciationMethod { get; set; } = "定額法";
    public decimal DepreciationRate { get; set; }
    public decimal PreviousYearAccumulated { get; set; }
    public decimal CurrentYearDepreciation { get; set; }
    public decimal TotalAccumulated { get; set; }
    public decimal BookValueEnd { get; set; }

    /// <summary>
    /// Defaults to 1.0m when no ratio is set.
    /// </summary>
    public decimal BusinessRatio { get; set; } = 1.0m;
}
