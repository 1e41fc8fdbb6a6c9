/*
 * Entity giving one account a business-use ratio, stored as decimal(5,2) and validated to the
 * range 0–100, with an optional note.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AccountingSaaS.UI.Data;

public class ApportionmentRule
{
    public int Id { get; set; }

    [Required]
    public int AccountId { get; set; }
    public Account? Account { get; set; }

    [Range(0, 100)]
    [Column(TypeName = "decimal(5,2)")]
    public decimal BusinessRatio { get; set; }

    public string? Description { get; set; }
}
