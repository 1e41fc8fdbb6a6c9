/*
 * Entity for a template entry that carries a frequency and a next due date, with an optional debit
 * and credit account and an IsActive switch.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AccountingSaaS.UI.Data;

/// <summary>
/// Template for an entry that is generated on each due date.
/// </summary>
public class RecurringTransaction
{
    public int Id { get; set; }

    [Required]
    public string Description { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Both account ids are nullable, so a template may exist with either side still unset.
    /// </summary>
    public int? DebitAccountId { get; set; }
    public Account? DebitAccount { get; set; }

    public int? CreditAccountId { get; set; }
    public Account? CreditAccount { get; set; }

    /// <summary>
    /// 0.10m means a 10% rate for any template that does not set its own rate.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal TaxRate { get; set; } = 0.10m;

    public RecurringFrequency Frequency { get; set; } = RecurringFrequency.Monthly;
    /// <summary>
    /// Evaluated per instance, so a new template is due on the day it is created.
    /// </summary>
    public DateTime NextDueDate { get; set; } = DateTime.Today;
    public DateTime? LastGeneratedDate { get; set; }
    public bool IsActive { get; set; } = true;
}
