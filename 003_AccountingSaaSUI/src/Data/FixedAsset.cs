/*
 * Models a fixed asset for depreciation: cost, acquisition date, useful life in years,
 * depreciation accumulated so far and the business-use share, with its history rows attached.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AccountingSaaS.UI.Data;

public class FixedAsset
{
    public int Id { get; set; }
    
    [Required]
    public string Name { get; set; } = string.Empty;
    
    public DateTime AcquisitionDate { get; set; } = DateTime.Today;
    
    [Column(TypeName = "decimal(18,2)")]
    public decimal AcquisitionCost { get; set; }
    
    public int UsefulLife { get; set; } // 耐用年数
    
    [Column(TypeName = "decimal(18,2)")]
    public decimal AccumulatedDepreciation { get; set; }
    
    [Column(TypeName = "decimal(18,2)")]
    public decimal BusinessRatio { get; set; } = 0.1m; // 事業専用割合
    
    public bool IsActive { get; set; } = true;
    
    [NotMapped]
    public decimal BookValue => Math.Max(AcquisitionCost - AccumulatedDepreciation, 1);
    
    [NotMapped]
    public bool IsFullyDepreciated => BookValue <= 1;

    // ナビゲーション
    public ICollection<FixedAssetHistory> Histories { get; set; } = new List<FixedAssetHistory>();
}
