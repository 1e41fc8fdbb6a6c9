using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// Result of a split (apportionment) operation.
/// </summary>
public class ApportionmentResult
{
    /// <summary>
    /// When Success is false, ErrorMessage holds the reason and Adjustments may be empty.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public List<Transaction> Adjustments { get; set; } = [];
}
