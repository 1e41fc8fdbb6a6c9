/*
 * A Blazor page that lists all recurring transactions with their debit and credit accounts,
 * ordered by next due date, along with the entries the service reports as due and a count of
 * transaction batches. ProcessDueTransactions hands the due list to the service, asking first
 * whether past-dated occurrences should also be created, and then reloads everything. Failures in
 * either step are stored in loadError instead of being thrown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Pages.RecurringTransactions
{
    [Authorize]
    [Route("/recurring-transactions")]
    public partial class Index : ComponentBase
    {
        [Inject] IJSRuntime JS { get; set; } = default!;
        [Inject] NavigationManager Navigation { get; set; } = default!;
        [Inject] RecurringTransactionService RecurringService { get; set; } = default!;
        [Inject] ApplicationDbContext DbContext { get; set; } = default!;
        [Inject] LocalizationService L { get; set; } = default!;

        private List<RecurringTransaction> recurringTransactions = new();
        private List<RecurringTransaction> dueTransactions = new();
        /// <summary>
        /// Stays -1 until a count succeeds, because a failed load leaves it untouched.
        /// </summary>
        private int batchCount = -1;
        private string? loadError;

        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        private async Task LoadData()
        {
            try
            {
                // Cleared first so that a successful reload removes an earlier error.
                loadError = null;
                
                recurringTransactions = await DbContext.RecurringTransactions
                    .Include(r => r.DebitAccount)
                    .Include(r => r.CreditAccount)
                    .OrderBy(r => r.NextDueDate)
                    .ToListAsync();

                dueTransactions = await RecurringService.GetDueTransactionsAsync();
                
                batchCount = await DbContext.TransactionBatches.CountAsync();
            }
            catch (Exception ex)
            {
                // When there is no inner exception, ?. yields null and the concatenation adds
                // nothing after the trailing space.
                loadError = "Data/DB Error: " + ex.Message + " " + ex.InnerException?.Message;
                Console.WriteLine(loadError);
            }
        }

        private async Task ProcessDueTransactions()
        {
            try
            {
                int count = RecurringService.GetGenerationCount(dueTransactions);
                bool hasOverdue = dueTransactions.Any(t => t.NextDueDate < DateTime.Today);
                
                // Left true when no prompt is shown, so the service gets the same flag as an OK
                // answer.
                bool confirmed = true;
                
                // The user is asked only when the service's count is larger than the number of due
                // entries, or when any entry's due date is before today.
                if (count > dueTransactions.Count || hasOverdue)
                {
                   confirmed = await JS.InvokeAsync<bool>("confirm", $"未処理の過去分を含む {count} 件の取引を作成しますか？\n" +
                                                       $"（うち、過去期日分が含まれています）\n\n" +
                                                       $"「OK」: 過去分も含めてすべて作成します。\n" +
                                                       $"「キャンセル」: 過去分はスキップし、直近の1回分のみ作成します。");
                }

                // The confirm answer is passed on as is: OK asks for all occurrences, including
                // past ones, and Cancel asks for only the latest one.
                await RecurringService.ProcessTransactionsAsync(dueTransactions, confirmed);

                // Runs only if processing succeeded, and refreshes both lists and the batch count.
                await LoadData(); // Reload
            }
            catch (Exception ex)
            {
                // Unlike LoadData, only the outer message is kept.
                loadError = "Error: " + ex.Message;
            }
        }
    }
}
