/*
 * Entity for one recorded change to a fixed asset, linked by FixedAssetId. It stores the change
 * amount and the accumulated and book values after the change, each mapped to a decimal(18,2)
 * column.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AccountingSaaS.UI.Data;

/// <summary>
/// One change to a fixed asset's depreciation, e.g. a yearly posting.
/// </summary>
public class FixedAssetHistory
{
    public int Id { get; set; }
    public int FixedAssetId { get; set; }
    public FixedAsset? FixedAsset { get; set; }
    public int? Year { get; set; }
    public string ChangeType { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal Amount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal AccumulatedAfter { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal BookValueAfter { get; set; }

    public string? Notes { get; set; }
    /// <summary>
    /// Set from local time, not UTC, when the object is constructed.
    /// </summary>
    public DateTime RecordedAt { get; set; } = DateTime.Now;
}
