/*
 * Keeps the light or dark choice in one flag, persists it in the browser's localStorage under the
 * key theme, and applies it through the page's setTheme JavaScript function. InitializeAsync must
 * run before the flag reflects the stored choice; until then it is false. SetThemeAsync, and
 * ToggleThemeAsync through it, writes the value, applies it, then notifies OnThemeChanged
 * listeners, while initialization notifies nobody.
 */
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// テーマ管理サービス（ライトモード/ダークモード切替・状態永続化）
/// </summary>
public class ThemeService
{
    private readonly IJSRuntime _jsRuntime;
    private bool _isDarkMode;

    /// <summary>
    /// 現在のダークモード状態
    /// </summary>
    public bool IsDarkMode => _isDarkMode;

    /// <summary>
    /// 現在のテーマ名
    /// </summary>
    public string CurrentTheme => IsDarkMode ? "dark" : "light";

    /// <summary>
    /// テーマ切り替えメソッド
    /// </summary>
    public async Task ToggleThemeAsync()
    {
        await SetThemeAsync(!_isDarkMode);
    }

    /// <summary>
    /// テーマ変更イベント
    /// </summary>
    public event Action? OnThemeChanged;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public ThemeService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// 初期化（ローカルストレージからテーマを読み込み）
    /// </summary>
    public async Task InitializeAsync()
    {
        var savedTheme = await _jsRuntime.InvokeAsync<string?>(
            "localStorage.getItem", "theme");

        if (string.IsNullOrEmpty(savedTheme))
        {
            _isDarkMode = false; // デフォルトテーマ
        }
        else
        {
            // Only the exact text dark selects dark mode; any other stored value means light.
            _isDarkMode = savedTheme == "dark";
        }

        await ApplyThemeAsync();
    }

    /// <summary>
    /// テーマ設定変更メソッド
    /// </summary>
    public async Task SetThemeAsync(bool isDark)
    {
        _isDarkMode = isDark;
        await _jsRuntime.InvokeVoidAsync(
            "localStorage.setItem", "theme", _isDarkMode ? "dark" : "light");
        await ApplyThemeAsync();
        // Raised after both JavaScript calls finish, so if either call throws, listeners are not
        // told.
        OnThemeChanged?.Invoke();
    }

    /// <summary>
    /// テーマを実際に適用
    /// </summary>
    private async Task ApplyThemeAsync()
    {
        var theme = _isDarkMode ? "dark" : "light";
        await _jsRuntime.InvokeVoidAsync("setTheme", theme);
    }
}
