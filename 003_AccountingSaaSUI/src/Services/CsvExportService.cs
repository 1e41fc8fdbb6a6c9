/*
 * Renders transactions, a profit-and-loss report and a balance sheet as CSV bytes. All three
 * methods share one pattern: CsvHelper writes with invariant culture into a StreamWriter over a
 * MemoryStream, the writer is flushed, and the buffer is returned. Each output starts with a
 * header row. Transactions get one record each, and each report section gets a title row, one row
 * per account and a total row taken from the report.
 */
using System.Globalization;
using System.Text;
using AccountingSaaS.UI.Data;
using CsvHelper;
using CsvHelper.Configuration;

namespace AccountingSaaS.UI.Services;

public class CsvExportService
{
    /// <summary>
    /// Eleven columns, and each record must keep the header's order. A missing debit or credit
    /// account writes an empty field, and a missing registration number writes an empty string.
    /// </summary>
    public byte[] ExportTransactions(IEnumerable<Transaction> transactions)
    {
        using var memoryStream = new MemoryStream();
        // Encoding.UTF8 writes a byte order mark, so the returned bytes start with it.
        using var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8);
        using var csv = new CsvWriter(streamWriter, new CsvConfiguration(CultureInfo.InvariantCulture));

        // ヘッダー
        csv.WriteField("取引ID");
        csv.WriteField("日付");
        csv.WriteField("摘要");
        csv.WriteField("金額");
        csv.WriteField("税区分");
        csv.WriteField("税額");
        csv.WriteField("借方勘定");
        csv.WriteField("貸方勘定");
        csv.WriteField("適格請求書");
        csv.WriteField("登録番号");
        csv.WriteField("取引種別");
        csv.NextRecord();

        foreach (var transaction in transactions)
        {
            csv.WriteField(transaction.Id);
            // A fixed yyyy-MM-dd format, independent of the CSV configuration.
            csv.WriteField(transaction.Date.ToString("yyyy-MM-dd"));
            csv.WriteField(transaction.Description);
            csv.WriteField(transaction.Amount);
            csv.WriteField(GetTaxRateDisplay(transaction.TaxRate));
            csv.WriteField(transaction.TaxAmount);
            csv.WriteField(transaction.DebitAccount?.Name);
            csv.WriteField(transaction.CreditAccount?.Name);
            csv.WriteField(transaction.IsQualifiedInvoice ? "対象" : "対象外");
            csv.WriteField(transaction.InvoiceRegistrationNumber ?? "");
            csv.WriteField(GetTransactionTypeDisplay(transaction.Type));
            csv.NextRecord();
        }

        // Flushed before ToArray, otherwise text still buffered in the writer would be missing
        // from the returned bytes; the using disposals run only after the array is taken.
        streamWriter.Flush();
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Matches exact decimal values, and 0.1m matches the 0.10m case because decimals compare by
    /// value. Any other rate prints as a whole percent with the current culture's formatting, for
    /// example 0.05 gives "5%".
    /// </summary>
    private string GetTaxRateDisplay(decimal taxRate)
    {
        return taxRate switch
        {
            0m => "非課税",
            0.08m => "8%（軽減）",
            0.10m => "10%",
            _ => $"{taxRate * 100:N0}%"
        };
    }

    /// <summary>
    /// Enum values not listed fall back to the enum name.
    /// </summary>
    private string GetTransactionTypeDisplay(TransactionType type)
    {
        return type switch
        {
            TransactionType.Manual => "手動入力",
            TransactionType.Recurring => "定期取引",
            TransactionType.Depreciation => "減価償却",
            TransactionType.Adjustment => "調整",
            TransactionType.Closing => "決算仕訳",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Section title rows have a single field, and totals are taken from the report rather than
    /// summed here.
    /// </summary>
    public byte[] ExportProfitAndLoss(ProfitAndLossReport report)
    {
        using var memoryStream = new MemoryStream();
        using var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8);
        using var csv = new CsvWriter(streamWriter, new CsvConfiguration(CultureInfo.InvariantCulture));

        csv.WriteField("項目");
        csv.WriteField("金額");
        csv.NextRecord();

        csv.WriteField("収益");
        csv.NextRecord();
        foreach (var item in report.Revenues)
        {
            csv.WriteField(item.AccountName);
            csv.WriteField(item.Amount);
            csv.NextRecord();
        }
        csv.WriteField("収益合計");
        csv.WriteField(report.TotalRevenue);
        csv.NextRecord();

        csv.WriteField("費用");
        csv.NextRecord();
        foreach (var item in report.Expenses)
        {
            csv.WriteField(item.AccountName);
            csv.WriteField(item.Amount);
            csv.NextRecord();
        }
        csv.WriteField("費用合計");
        csv.WriteField(report.TotalExpense);
        csv.NextRecord();

        csv.WriteField("純利益");
        csv.WriteField(report.NetIncome);
        csv.NextRecord();

        streamWriter.Flush();
        return memoryStream.ToArray();
    }

    public byte[] ExportBalanceSheet(BalanceSheetReport report)
    {
        using var memoryStream = new MemoryStream();
        using var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8);
        using var csv = new CsvWriter(streamWriter, new CsvConfiguration(CultureInfo.InvariantCulture));

        csv.WriteField("項目");
        csv.WriteField("金額");
        csv.NextRecord();

        csv.WriteField("資産");
        csv.NextRecord();
        foreach (var item in report.Assets)
        {
            csv.WriteField(item.AccountName);
            csv.WriteField(item.Amount);
            csv.NextRecord();
        }
        csv.WriteField("資産合計");
        csv.WriteField(report.TotalAssets);
        csv.NextRecord();

        csv.WriteField("負債");
        csv.NextRecord();
        foreach (var item in report.Liabilities)
        {
            csv.WriteField(item.AccountName);
            csv.WriteField(item.Amount);
            csv.NextRecord();
        }
        csv.WriteField("負債合計");
        csv.WriteField(report.TotalLiabilities);
        csv.NextRecord();

        csv.WriteField("純資産");
        csv.NextRecord();
        foreach (var item in report.Equity)
        {
            csv.WriteField(item.AccountName);
            csv.WriteField(item.Amount);
            csv.NextRecord();
        }
        csv.WriteField("当期純利益");
        csv.WriteField(report.NetIncome);
        csv.NextRecord();
        csv.WriteField("純資産合計");
        // Adds the current net income to the equity accounts' total, so equity of 1,000,000 and
        // net income of 200,000 give 1,200,000.
        csv.WriteField(report.TotalEquity + report.NetIncome);
        csv.NextRecord();

        streamWriter.Flush();
        return memoryStream.ToArray();
    }
}
