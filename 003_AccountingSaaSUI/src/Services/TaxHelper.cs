/*
 * Classifies Japanese account names by fixed text tables and turns the result into consumption tax
 * decisions, with small arithmetic and date helpers alongside. IsNonTaxableAccount checks an
 * exact-name set and then substring keywords; GetDefaultTaxRate and IsQualifiedInvoiceApplicable
 * are built on it. InferAccountType runs its own ordered substring tests. Nothing holds state
 * besides the two readonly tables, so each method depends only on its arguments.
 */
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// 消費税計算の共通ヘルパー
/// - 非課税取引の判定
/// - 適格請求書保存方式（インボイス）対応
/// - 内税方式
/// </summary>
public static class TaxHelper
{
    /// <summary>
    /// 非課税取引に該当する勘定科目名のリスト
    /// 消費税法別表第二に基づく非課税取引
    /// </summary>
    private static readonly HashSet<string> NonTaxableAccountNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // 給与所得（雇用関係に基づく給付）
        "給料手当", "給与手当", "賃金", "賞与", "役員報酬", "専従者給与", "雑給",
        // 福利厚生関連
        "福利厚生費", "法定福利費",
        // 保険
        "損害保険料", "生命保険料",
        // 利子
        "支払利息", "利子割引料", "受取利息",
        // 貸倒れ
        "貸倒損失", "貸倒引当金繰入",
        // 減価償却
        "減価償却費", "繰延資産償却",
        // 租税公課
        "租税公課",
        // 事業主関連
        "事業主貸", "事業主借", "元入金",
        // 寄附金
        "寄付金",
        // 受取配当金（有価証券売買）
        "受取配当金"
    };

    /// <summary>
    /// 非課税取引のキーワード（勘定科目名に含まれていればtrue）
    /// </summary>
    private static readonly string[] NonTaxableKeywords = new[]
    {
        "給与", "給料", "賃金", "保険", "利息", "減価償却", "事業主", "寄付", "社会保険"
    };

    /// <summary>
    /// 勘定科目が非課税取引に該当するか判定
    /// </summary>
    public static bool IsNonTaxableAccount(string? accountName)
    {
        // Null or blank names count as taxable, so GetDefaultTaxRate gives such a name 0.10 when
        // the partner is a taxable person.
        if (string.IsNullOrWhiteSpace(accountName)) return false;

        // 完全一致チェック
        if (NonTaxableAccountNames.Contains(accountName)) return true;

        // キーワード部分一致チェック
        foreach (var keyword in NonTaxableKeywords)
        {
            // Substring matching widens the set: 社会保険料 is not in the exact list but contains 保険,
            // so it is non-taxable. The ignore-case option only affects Latin letters.
            if (accountName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 勘定科目から消費税率を自動判定
    /// </summary>
    /// <param name="accountName">勘定科目名</param>
    /// <param name="isTaxablePerson">取引先が課税事業者か</param>
    /// <returns>消費税率（0.10 or 0）</returns>
    public static decimal GetDefaultTaxRate(string? accountName, bool isTaxablePerson)
    {
        // 非課税取引
        if (IsNonTaxableAccount(accountName))
        {
            // This test runs first, so a non-taxable account returns 0 whatever the partner's
            // status. Only 0 or 0.10 can come back; the reduced rate is never chosen here.
            return 0m;
        }

        // 免税事業者からの仕入れは消費税なし
        if (!isTaxablePerson)
        {
            return 0m;
        }

        // デフォルトは標準税率
        return 0.10m;
    }

    /// <summary>
    /// 適格請求書保存方式（インボイス制度）対応チェック
    /// </summary>
    /// <returns>適格請求書として扱えるか</returns>
    public static bool IsQualifiedInvoiceApplicable(string? accountName)
    {
        // 非課税取引は適格請求書の対象外
        return !IsNonTaxableAccount(accountName);
    }

    /// <summary>
    /// 内税方式での消費税額計算（課税対象額から逆算）
    /// </summary>
    /// <param name="amountIncludingTax">税込金額</param>
    /// <param name="taxRate">消費税率</param>
    /// <returns>消費税額</returns>
    public static decimal CalculateInclusiveTaxAmount(decimal amountIncludingTax, decimal taxRate)
    {
        // Zero or negative rates and amounts return 0, so refunds entered as negatives get no tax.
        // Example: 11,000 at 0.10 gives 11,000 × 0.10 ÷ 1.10 = 1,000; 1,234 gives 123.4 ÷ 1.10 =
        // 112.18…, floored to 112.
        if (taxRate <= 0 || amountIncludingTax <= 0) return 0;
        
        // 内税方式: 消費税額 = 税込金額 × 税率 ÷ (1 + 税率)
        return Math.Floor(amountIncludingTax * taxRate / (1 + taxRate));
    }

    /// <summary>
    /// 日付範囲クエリ用のヘルパー（From/End）
    /// 指定日の00:00:00から翌日の00:00:00未満までの範囲
    /// </summary>
    public static DateTime StartOfDay(DateTime date) => date.Date;
    /// <summary>
    /// Pair it with StartOfDay as inclusive start and exclusive end. Comparing with &lt; against
    /// the next midnight covers every tick of the day, which an end of 23:59:59 would miss.
    /// </summary>
    public static DateTime ExclusiveEnd(DateTime date) => date.Date.AddDays(1);

    /// <summary>
    /// 勘定科目名から AccountType を推定する（UI実装版）
    /// </summary>
    public static AccountType InferAccountType(string? accountName)
    {
        // Checks run in order receivables, revenue, asset, liability, equity; the first match wins.
        // Receivables come first, as 受取手形 and 未収入金 hold the revenue fragments 受取 and 収入.
        if (string.IsNullOrWhiteSpace(accountName)) return AccountType.Expense;

        // Substring tests give results such as these: 未収収益 is an asset, not revenue, and 受取利息 and
        // 受取配当金 are revenue. 貸倒引当金 is a liability, while 貸倒引当金繰入 matches no group and ends as an
        // expense. A null or blank name is an expense.
        if (accountName.Contains("受取手形", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("未収", StringComparison.OrdinalIgnoreCase))
            return AccountType.Asset;

        // 収益
        if (accountName.Contains("売上", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("収入", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("受取", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("収益", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("雑収入", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("営業外収益", StringComparison.OrdinalIgnoreCase))
            return AccountType.Revenue;

        // 資産
        if (accountName.Contains("現金", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("預金", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("銀行", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("売掛", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("前払", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("立替", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("仮払", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("固定資産", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("備品", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("車両", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("建物", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("土地", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("有価証券", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("商品", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("棚卸", StringComparison.OrdinalIgnoreCase))
            return AccountType.Asset;

        // 負債
        if (accountName.Contains("買掛", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("未払", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("前受", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("預り", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("仮受", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("借入", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("負債", StringComparison.OrdinalIgnoreCase)
            || (accountName.Contains("引当金", StringComparison.OrdinalIgnoreCase)
                && !accountName.Contains("繰入", StringComparison.OrdinalIgnoreCase)))
            return AccountType.Liability;

        // 資本
        if (accountName.Contains("資本", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("元入", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("事業主", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("繰越", StringComparison.OrdinalIgnoreCase)
            || accountName.Contains("利益剰余", StringComparison.OrdinalIgnoreCase))
            return AccountType.Equity;

        // デフォルト: 費用
        return AccountType.Expense;
    }
}
