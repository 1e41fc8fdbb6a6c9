/*
 * A Blazor page that creates a fixed asset or edits and deletes an existing one through the
 * injected EF Core context, with the optional Id route value deciding between the two modes. When
 * an Id is given, initialization loads that row and makes it the bound model. Save adds or updates
 * the model and then returns to the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Components.Pages.FixedAssets
{
    [Authorize(Policy = "CanWrite")]
    [Route("/fixed-assets/new")]
    [Route("/fixed-assets/edit/{Id:int}")]
    public partial class Edit : ComponentBase
    {
        [Inject] NavigationManager Navigation { get; set; } = default!;
        [Inject] ApplicationDbContext DbContext { get; set; } = default!;

        [Parameter] public int? Id { get; set; }
        /// <summary>
        /// Serves as the form for a new asset, and is replaced in OnInitializedAsync only when a
        /// row with the given Id exists.
        /// </summary>
        private FixedAsset model = new() { AcquisitionDate = DateTime.Today, UsefulLife = 4 };
        private bool IsNew => !Id.HasValue;

        protected override async Task OnInitializedAsync()
        {
            if (Id.HasValue)
            {
                var asset = await DbContext.FixedAssets.FindAsync(Id.Value);
                // When no row matches, model keeps these defaults while IsNew stays false.
                if(asset != null)
                {
                    // The page's context may still track this asset from an earlier visit, while
                    // depreciation postings and undos write it through their own contexts.
                    await DbContext.Entry(asset).ReloadAsync();
                    model = asset;
                }
            }
        }

        private async Task Save()
        {
            if (IsNew)
            {
                DbContext.FixedAssets.Add(model);
            }
            else
            {
                // Update marks every property as modified, so the whole row is written.
                DbContext.FixedAssets.Update(model);
            }
            await DbContext.SaveChangesAsync();
            // Reached only after SaveChangesAsync returns, so a failed save leaves the user on the
            // form.
            Navigation.NavigateTo("/fixed-assets");
        }

        private async Task Delete()
        {
            if (Id.HasValue)
            {
                var asset = await DbContext.FixedAssets.FindAsync(Id.Value);
                // A missing row makes Delete do nothing and keeps the page open.
                if(asset != null)
                {
                    DbContext.FixedAssets.Remove(asset);
                    await DbContext.SaveChangesAsync();
                     Navigation.NavigateTo("/fixed-assets");
                }
            }
        }
    }
}
