namespace AccountingSaaS.UI.Data;

/// <summary>
/// An accounting check that failed on the blue return report.
/// </summary>
public class ValidationWarning
{
    public WarningSeverity Severity { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Suggestion { get; set; } = string.Empty;
}
