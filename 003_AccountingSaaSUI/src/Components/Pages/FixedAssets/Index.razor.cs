/*
 * Lists fixed assets by acquisition date together with the years that still have depreciation to
 * post, and posts one year at a time through DepreciationService. LoadData fills both lists on
 * first load and again after each post attempt.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Pages.FixedAssets
{
    [Authorize]
    [Route("/fixed-assets")]
    public partial class Index : ComponentBase
    {
        [Inject] ApplicationDbContext DbContext { get; set; } = default!;
        [Inject] DepreciationService DepreciationService { get; set; } = default!;
        [Inject] LocalizationService L { get; set; } = default!;

        private List<FixedAsset> assets = new();
        private List<int> pendingYears = new();
        private bool isPosting;
        private string? loadError;
        private string? postMessage;

        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        private async Task LoadData()
        {
            try
            {
                loadError = null;
                // No tracking, so totals written by DepreciationService in its own context show
                // up on reload.
                assets = await DbContext.FixedAssets
                    .AsNoTracking()
                    .OrderBy(a => a.AcquisitionDate)
                    .ToListAsync();
                pendingYears = await DepreciationService.GetPendingDepreciationYearsAsync();
            }
            catch (Exception ex)
            {
                // Lists assigned before the failing call keep their new values, and the rest keep
                // the values from the earlier load.
                loadError = "Data/DB Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Posts one year's depreciation entries (one batch, undoable from the generation history)
        /// and reloads the list and the pending years.
        /// </summary>
        private async Task PostDepreciation(int year)
        {
            // The finally clears isPosting even when posting throws, and the reload runs
            // afterwards in both cases.
            isPosting = true;
            postMessage = null;
            try
            {
                await DepreciationService.PostDepreciationEntriesAsync(new List<int> { year });
                postMessage = $"{year}年度の減価償却費を計上しました。";
            }
            catch (Exception ex)
            {
                loadError = "Error: " + ex.Message;
            }
            finally
            {
                isPosting = false;
            }
            await LoadData();
        }
    }
}
