namespace AccountingSaaS.UI.Data;

/// <summary>
/// Three warning levels, ordered from informational through warning to critical.
/// </summary>
public enum WarningSeverity
{
    Info,
    Warning,
    Critical
}
