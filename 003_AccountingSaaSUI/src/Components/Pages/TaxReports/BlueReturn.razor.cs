/*
 * Builds a yearly blue-return tax report and lets the user download it as a PDF or as an e-Tax
 * file. On load it reads the signed-in user from the database, then fetches the report for the
 * selected year. Before e-Tax export it finds nonzero expense accounts that have no standard
 * expense name. If there are any, it opens a mapping modal; otherwise it exports at once. The
 * export merges the user's saved custom mappings, saves the result back to the user record, and
 * sends the generated bytes to a JavaScript download function.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Security.Claims;
using System.Text.Json;

namespace AccountingSaaS.UI.Components.Pages.TaxReports;

[Authorize(Policy = "CanViewReports")]
[Route("/reports/blue-return")]
public partial class BlueReturn
{
    /// <summary>
    /// Each database access creates its own scope, so the ApplicationDbContext is disposed when
    /// that method ends.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private EtaxConfigService EtaxConfigService { get; set; } = null!;
    [Inject] private EtaxExportService EtaxExportService { get; set; } = null!;
    [Inject] private PdfExportService PdfExportService { get; set; } = null!;
    [Inject] private LocalizationService L { get; set; } = null!;

    [Inject] private BlueReturnService BlueReturnService { get; set; } = null!;

    /// <summary>
    /// Defaults to the current calendar year; the report query and both download file names use it.
    /// </summary>
    private int SelectedYear { get; set; } = DateTime.Today.Year;
    private bool IsLoading { get; set; }
    private BlueReturnReport? Report { get; set; }
    /// <summary>
    /// Stays null when the claim is missing; HandleEtaxExport checks for that before exporting.
    /// </summary>
    private ApplicationUser currentUser = null!;
    private bool showMappingModal;
    /// <summary>
    /// Expenses with a nonzero amount and no standard name, as found by PrepareEtaxExport.
    /// </summary>
    private List<AccountBalance>? unmappedAccounts;
    private List<string> standardExpenseNames = [];

    protected override async Task OnInitializedAsync()
    {
        // The user is loaded first because the e-Tax export later needs currentUser.
        await LoadCurrentUser();
        await GenerateReport();
    }

    private async Task LoadCurrentUser()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var userId = authState.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        
        if (userId != null)
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // FirstOrDefaultAsync can still return null here despite the null-forgiving operator.
            currentUser = (await context.Users.FirstOrDefaultAsync(u => u.Id == userId))!;
        }
    }

    private async Task GenerateReport()
    {
        IsLoading = true;
        // Renders the loading state before the await, so the page shows progress while the service
        // runs.
        StateHasChanged();

        try
        {
            Report = await BlueReturnService.GetBlueReturnReportAsync(SelectedYear);
        }
        finally
        {
            // Clears the flag even when the service throws; the exception still propagates.
            IsLoading = false;
        }
    }


    private async Task DownloadPdf()
    {
        if (Report == null) return;

        var pdfBytes = PdfExportService.GenerateBlueReturnPdf(Report);
        var fileName = $"青色申告決算書_{SelectedYear}年.pdf";

        using var stream = new MemoryStream(pdfBytes);
        // The reference streams the bytes to the JS function; both are disposed after the call
        // returns.
        using var streamRef = new DotNetStreamReference(stream);
        await JSRuntime.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
    }

    /// <summary>
    /// e-Tax出力前にマッピングチェックを実行
    /// </summary>
    private void PrepareEtaxExport()
    {
        if (Report == null) return;

        // 未定義勘定科目を検出
        unmappedAccounts = Report.PL.Expenses
            .Where(e => e.Amount != 0 && MapToStandardExpenseName(e.AccountName) == null)
            .ToList();

        // 標準経費名リストを取得
        var mapping = EtaxConfigService.GetStandardAccountMapping();
        // The mapping's keys are the standard account names (its values are e-Tax codes); the list
        // is empty when no expense mapping is configured.
        standardExpenseNames = mapping.Expenses?.Keys.OrderBy(n => n).ToList() ?? [];

        // 未定義科目がある場合はマッピングモーダルを表示
        if (unmappedAccounts.Any())
        {
            // Export waits until the modal supplies mappings for the unmapped accounts.
            showMappingModal = true;
        }
        else
        {
            // 全てマッピング済み → そのまま e-Tax出力
            HandleEtaxExport(new Dictionary<string, string>());
        }
    }

    /// <summary>
    /// 勘定科目名を標準の経費科目名へ変換するヘルパー
    /// </summary>
    private string? MapToStandardExpenseName(string accountName)
    {
        // A null result means the name has no standard expense name, which is the test
        // PrepareEtaxExport filters on.
        return EtaxConfigService.MapAccountName(accountName, "Expenses");
    }

    /// <summary>
    /// マッピングモーダルからの出力処理（カスタムマッピング付き）
    /// </summary>
    private async Task HandleEtaxExport(Dictionary<string, string> customMappings)
    {
        // The modal is closed first, so it is hidden even when the method returns early.
        showMappingModal = false;
        
        if (Report == null || currentUser == null) return;

        try
        {
            // 保存済みのマッピングを読み込んで結合
            if (!string.IsNullOrEmpty(currentUser.CustomAccountMappingsJson))
            {
                var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(currentUser.CustomAccountMappingsJson);
                if (saved != null)
                {
                    foreach (var item in saved)
                    {
                        // Mappings passed in win over saved ones. Passed {A:x} with saved {A:y,
                        // B:z} gives {A:x, B:z}.
                        if (!customMappings.ContainsKey(item.Key))
                        {
                            customMappings[item.Key] = item.Value;
                        }
                    }
                }
            }

            // 新しいマッピングがあれば保存
            if (customMappings.Any())
            {
                // The merged set, including older saved entries, is written back, and the
                // in-memory user is updated too.
                currentUser.CustomAccountMappingsJson = JsonSerializer.Serialize(customMappings);
                using var scope = ScopeFactory.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                // The user is reloaded in a fresh context because currentUser came from an already
                // disposed scope.
                var dbUser = await context.Users.FirstOrDefaultAsync(u => u.Id == currentUser.Id);
                if (dbUser != null)
                {
                    dbUser.CustomAccountMappingsJson = currentUser.CustomAccountMappingsJson;
                    await context.SaveChangesAsync();
                }
            }

            var xtxBytes = EtaxExportService.GenerateBlueReturnXtx(Report, currentUser, customMappings);
            var fileName = $"青色申告決算書_{SelectedYear}年.xtx";

            using var stream = new MemoryStream(xtxBytes);
            using var streamRef = new DotNetStreamReference(stream);
            await JSRuntime.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
        }
        catch (Exception ex)
        {
            // Any failure in merging, saving or generating is reported through a browser alert
            // with the exception message.
            await JSRuntime.InvokeVoidAsync("alert", $"e-Taxファイルの出力に失敗しました: {ex.Message}");
        }
    }
}
