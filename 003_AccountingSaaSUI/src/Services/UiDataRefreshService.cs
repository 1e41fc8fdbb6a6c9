namespace AccountingSaaS.UI.Services;

/// <summary>
/// Tells open pages that data changed elsewhere so they reload; the reason says what changed
/// (e.g. "settings").
/// </summary>
public class UiDataRefreshService
{
    public event Action<string>? OnRefreshRequested;

    public void RequestRefresh(string reason)
    {
        OnRefreshRequested?.Invoke(reason);
    }
}
