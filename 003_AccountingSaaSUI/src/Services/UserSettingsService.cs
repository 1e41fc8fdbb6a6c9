using System.Text;
using System.Text.Json;

namespace AccountingSaaS.UI.Services;

/// <summary>Settings of this installation, kept in user-settings.json.</summary>
public class UserSettings
{
    public string Language { get; set; } = "ja";
    public int FiscalYearStartMonth { get; set; } = 1;
    public DateTime? DashboardStartDate { get; set; }
    public DateTime? DashboardEndDate { get; set; }
}

/// <summary>
/// Loads and saves <see cref="UserSettings"/> in user-settings.json under AppDataPathService (the
/// file AppDataPathService migrates from the old Documents folder), and keeps the fiscal start
/// month in step with the cloud account through api/web/settings.php.
/// </summary>
public class UserSettingsService
{
    private const string FileName = "user-settings.json";
    private const string CloudPath = "api/web/settings.php";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly HttpClient _httpClient;
    private readonly ICredentialProvider _credentials;

    public UserSettingsService(HttpClient httpClient, ICredentialProvider credentials)
    {
        _httpClient = httpClient;
        _credentials = credentials;
    }

    public UserSettings Settings { get; private set; } = new();

    private static string FilePath => Path.Combine(AppDataPathService.AppDataPath, FileName);

    /// <summary>
    /// Replaces Settings with the stored ones; a missing or unreadable file gives the defaults.
    /// </summary>
    public async Task LoadSettingsAsync()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                Settings = new UserSettings();
                return;
            }
            var json = await File.ReadAllTextAsync(FilePath);
            Settings = JsonSerializer.Deserialize<UserSettings>(json, JsonOptions) ?? new UserSettings();
        }
        catch (Exception)
        {
            Settings = new UserSettings();
        }
    }

    /// <summary>
    /// Writes Settings through a temporary file that then replaces the old one, so a reader never
    /// sees a half-written file.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        Directory.CreateDirectory(AppDataPathService.AppDataPath);
        var tmp = FilePath + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(Settings, JsonOptions), new UTF8Encoding(false));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Takes the fiscal start month stored with the cloud account (GET api/web/settings.php,
    /// answer {"success":true,"fiscal_year_start_month":4}) and saves it locally when it differs.
    /// Does nothing when signed out; network and server errors are ignored.
    /// </summary>
    public async Task TryPullFiscalMonthFromCloudAsync()
    {
        if (!_credentials.HasCredentials)
            return;

        try
        {
            using var req = AuthenticatedApiClient.CreateGet(CloudPath, _credentials);
            using var resp = await _httpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return;
            if (!root.TryGetProperty("fiscal_year_start_month", out var m) || !m.TryGetInt32(out var month)) return;
            if (month < 1 || month > 12 || month == Settings.FiscalYearStartMonth) return;

            Settings.FiscalYearStartMonth = month;
            await SaveSettingsAsync();
        }
        catch (Exception)
        {
            // The local value stays in use.
        }
    }

    /// <summary>
    /// Sends the local fiscal start month to the cloud account (POST api/web/settings.php with
    /// user_id, token and fiscal_year_start_month). Does nothing when signed out; failures are
    /// ignored, the local save already happened.
    /// </summary>
    public async Task SyncFiscalMonthToCloudAsync()
    {
        if (!_credentials.HasCredentials || _credentials.CurrentUserId is not { } userId)
            return;

        try
        {
            var body = new Dictionary<string, object?>
            {
                ["user_id"] = userId,
                ["fiscal_year_start_month"] = Settings.FiscalYearStartMonth,
            };
            if (!string.IsNullOrEmpty(_credentials.CurrentToken))
                body["token"] = _credentials.CurrentToken;

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{AuthenticatedApiClient.ApiBaseUrl}/{CloudPath}")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            AuthenticatedApiClient.ApplyAuth(req, _credentials);
            using var resp = await _httpClient.SendAsync(req);
        }
        catch (Exception)
        {
            // Best effort.
        }
    }
}
