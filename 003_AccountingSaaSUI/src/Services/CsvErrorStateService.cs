/*
 * Holds the CSV error messages and whether they are shown. ShowErrors ignores null or empty lists
 * and stores a copy of the input, Dismiss clears and notifies listeners, and Clear resets without
 * raising OnStateChanged.
 */
namespace AccountingSaaS.UI.Services;

public class CsvErrorStateService
{
    public bool IsVisible { get; private set; }
    public List<string> Errors { get; private set; } = new();

    public event Action? OnStateChanged;

    public void ShowErrors(List<string> errors)
    {
        if (errors != null && errors.Any())
        {
            Errors = errors.ToList();
            IsVisible = true;
            NotifyStateChanged();
        }
    }

    public void Dismiss()
    {
        IsVisible = false;
        Errors.Clear();
        NotifyStateChanged();
    }

    public void Clear()
    {
        IsVisible = false;
        Errors.Clear();
    }

    private void NotifyStateChanged() => OnStateChanged?.Invoke();
}
