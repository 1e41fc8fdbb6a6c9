// Stand-in for Microsoft.AspNetCore.Components.WebView.Wpf (not served here; on Windows the real package is used):
// the BlazorWebView control and RootComponent with the members MainWindow and MainWindow.xaml set. It holds them
// only; hosting the components in WebView2 is the real package's work and runs on Windows alone.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>A WPF control that hosts Razor components in a web view.</summary>
public class BlazorWebView : Control
{
    /// <summary>Backs <see cref="Services"/>, which the XAML sets through a DynamicResource.</summary>
    public static readonly DependencyProperty ServicesProperty = DependencyProperty.Register(
        nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView));

    /// <summary>Path of the host page, relative to the program's folder.</summary>
    public string? HostPage { get; set; }

    /// <summary>The provider that the root components resolve their services from.</summary>
    public IServiceProvider? Services
    {
        get => (IServiceProvider?)GetValue(ServicesProperty);
        set => SetValue(ServicesProperty, value);
    }

    /// <summary>The components rendered into the host page.</summary>
    public ObservableCollection<RootComponent> RootComponents { get; } = new();
}

/// <summary>A component type and the CSS selector of the host page element it renders into.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}
