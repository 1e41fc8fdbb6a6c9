/*
 * Entity for a ledger account with a required name and type, an optional default tax rate stored
 * as decimal(18,2), and a flag marking the account as non-taxable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AccountingSaaS.UI.Data;

public class Account
{
    public int Id { get; set; }

    [Required]
    public string Name { get; set; } = string.Empty;

    [Required]
    public AccountType Type { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal? DefaultTaxRate { get; set; }

    public bool IsNonTaxable { get; set; }

    /// <summary>
    /// The two collections split one account's transactions by the side that references it, so
    /// totals need both.
    /// </summary>
    [InverseProperty("DebitAccount")]
    public ICollection<Transaction> DebitTransactions { get; set; } = new List<Transaction>();

    [InverseProperty("CreditAccount")]
    public ICollection<Transaction> CreditTransactions { get; set; } = new List<Transaction>();
}
