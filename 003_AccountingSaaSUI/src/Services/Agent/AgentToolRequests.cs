namespace AccountingSaaS.UI.Services.Agent;

/// <summary>Body of create_transaction / update_transaction (POST, PUT /api/transactions).</summary>
public class CreateTransactionRequest
{
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public int DebitAccountId { get; set; }
    public int CreditAccountId { get; set; }
    public decimal TaxRate { get; set; } = 0.10m;
    /// <summary>0 or less: derived from the rate as tax-inclusive.</summary>
    public decimal TaxAmount { get; set; }
    public bool IsQualifiedInvoice { get; set; }
    public string? InvoiceRegistrationNumber { get; set; }
    public bool Confirm { get; set; }
}

/// <summary>Body of upload_receipt: a file path inside the allowed folders, or base64 content with a file name.</summary>
public class UploadReceiptRequest
{
    public string? FilePath { get; set; }
    public string? Base64Content { get; set; }
    public string? Filename { get; set; }
    public string? Description { get; set; }
    public int? TransactionId { get; set; }
    public bool Confirm { get; set; }
}

/// <summary>Body of link_receipt / unlink_receipt.</summary>
public class LinkReceiptRequest
{
    public string Uuid { get; set; } = "";
    public int TransactionId { get; set; }
    public bool Confirm { get; set; }
}

/// <summary>Body of register_expense_from_receipt: the entry plus the receipt file to upload and link.</summary>
public class RegisterExpenseFromReceiptRequest : CreateTransactionRequest
{
    public string? FilePath { get; set; }
    public string? Base64Content { get; set; }
    public string? Filename { get; set; }
    public string? ReceiptDescription { get; set; }
}
