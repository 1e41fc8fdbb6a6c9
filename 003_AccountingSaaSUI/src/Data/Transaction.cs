using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AccountingSaaS.UI.Data;

/// <summary>
/// One journal entry: an amount moved from the credit account to the debit account.
/// </summary>
public class Transaction
{
    public int Id { get; set; }

    public DateTime Date { get; set; } = DateTime.Today;

    [MaxLength(500)]
    public string Description { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal Amount { get; set; }

    public int DebitAccountId { get; set; }
    public Account? DebitAccount { get; set; }

    public int CreditAccountId { get; set; }
    public Account? CreditAccount { get; set; }

    public TransactionType Type { get; set; } = TransactionType.Manual;

    // ---- 消費税/インボイス関連 ----
    [Column(TypeName = "decimal(18,2)")]
    public decimal TaxRate { get; set; } = 0.10m;

    [Column(TypeName = "decimal(18,2)")]
    public decimal TaxAmount { get; set; }

    public bool IsQualifiedInvoice { get; set; } = true;

    [MaxLength(32)]
    public string? InvoiceRegistrationNumber { get; set; }

    /// <summary>
    /// Set when the entry was generated in a batch (recurring, depreciation, apportionment), so the
    /// batch can be undone as a whole.
    /// </summary>
    public int? BatchId { get; set; }
    public TransactionBatch? Batch { get; set; }
}
