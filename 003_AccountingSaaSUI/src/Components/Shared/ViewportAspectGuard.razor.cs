/*
 * Tracks through JS interop whether the browser viewport should be blocked as below desktop size,
 * and re-renders when that state or the UI language changes. After the first render it hands the
 * script a .NET reference and the width threshold. The script then reports changes through
 * OnViewportAspectChanged. Disposal unsubscribes, detaches the script and releases the reference.
 */
using System.Threading.Tasks;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
namespace AccountingSaaS.UI.Components.Shared;
public partial class ViewportAspectGuard : ComponentBase, IAsyncDisposable
{
    [Inject] private LocalizationService L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    private const double MinDesktopWidthPx = 641;
    private bool _blocked;
    private DotNetObjectReference<ViewportAspectGuard>? _dotNetRef;
    private bool _jsReady;
    protected override void OnInitialized()
    {
        L.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _jsReady)
        {
            return;
        }

        // Set before the await, so attaching is tried at most once, even when the call throws.
        _jsReady = true;
        _dotNetRef = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("viewportAspectGuard.attach", _dotNetRef, MinDesktopWidthPx);
        }
        catch (JSException)
        {
            // JS not ready / blazor not fully connected yet; ignore.
        }
    }

    [JSInvokable]
    public Task OnViewportAspectChanged(bool blocked)
    {
        // Repeated callbacks with an unchanged value skip the re-render.
        if (_blocked == blocked)
        {
            return Task.CompletedTask;
        }

        _blocked = blocked;
        return InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        L.OnLanguageChanged -= OnLanguageChanged;
        try
        {
            await JS.InvokeVoidAsync("viewportAspectGuard.detach");
        }
        catch
        {
            // Circuit/JS already torn down; ignore.
        }

        // Released after detach, so the script holds no reference it could still call.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
    }
}
