namespace AccountingSaaS.UI.Data;

/// <summary>
/// A group of entries generated in one run (recurring, depreciation, apportionment).
/// </summary>
public class TransactionBatch
{
    public int Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public ICollection<Transaction> Transactions { get; set; } = new List<Transaction>();
}
