// Stand-in for Microsoft.AspNetCore.Components.WebView.Wpf (not served here; on Windows the real package is used):
// the registration call MainWindow makes. The real one adds the web view's own services; nothing here uses them.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the WPF BlazorWebView's services.</summary>
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
}
