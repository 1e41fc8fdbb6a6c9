/*
 * Drives a modal that edits a working copy of a transaction and manages receipts attached to it.
 * Open builds the copy, loads tax rates, sets the input fields, shows the modal and starts loading
 * receipts. Changes to the amount or tax rate recompute the tax from a tax-inclusive amount, while
 * a tax amount typed by hand overrides it until the next recompute. HandleValidSubmit checks the
 * inputs, passes the copy to OnSave and hides the modal. Link, unlink and upload update the two
 * receipt lists, and write history only when the transaction has an Id above zero.
 */
using Microsoft.AspNetCore.Components;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using System.Globalization;

namespace AccountingSaaS.UI.Components.Shared;

public partial class TransactionEditModal
{
    private bool IsVisible;
    /// <summary>
    /// Working copy that Open replaces each time, so edits reach the caller only through OnSave.
    /// </summary>
    private Transaction EditingTransaction = new();

    [Parameter] public EventCallback<Transaction> OnSave { get; set; }
    [Parameter] public List<Account> Accounts { get; set; } = new();
    [Inject] private AccountingSaaS.UI.Services.TransactionHistoryService HistoryService { get; set; } = default!;

    // ========== 証憑管理用 ==========
    [Inject] private AccountingSaaS.UI.Services.ReceiptService ReceiptService { get; set; } = default!;
    [Inject] private AccountingSaaS.UI.Services.TaxConfigService TaxConfigService { get; set; } = default!;
    private List<AccountingSaaS.UI.Models.Receipt> linkedReceipts = new();
    private List<AccountingSaaS.UI.Models.Receipt> unlinkedReceipts = new();
    
    // 金額入力用（未入力はnull）
    private decimal? AmountInput = null;
    private decimal? TaxAmountInput = null;
    private int OriginalId = 0;
    
    // 税率（文字列）
    private string TaxRateString = "0.10";
    
    // エラーメッセージ
    private string ErrorMessage = "";
    
    // 税率マスターから取得する税率リスト
    private List<AccountingSaaS.UI.Services.TaxRate> TaxRates = new();

    // 金額文字列が変更されたら数値に変換and税額再計算
    private void ParseAmountAndRecalcTax(string? input)
    {
        // A blank amount clears only the input, leaving EditingTransaction.Amount and its tax as
        // they were.
        if (string.IsNullOrWhiteSpace(input))
        {
            AmountInput = null;
            return;
        }

        // Commas are removed as thousands separators, so "1,100" parses as 1100 using the current
        // culture, and text that fails to parse is ignored.
        var cleaned = input.Replace(",", "").Trim();
        if (decimal.TryParse(cleaned, out var dec))
        {
            AmountInput = dec;
            EditingTransaction.Amount = dec;
            RecalculateTaxAmount();
        }
    }
    
    // 税額入力が変更された時
    private void ParseTaxAmount(string? input)
    {
        // Clearing the tax field restores the value computed from the amount and rate.
        if (string.IsNullOrWhiteSpace(input))
        {
            TaxAmountInput = null;
            RecalculateTaxAmount();
            return;
        }

        var cleaned = input.Replace(",", "").Trim();
        // A parsed tax amount is kept as entered and is not checked against the rate.
        if (decimal.TryParse(cleaned, out var dec))
        {
            TaxAmountInput = dec;
            EditingTransaction.TaxAmount = dec;
        }
    }

    public void Open(Transaction transaction)
    {
        // 税率リストを先に取得
        TaxRates = TaxConfigService.GetConsumptionTaxRates();
        
        // 元のIDを保持
        OriginalId = transaction.Id;
        
        EditingTransaction = new Transaction
        {
            Id = transaction.Id,
            Date = transaction.Date,
            Description = transaction.Description,
            Amount = transaction.Amount,
            DebitAccountId = transaction.DebitAccountId,
            CreditAccountId = transaction.CreditAccountId,
            TaxRate = transaction.TaxRate,
            TaxAmount = transaction.TaxAmount,
            IsQualifiedInvoice = transaction.IsQualifiedInvoice,
            InvoiceRegistrationNumber = transaction.InvoiceRegistrationNumber,
            Type = transaction.Type
        };
        
        // 入力値として初期化
        AmountInput = transaction.Amount;
        TaxAmountInput = transaction.TaxAmount;
        
        // 税率から文字列に変換
        TaxRateString = transaction.TaxRate switch
        {
            0m => "0",
            0.08m => "0.08",
            0.10m => "0.10",
            _ => transaction.TaxRate.ToString("0.00", CultureInfo.InvariantCulture)
        };
        
        ErrorMessage = "";
        IsVisible = true;
        // LoadReceipts is not awaited, so Open returns before the receipts arrive, and
        // LoadReceipts calls StateHasChanged itself once it finishes.
        LoadReceipts();
        StateHasChanged();
    }

