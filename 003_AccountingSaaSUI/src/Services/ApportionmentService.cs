/*
 * Stores apportionment rules in the database and, for a given year, builds year-end transfer
 * entries that move the personal share of each rule's account balance to the "事業主貸" account. Each
 * method creates its own scope and ApplicationDbContext, so no tracked entities carry over between
 * calls. CalculateAdjustmentsAsync only builds unsaved Transaction objects inside an
 * ApportionmentResult. The caller then passes its Adjustments list to PostAdjustmentsAsync, which
 * saves them under a new batch. Transfers already posted for the year are subtracted, so running
 * the calculation again proposes only the remaining difference.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services
{
    public class ApportionmentService
    {
        /// <summary>
        /// Used to open a fresh scope for every call, so each operation resolves its own context.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        public ApportionmentService(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task<List<ApportionmentRule>> GetRulesAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            return await context.ApportionmentRules.Include(r => r.Account).ToListAsync();
        }

        public async Task SaveRuleAsync(ApportionmentRule rule)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // An Id of 0 means the rule is new and is inserted; any other Id attaches the detached
            // rule with Update, which marks all of its properties as modified.
            if (rule.Id == 0)
            {
                context.ApportionmentRules.Add(rule);
            }
            else
            {
                context.ApportionmentRules.Update(rule);
            }
            await context.SaveChangesAsync();
        }

        public async Task DeleteRuleAsync(int id)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // An unknown id does nothing and saves nothing.
            var rule = await context.ApportionmentRules.FindAsync(id);
            if (rule != null)
            {
                context.ApportionmentRules.Remove(rule);
                await context.SaveChangesAsync();
            }
        }

        public async Task<ApportionmentResult> CalculateAdjustmentsAsync(int year)
        {
            var result = new ApportionmentResult();
            var startDate = new DateTime(year, 1, 1);
            // Queries compare with endDate plus one day, so Dec 31 entries that carry a time of
            // day still fall inside the year.
            var endDate = new DateTime(year, 12, 31);

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var rules = await context.ApportionmentRules.Include(r => r.Account).ToListAsync();
            // With no rules the result is a success with an empty Adjustments list, and the
            // drawings account is not checked.
            if (!rules.Any())
            {
                result.Success = true;
                return result;
            }

            // 事業主貸の勘定科目を取得（未登録の場合は明示的にエラー）
            var drawingsAccount = await context.Accounts.FirstOrDefaultAsync(a => a.Name == "事業主貸");
            if (drawingsAccount == null)
            {
                result.Success = false;
                result.ErrorMessage = "家事按分の振替先勘定「事業主貸」が見つかりません。\n設定 → 勘定科目管理 から「事業主貸」を追加してください。";
                return result;
            }

            foreach (var rule in rules)
            {
                var totalDebit = await context.Transactions
                    .Where(t => t.Date >= startDate.Date && t.Date < endDate.Date.AddDays(1) && t.DebitAccountId == rule.AccountId)
                    .SumAsync(t => t.Amount);

                // Credits are read once and split into transfers to drawings already posted and the
                // rest.
                var credits = await context.Transactions
                    .Where(t => t.Date >= startDate.Date && t.Date < endDate.Date.AddDays(1) && t.CreditAccountId == rule.AccountId)
                    .Select(t => new { t.Amount, Posted = t.Type == TransactionType.Adjustment && t.DebitAccountId == drawingsAccount.Id })
                    .ToListAsync();
                var totalCredit = credits.Where(c => !c.Posted).Sum(c => c.Amount);
                var alreadyPosted = credits.Where(c => c.Posted).Sum(c => c.Amount);

                // Net debit balance for the year; credit entries reduce it, except transfers to
                // drawings already posted for that year, which are deducted from the share below.
                var balance = totalDebit - totalCredit;

                // Accounts with a zero or credit balance get no transfer.
                if (balance <= 0) continue;

                var personalRatio = 100 - rule.BusinessRatio;
                // Example: balance 120,000, BusinessRatio 70, personalRatio 30, floor(36,000) =
                // 36,000; with 10,000 already posted, 26,000 is proposed. Floor drops fractions,
                // so 33,333.3 becomes 33,333.
                var personalExpense = Math.Floor(balance * (personalRatio / 100m)) - alreadyPosted;

                // When earlier postings already cover or exceed the share, no entry is added and
                // no reversal is produced.
                if (personalExpense > 0)
                {
                    result.Adjustments.Add(new Transaction
                    {
                        Date = new DateTime(year, 12, 31),
                        Description = $"家事按分振替 ({rule.Account?.Name ?? "不明"} {personalRatio}%)",
                        Amount = personalExpense,
                        DebitAccountId = drawingsAccount.Id, // 検証済みの勘定科目IDを使用
                        CreditAccountId = rule.AccountId,
                        Type = TransactionType.Adjustment
                    });
                }
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// 後方互換性のために残す（振替仕訳のリストを返す）。CalculateAdjustmentsAsyncを推奨。
        /// </summary>
        [Obsolete("Use CalculateAdjustmentsAsync which returns ApportionmentResult for proper error handling")]
        public async Task<List<Transaction>> CalculateAdjustmentsLegacyAsync(int year)
        {
            // The Success flag and ErrorMessage are dropped, so a missing drawings account yields
            // an empty list.
            var result = await CalculateAdjustmentsAsync(year);
            return result.Adjustments;
        }

        public async Task PostAdjustmentsAsync(List<Transaction> adjustments)
        {
            // A null or empty list is a no-op, and no batch is created.
            if (adjustments == null || !adjustments.Any()) return;

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            var batch = new TransactionBatch
            {
                Type = "Apportionment",
                Description = $"家事按分振替 ({DateTime.Now.Date.ToShortDateString()})",
                CreatedAt = DateTime.Now
            };

            context.TransactionBatches.Add(batch);
            // The batch is saved first so it has a database-generated Id before the transactions
            // reference it.
            await context.SaveChangesAsync();

            foreach (var tx in adjustments)
            {
                tx.BatchId = batch.Id;
                tx.Batch = batch; // Ensure navigation property is set for UI logic
                context.Transactions.Add(tx);
            }

            // The transactions are saved in a second call; if it fails, the batch saved above
            // stays without entries.
            await context.SaveChangesAsync();
        }
    }
}
