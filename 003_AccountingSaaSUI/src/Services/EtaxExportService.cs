/*
 * Builds the e-Tax blue-return XML for a report and user, and returns it as UTF-8 bytes. Expense
 * lines are mapped to form codes through EtaxConfigService or the caller's custom mappings.
 * Unmapped expenses become numbered free accounts up to a configured limit, and the remainder
 * folds into the misc-expense code. Monthly sales and purchases, depreciation assets and mapped
 * balance-sheet lines are added as further element groups inside one KOA210 section. That section
 * sits beside a GEP040 header holding the creation date, tax office and preparer, and the config
 * service is only read, never changed.
 */
using System.Xml.Linq;
using System.Text;
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services;

public class EtaxExportService
{
    /// <summary>
    /// Supplies account-to-code mappings and the free-account limit; every code lookup in this
    /// class goes through it.
    /// </summary>
    private readonly EtaxConfigService _configService;

    /// <summary>
    /// Fails at construction on a null config service, so later lookups never meet a null
    /// reference.
    /// </summary>
    public EtaxExportService(EtaxConfigService configService)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
    }
    /// <summary>
    /// customMappings keys are report account names; each value is either a name the config service
    /// can map or a code starting with "KOA" that is used as is. Amounts are floored with
    /// Math.Floor, so 12.9 becomes 12 and -1.5 becomes -2.
    /// </summary>
    public byte[] GenerateBlueReturnXtx(BlueReturnReport report, ApplicationUser user, Dictionary<string, string>? customMappings = null)
    {
        XNamespace shotoku = "http://xml.e-tax.nta.go.jp/XSD/shotoku";
        
        // Local clock time; only its year, month and day are used, for the GEP040 creation date,
        // independent of the report year.
        var now = DateTime.Now;
        int year = now.Year;
        int month = now.Month;
        int day = now.Day;

        // report.Year is a Western calendar year, so 2024 gives 6 for the 令和 heading.
        int reiwaYear = ToReiwaYear(report.Year);

        // 勘定科目大分類別の集計 (マッピング表を参照及び自由科目をチェック)
        // KOA212 の小科目コードを動的に採番する
        var categoryTotals = new Dictionary<string, long>();
        // Unmapped expenses keyed by account name, later turned into numbered free-account
        // entries.
        var freeAccountTotals = new Dictionary<string, long>();
        // Sum of free accounts beyond the configured limit, later added to the misc-expense code.
        long overlimitMiscTotal = 0;

        foreach (var exp in report.PL.Expenses)
        {
            // Flooring happens before the zero test, so an amount of 0.7 becomes 0 and the line is
            // skipped.
            long amt = (long)Math.Floor(exp.Amount);
            if (amt == 0) continue;

            // 1. ユーザーのカスタム手動紐付け指定があれば最優先
            string? mappedCode = null;
            // A custom entry replaces the default lookup entirely: if it neither maps nor starts
            // with "KOA", the account goes to the free-account path even when its own name would
            // have mapped.
            if (customMappings != null && customMappings.TryGetValue(exp.AccountName, out string? customMapping))
            {
                // 大中小カテゴリ名による直接指定（中間集計）か、明細コード直接か
                mappedCode = _configService.MapAccountName(customMapping, "Expenses") ?? (customMapping.StartsWith("KOA") ? customMapping : null);
            }
            else
            {
                mappedCode = _configService.MapAccountName(exp.AccountName, "Expenses");
            }
            
            // Several accounts mapping to the same code are summed into a single element.
            if (!string.IsNullOrEmpty(mappedCode))
            {
                if (!categoryTotals.ContainsKey(mappedCode)) categoryTotals[mappedCode] = 0;
                categoryTotals[mappedCode] += amt;
            }
            else
            {
                if (!freeAccountTotals.ContainsKey(exp.AccountName)) freeAccountTotals[exp.AccountName] = 0;
                freeAccountTotals[exp.AccountName] += amt;
            }
        }

        var freeList = new List<XElement>();
        int freeCount = 0;
        int maxFreeLimit = _configService.GetMaxFreeAccounts();
        foreach (var kvp in freeAccountTotals)
        {
            // Free accounts are numbered in the dictionary's enumeration order; those past the
            // limit are not written individually.
            if (freeCount < maxFreeLimit)
            {
                int freeIdx = freeCount + 1;
                // Each free account yields a name/amount pair: index 1 gives KOA2120901 for the
                // name and KOA2120911 for the amount.
                freeList.Add(new XElement(shotoku + $"KOA212{(900 + freeIdx):D4}", kvp.Key));
                freeList.Add(new XElement(shotoku + $"KOA212{(910 + freeIdx):D4}", kvp.Value));
                freeCount++;
            }
            else
            {
                // 上限を超えた分は雑費へ合算
                overlimitMiscTotal += kvp.Value;
            }
        }

        // 上限超過分が発生した場合は雑費に集約する
        if (overlimitMiscTotal > 0)
        {
            // Falls back to KOA2120000 when 雑費 has no mapping; the overflow adds to any amount
            // already mapped to that code.
            string miscCode = _configService.MapAccountName("雑費", "Expenses") ?? "KOA2120000";
            if (!categoryTotals.ContainsKey(miscCode)) categoryTotals[miscCode] = 0;
            categoryTotals[miscCode] += overlimitMiscTotal;
        }

        var detailList = new List<XElement>();
        foreach (var kvp in categoryTotals)
        {
            // Mapped codes become element names directly, so each must be a valid XML name.
            detailList.Add(new XElement(shotoku + kvp.Key, kvp.Value));
        }
        // Free-account pairs follow all mapped categories in the output.
        detailList.AddRange(freeList);

        // 月別データ (KOA221)
        var monthList = new List<XElement>();
        // Always writes twelve month pairs; a month absent from MonthlyData, or a null
        // MonthlyData, is written as zeros.
        for (int i = 1; i <= 12; i++)
        {
            var monthData = report.MonthlyData?.FirstOrDefault(m => m.Month == i);
            long mSales = monthData != null ? (long)Math.Floor(monthData.Sales) : 0;
            long mPurchases = monthData != null ? (long)Math.Floor(monthData.Purchases) : 0;

            // Month i uses i*20-10 for sales and i*20 for purchases: January gives
            // KOA2210010/KOA2210020, December KOA2210230/KOA2210240.
            monthList.Add(new XElement(shotoku + $"KOA221{(i * 20 - 10):D4}", mSales)); 
            monthList.Add(new XElement(shotoku + $"KOA221{(i * 20):D4}", mPurchases));
        }

        // 減価償却の個別明細 (KOA231)
        var assetList = new List<XElement>();
        if (report.DepreciationItems != null)
        {
            foreach (var asset in report.DepreciationItems)
            {
                // 定率法 (declining balance) gives "2"; any other value, including null, gives "1".
                string methodCode = asset.DepreciationMethod == "定率法" ? "2" : "1";
                // Every asset repeats the same nine codes in this fixed order, so which values
                // belong to one asset is carried only by their position.
                assetList.Add(new XElement(shotoku + "KOA2310010", asset.AssetName));
                assetList.Add(new XElement(shotoku + "KOA2310020", asset.AcquisitionDate.ToString("yyyy-MM-dd")));
                assetList.Add(new XElement(shotoku + "KOA2310030", (long)Math.Floor(asset.AcquisitionCost)));
                assetList.Add(new XElement(shotoku + "KOA2310040", methodCode));
                assetList.Add(new XElement(shotoku + "KOA2310050", asset.UsefulLife));
                assetList.Add(new XElement(shotoku + "KOA2310060", asset.DepreciationRate)); 
                assetList.Add(new XElement(shotoku + "KOA2310070", (long)Math.Floor(asset.CurrentYearDepreciation)));
                assetList.Add(new XElement(shotoku + "KOA2310080", asset.BusinessRatio)); 
                assetList.Add(new XElement(shotoku + "KOA2310090", (long)Math.Floor(asset.BookValueEnd)));
            }
        }

        // 貸借対照表 (KOA241) マッピング変換を適用
        var bsList = new List<XElement>();
        if (report.BS != null)
        {
            if (report.BS.Assets != null)
            {
                foreach (var asset in report.BS.Assets)
                {
                    // Balance-sheet accounts without a mapping are left out, while the totals
                    // still use the report's figures.
                    string? mappedBsAsset = _configService.MapAccountName(asset.AccountName, "BsAssets");
                    if (!string.IsNullOrEmpty(mappedBsAsset))
                    {
                        bsList.Add(new XElement(shotoku + mappedBsAsset, (long)Math.Floor(asset.Amount)));
                    }
                }
            }
            // 資産合計の必須項目
            bsList.Add(new XElement(shotoku + "KOA2410990", (long)Math.Floor(report.BS.TotalAssets)));
            
            if (report.BS.Liabilities != null)
            {
                foreach (var liab in report.BS.Liabilities)
                {
                    string? mappedBsLiab = _configService.MapAccountName(liab.AccountName, "BsLiabilities");
                    if (!string.IsNullOrEmpty(mappedBsLiab))
                    {
                        bsList.Add(new XElement(shotoku + mappedBsLiab, (long)Math.Floor(liab.Amount)));
                    }
                }
            }
            // The closing KOA2420990 total written after this loop adds NetIncome to liabilities
            // and equity.
            if (report.BS.Equity != null)
            {
                foreach (var equity in report.BS.Equity)
                {
                    string? mappedBsEquity = _configService.MapAccountName(equity.AccountName, "BsEquity");
                    if (!string.IsNullOrEmpty(mappedBsEquity))
                    {
                        bsList.Add(new XElement(shotoku + mappedBsEquity, (long)Math.Floor(equity.Amount)));
                    }
                }
            }
            // 負債・資本合計の必須項目
            bsList.Add(new XElement(shotoku + "KOA2420990", (long)Math.Floor(report.BS.TotalLiabilities + report.BS.TotalEquity + report.BS.NetIncome)));
        }

        // 決算書情報 (KOA210)
        var koa210 = new XElement(shotoku + "KOA210",
            new XAttribute("VR", "1.0"),
            new XElement(shotoku + "KOA2100010", $"令和{reiwaYear}年分"),
            new XElement(shotoku + "KOA2100020", user.TradeName ?? ""),
            new XElement(shotoku + "KOA2100030", user.FullName ?? ""),
            new XElement(shotoku + "KOA2100040", user.Address ?? ""),
            new XElement(shotoku + "KOA2100050", user.PhoneNumber ?? ""),
            new XElement(shotoku + "KOA2110010", (long)Math.Floor(report.PL.TotalRevenue)),
            detailList,
            new XElement(shotoku + "KOA2120990", (long)Math.Floor(report.PL.TotalExpense)),
            new XElement(shotoku + "KOA2130010", (long)Math.Floor(report.PL.NetIncome)),
            new XElement(shotoku + "KOA2130020", (long)Math.Floor(report.BlueReturnSpecialDeduction)),
            new XElement(shotoku + "KOA2130030", (long)Math.Floor(report.IncomeAfterBlueDeduction)),
            monthList,
            assetList,
            bsList
        );

        // 作成日および提出者情報 (GEP040)
        var gep040 = new XElement(shotoku + "GEP040",
            new XAttribute("VR", "1.0"),
            new XElement(shotoku + "PPA00000", // 作成年月日
                new XElement(shotoku + "yyyy", year),
                new XElement(shotoku + "mm", month),
                new XElement(shotoku + "dd", day)
            ),
            new XElement(shotoku + "PPB00000", user.TaxOfficeCode ?? ""), // 所轄税務署番号
            new XElement(shotoku + "PPC00000", user.TaxOfficeName ?? ""), // 所轄税務署名
            new XElement(shotoku + "PPE00000", // 作成者情報
                new XElement(shotoku + "PPE00010", user.FullName ?? ""), // 作成者の氏名
                new XElement(shotoku + "PPE00030", user.TaxpayerIdentificationNumber ?? "")  // マイナンバー
            )
        );

        // GEP040 comes before KOA210 under the single DATA root.
        var dataRoot = new XElement(shotoku + "DATA", gep040, koa210);
        var xDoc = new XDocument(new XDeclaration("1.0", "UTF-8", null), dataRoot);

        // UTF8Encoding(false) writes no byte-order mark; the writer's encoding, not the
        // XDeclaration, decides the bytes.
        var settings = new System.Xml.XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true
        };

        using var ms = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        using (var writer = System.Xml.XmlWriter.Create(ms, settings))
        {
            xDoc.Save(writer);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Fixed offset: 2019 maps to 1; years before 2019 give zero or negative values and are not
    /// rejected.
    /// </summary>
    private int ToReiwaYear(int year)
    {
        return year - 2018;
    }
}
