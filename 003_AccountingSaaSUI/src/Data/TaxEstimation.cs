/*
 * Holds an estimated tax breakdown: four tax amounts summed into TotalEstimatedTax, plus the
 * deduction and consumption-tax input and output figures behind them.
 */
namespace AccountingSaaS.UI.Data;

public class TaxEstimation
{
    public decimal IncomeTax { get; set; }
    public decimal ResidentTax { get; set; }
    public decimal EnterpriseTax { get; set; }
    public decimal ConsumptionTax { get; set; }
    
    /// <summary>
    /// Computed on each read and has no setter, e.g. 100,000 + 50,000 + 0 + 30,000 gives 180,000.
    /// </summary>
    public decimal TotalEstimatedTax => IncomeTax + ResidentTax + EnterpriseTax + ConsumptionTax;
    
    public decimal TaxableIncome { get; set; }
    public decimal BasicDeduction { get; set; }
    public decimal BlueReturnSpecialDeduction { get; set; }
    public decimal TotalDeductionsApplied { get; set; }
    public decimal OutputTax { get; set; }
    public decimal InputTaxQualified { get; set; }
    public decimal InputTaxNonQualified { get; set; }
    public decimal InputTaxCreditApplied { get; set; }
    public decimal InputTaxCreditLoss { get; set; }
}
