/*
 * Supplies e-Tax form IDs, namespaces, the schema version and mappings from account names to
 * codes, all from one config object held in memory. The constructor loads the local JSON file, or
 * the built-in defaults if that file is missing, unreadable or null, so the config is set before
 * any getter runs. SyncFromServerAsync may later replace the config and overwrite the file, and
 * ResetToDefault discards the file. Getters and MapAccountName read whatever config is current.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// e-Tax設定定義のローカルキャッシュおよびサーバー同期サービス（Desktop版）
/// メモリ内キャッシュ → ローカルファイル → サーバー同期 → 組み込みデフォルト の階層でロード
/// </summary>
public class EtaxConfigService
{
    private readonly HttpClient _httpClient;
    private EtaxConfig? _config;
    private readonly string _localConfigPath;

    /// <summary>
    /// Read from AuthenticatedApiClient.ApiBaseUrl at each access, not captured at construction.
    /// </summary>
    private string _apiBaseUrl => AuthenticatedApiClient.ApiBaseUrl + "/";

    public EtaxConfigService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appDir = Path.Combine(localAppData, "Telvoto");
        Directory.CreateDirectory(appDir);
        _localConfigPath = Path.Combine(appDir, "etax_config.json");

        LoadConfigSync();
    }

    private void LoadConfigSync()
    {
        try
        {
            if (File.Exists(_localConfigPath))
            {
                var jsonString = File.ReadAllText(_localConfigPath);
                // Property names match case-insensitively; properties missing from the JSON keep
                // their class defaults, such as empty dictionaries.
                _config = JsonSerializer.Deserialize<EtaxConfig>(jsonString, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // A file holding the JSON literal null deserializes to null and falls through to
                // the defaults.
                if (_config != null) return;
            }
        }
        catch (Exception)
        {
        }

        LoadDefaultConfig();
    }

    /// <summary>
    /// Built-in values, matched by the fallbacks in the getters below. Aliases such as 売上 and 売上高
    /// share a single code.
    /// </summary>
    private void LoadDefaultConfig()
    {
        _config = new EtaxConfig
        {
            Version = "2026.1",
            LastUpdated = "2026-07-31",
            SchemaVersion = "R07",
            MaxFreeAccounts = 6,
            FormIds = new EtaxFormIds
            {
                Pl = "HOA511",
                Monthly = "HOA521",
                Depreciation = "HOA531",
                Bs = "HOA541"
            },
            Namespaces = new Dictionary<string, string>
            {
                { "default", "http://xml.e-tax.nta.go.jp/XSD/shotoku" },
                { "general", "http://xml.e-tax.nta.go.jp/XSD/general" },
                { "kyotsu", "http://xml.e-tax.nta.go.jp/XSD/kyotsu" }
            },
            StandardAccountMapping = new StandardAccountMapping
            {
                Revenue = new Dictionary<string, string>
                {
                    { "売上", "KOA2110010" },
                    { "売上高", "KOA2110010" },
                    { "雑収入", "KOA2110020" }
                },
                Expenses = new Dictionary<string, string>
                {
                    { "租税公課", "KOA2120010" },
                    { "荷造運賃", "KOA2120020" },
                    { "水道光熱費", "KOA2120030" },
                    { "旅費交通費", "KOA2120040" },
                    { "通信費", "KOA2120050" },
                    { "広告宣伝費", "KOA2120060" },
                    { "接待交際費", "KOA2120070" },
                    { "損害保険料", "KOA2120080" },
                    { "修繕費", "KOA2120090" },
                    { "消耗品費", "KOA2120100" },
                    { "減価償却費", "KOA2120110" },
                    { "福利厚生費", "KOA2120120" },
                    { "給料手当", "KOA2120130" },
                    { "給料賃金", "KOA2120130" },
                    { "外注工賃", "KOA2120140" },
                    { "利子割引料", "KOA2120150" },
                    { "地代家賃", "KOA2120160" },
                    { "貸倒金", "KOA2120170" },
                    { "支払手数料", "KOA2120000" },
                    { "雑費", "KOA2120000" }
                },
                BsAssets = new Dictionary<string, string>
                {
                    { "現金", "KOA2410010" },
                    { "当座預金", "KOA2410020" },
                    { "定期預金", "KOA2410030" },
                    { "普通預金", "KOA2410040" },
                    { "その他預金", "KOA2410040" },
                    { "受取手形", "KOA2410050" },
                    { "売掛金", "KOA2410060" },
                    { "有価証券", "KOA2410070" },
                    { "商品", "KOA2410080" },
                    { "棚卸資産", "KOA2410080" },
                    { "前払金", "KOA2410090" },
                    { "貸付金", "KOA2410100" },
                    { "建物", "KOA2410110" },
                    { "建物附属設備", "KOA2410120" },
                    { "構築物", "KOA2410130" },
                    { "機械装置", "KOA2410140" },
                    { "車両運搬具", "KOA2410150" },
                    { "備品", "KOA2410160" },
                    { "工具器具備品", "KOA2410160" },
                    { "土地", "KOA2410170" },
                    { "ソフトウェア", "KOA2410180" },
                    { "事業主貸", "KOA2410190" }
                },
                BsLiabilities = new Dictionary<string, string>
                {
                    { "支払手形", "KOA2420010" },
                    { "買掛金", "KOA2420020" },
                    { "借入金", "KOA2420030" },
                    { "未払金", "KOA2420040" },
                    { "前受金", "KOA2420050" },
                    { "預り金", "KOA2420060" },
                    { "貸倒引当金", "KOA2420070" }
                },
                BsEquity = new Dictionary<string, string>
                {
                    { "事業主借", "KOA2420080" },
                    { "元入金", "KOA2420090" },
                    { "資本金", "KOA2420090" }
                }
            }
        };
    }

    /// <summary>
    /// Every failure is swallowed, whether from the network, the HTTP status or the JSON, so
    /// offline use keeps the current config. When the server copy is accepted, the old file is
    /// first copied to a .bak beside it.
    /// </summary>
    public async Task SyncFromServerAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync(_apiBaseUrl + "etax_config.php");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var serverConfig = JsonSerializer.Deserialize<EtaxConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (serverConfig != null && ShouldApplyServerConfig(serverConfig))
                {
                    var backupPath = _localConfigPath + ".bak";
                    if (File.Exists(_localConfigPath))
                    {
                        File.Copy(_localConfigPath, backupPath, overwrite: true);
                    }

                    _config = serverConfig;
                    // Memory is updated before the write. If the write throws, this session uses
                    // the server config while the file keeps the old one. The raw server JSON is
                    // stored as received.
                    await File.WriteAllTextAsync(_localConfigPath, json);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Any version difference, in either direction, triggers an update; otherwise only a strictly
    /// later LastUpdated does. If either date fails to parse, the version alone decides. The same
    /// version with equal dates returns false.
    /// </summary>
    private bool ShouldApplyServerConfig(EtaxConfig server)
    {
        if (_config == null) return true;

        if (!string.Equals(server.Version, _config.Version, StringComparison.OrdinalIgnoreCase))
            return true;

        if (DateTime.TryParse(server.LastUpdated, out var serverDate) &&
            DateTime.TryParse(_config.LastUpdated, out var localDate) &&
            serverDate > localDate)
            return true;

        return false;
    }

    /// <summary>
    /// Deletes only the main file, not the .bak, so later launches also start from defaults until a
    /// sync succeeds.
    /// </summary>
    public void ResetToDefault()
    {
        if (File.Exists(_localConfigPath))
        {
            File.Delete(_localConfigPath);
        }
        LoadDefaultConfig();
    }

    public EtaxFormIds GetFormIds()
    {
        // This fallback, and those below, apply only while _config is null.
        return _config?.FormIds ?? new EtaxFormIds();
    }

    public StandardAccountMapping GetStandardAccountMapping()
    {
        return _config?.StandardAccountMapping ?? new StandardAccountMapping();
    }

    public int GetMaxFreeAccounts()
    {
        return _config?.MaxFreeAccounts ?? 6;
    }

    public string GetSchemaVersion()
    {
        return _config?.SchemaVersion ?? "R07";
    }

    public string GetVersion()
    {
        return _config?.Version ?? "2026.1";
    }

    /// <summary>
    /// Category matches one of five names case-insensitively, and a null category throws. The
    /// account name must match a key exactly. An unknown category or name returns null, so ("売上",
    /// "expenses") finds nothing.
    /// </summary>
    public string? MapAccountName(string softwareName, string category)
    {
        var mapping = GetStandardAccountMapping();
        Dictionary<string, string>? targetDict = null;

        switch (category.ToLowerInvariant())
        {
            case "revenue": targetDict = mapping.Revenue; break;
            case "expenses": targetDict = mapping.Expenses; break;
            case "bsassets": targetDict = mapping.BsAssets; break;
            case "bsliabilities": targetDict = mapping.BsLiabilities; break;
            case "bsequity": targetDict = mapping.BsEquity; break;
        }

        if (targetDict != null && targetDict.TryGetValue(softwareName, out var code))
        {
            return code;
        }

        return null;
    }
}

/// <summary>
/// Target for both the local file and the server response. Strings and collections default to empty
/// and MaxFreeAccounts to 0.
/// </summary>
public class EtaxConfig
{
    public string Version { get; set; } = "";
    public string LastUpdated { get; set; } = "";
    public string SchemaVersion { get; set; } = "";
    public EtaxFormIds FormIds { get; set; } = new();
    public Dictionary<string, string> Namespaces { get; set; } = new();
    public StandardAccountMapping StandardAccountMapping { get; set; } = new();
    public int MaxFreeAccounts { get; set; }
}

public class EtaxFormIds
{
    public string Pl { get; set; } = "";
    public string Monthly { get; set; } = "";
    public string Depreciation { get; set; } = "";
    public string Bs { get; set; } = "";
}

public class StandardAccountMapping
{
    public Dictionary<string, string> Revenue { get; set; } = new();
    public Dictionary<string, string> Expenses { get; set; } = new();
    public Dictionary<string, string> BsAssets { get; set; } = new();
    public Dictionary<string, string> BsLiabilities { get; set; } = new();
    public Dictionary<string, string> BsEquity { get; set; } = new();
}