    // 税率が変更された時
    private void OnTaxRateChanged(ChangeEventArgs e)
    {
        // A missing or unparseable value falls back to a rate of 0, which sets the tax to 0.
        var value = e.Value?.ToString() ?? "0";
        TaxRateString = value;
        
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var rate))
        {
            EditingTransaction.TaxRate = rate;
        }
        else
        {
            EditingTransaction.TaxRate = 0;
        }
        
        // 税額を再計算
        RecalculateTaxAmount();
    }

    // 税額を再計算
    private void RecalculateTaxAmount()
    {
        if (AmountInput.HasValue && EditingTransaction.TaxRate > 0)
        {
            // The amount is treated as tax-inclusive and the tax is rounded down: 1100 at 0.10
            // gives 1100×0.10/1.10 = 100, and 1000 at 0.08 gives 74.07, which becomes 74.
            var taxAmount = Math.Floor(AmountInput.Value * EditingTransaction.TaxRate / (1 + EditingTransaction.TaxRate));
            TaxAmountInput = taxAmount;
            EditingTransaction.TaxAmount = taxAmount;
        }
        else
        {
            // With no amount or a zero rate, any tax typed by hand is overwritten with 0.
            TaxAmountInput = 0;
            EditingTransaction.TaxAmount = 0;
        }
    }

    /// <summary>
    /// The amount is checked first because the following lines copy it into the transaction, and an
    /// account Id of 0 means nothing is selected.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        // エラーメッセージをクリア
        ErrorMessage = "";
        
        // 金額チェック
        if (!AmountInput.HasValue)
        {
            ErrorMessage = "金額を入力してください。";
            return;
        }
        
        EditingTransaction.Amount = AmountInput.Value;
        EditingTransaction.TaxAmount = TaxAmountInput.HasValue ? TaxAmountInput.Value : 0;
        
        // 勘定科目チェック
        if (EditingTransaction.DebitAccountId == 0 || EditingTransaction.CreditAccountId == 0)
        {
            ErrorMessage = "勘定科目を選択してください。";
            return;
        }
        
        // 借方と貸方が同じかチェック
        if (EditingTransaction.DebitAccountId == EditingTransaction.CreditAccountId)
        {
            ErrorMessage = "借方と貸方は異なる必要があります。";
            return;
        }
        
        // すべてのチェックOK
        await OnSave.InvokeAsync(EditingTransaction);
        // Hiding waits for the OnSave handler, so the modal stays open if that handler throws.
        IsVisible = false;
    }

    private void Cancel()
    {
        IsVisible = false;
    }

    // ========== 証憑管理メソッド ==========
    private async Task LoadReceipts()
    {
        // A transaction with no Id yet cannot have linked receipts, but unlinked receipts are
        // always fetched, and a failed response keeps the previous list.
        if (EditingTransaction?.Id > 0)
        {
            var response = await ReceiptService.GetListAsync(EditingTransaction.Id);
            if (response.Success)
            {
                linkedReceipts = response.Receipts;
            }
        }
        else
        {
            linkedReceipts = new List<AccountingSaaS.UI.Models.Receipt>();
        }
        
        var unlinkedResponse = await ReceiptService.GetListAsync(null, unlinkedOnly: true);
        if (unlinkedResponse.Success)
        {
            unlinkedReceipts = unlinkedResponse.Receipts;
        }
        
        StateHasChanged();
    }

    private async Task HandleReceiptUploaded(AccountingSaaS.UI.Models.Receipt receipt)
    {
        // The new receipt is added to the local list without a reload.
        linkedReceipts.Add(receipt);
        StateHasChanged();
        
        if (EditingTransaction.Id > 0)
        {
            await HistoryService.RecordReceiptActionAsync(EditingTransaction.Id, "Upload", receipt.OriginalFilename);
        }
    }

    private async Task HandleLinkReceipt(ChangeEventArgs e)
    {
        var uuid = e.Value?.ToString();
        if (string.IsNullOrEmpty(uuid) || EditingTransaction?.Id <= 0) return;
        
        // The receipt is looked up before linking only to get its filename for the history entry.
        var receipt = unlinkedReceipts.FirstOrDefault(r => r.Uuid == uuid);
        
        var success = await ReceiptService.LinkToTransactionAsync(uuid, EditingTransaction.Id);
        if (success)
        {
            if (receipt != null)
            {
                await HistoryService.RecordReceiptActionAsync(EditingTransaction.Id, "Link", receipt.OriginalFilename);
            }
            // Reloading refreshes both lists after the link.
            await LoadReceipts();
        }
    }

    private async Task UnlinkReceipt(AccountingSaaS.UI.Models.Receipt receipt)
    {
        // Passing null as the transaction Id detaches the receipt.
        var success = await ReceiptService.LinkToTransactionAsync(receipt.Uuid, null);
        if (success)
        {
            // 履歴記録（保存時ではなく即座に記録）
            if (EditingTransaction.Id > 0)
            {
                await HistoryService.RecordReceiptActionAsync(EditingTransaction.Id, "Unlink", receipt.OriginalFilename);
            }
            
            // The receipt is moved between the local lists instead of reloading them.
            linkedReceipts.Remove(receipt);
            unlinkedReceipts.Add(receipt);
            StateHasChanged();
        }
    }
}
