using AccountingSaaS.UI.Services.Agent;

namespace AccountingSaaS.Agent.Mcp;

/// <summary>
/// Inputs cross the MCP/HTTP boundary as flat strings, so YYYY-MM-DD strings come back as
/// <see cref="DateTime"/> before they reach a tool method. A bad string yields a failure result
/// like any other bad argument, never a raw FormatException.
/// </summary>
public static class McpDateParser
{
    /// <summary>Parses an optional date: null/empty input is fine (result null). Returns the failure
    /// envelope on an unparseable string, null on success.</summary>
    public static AgentToolResult? TryParseOptional(string? s, out DateTime? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Any format DateTime.TryParse accepts under the current culture passes, not only
        // YYYY-MM-DD.
        if (DateTime.TryParse(s, out var d))
        {
            // The time of day is dropped, so "2024-03-05 17:30" becomes midnight on 2024-03-05.
            result = d.Date;
            return null;
        }
        return Fail($"Invalid date format: '{s}'. Use YYYY-MM-DD.");
    }

    /// <summary>Parses a required date: null/empty input and unparseable strings both fail.</summary>
    public static AgentToolResult? TryParseRequired(string? s, string name, out DateTime result)
    {
        result = default;
        // Whitespace-only input counts as missing, not as a malformed date.
        if (string.IsNullOrWhiteSpace(s)) return Fail($"{name} is required (YYYY-MM-DD).");
        if (DateTime.TryParse(s, out var d))
        {
            result = d.Date;
            return null;
        }
        return Fail($"Invalid {name}: '{s}'. Use YYYY-MM-DD.");
    }

    /// <summary>
    /// Callers test for a non-null return to detect failure; success is signalled by null.
    /// </summary>
    private static AgentToolResult Fail(string error) => new() { Success = false, Error = error };
}
