/*
 * EF Core context for ASP.NET Identity users plus the accounting tables. It falls back to a SQLite
 * file in the app data folder when no options were supplied. It seeds a fixed chart of accounts
 * and one category. After each save it raises a static notification that any listener can
 * subscribe to. It makes the history-to-transaction link optional, and makes the extended user's
 * string columns nullable.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Data;

public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }
    public DbSet<Account> Accounts { get; set; }
    public DbSet<Category> Categories { get; set; }
    public DbSet<Transaction> Transactions { get; set; }
    public DbSet<RecurringTransaction> RecurringTransactions { get; set; }
    public DbSet<FixedAsset> FixedAssets { get; set; }
    public DbSet<ApportionmentRule> ApportionmentRules { get; set; }
    public DbSet<TransactionBatch> TransactionBatches { get; set; }
    public DbSet<TransactionHistory> TransactionHistories { get; set; }
    public DbSet<FixedAssetHistory> FixedAssetHistories { get; set; }
    public DbSet<TransactionTemplate> TransactionTemplates { get; set; }
    public DbSet<SpreadsheetDraftRow> SpreadsheetDraftRows { get; set; }

    /// <summary>
    /// The event is static, so it fires after saves from any context instance, and subscribers stay
    /// attached until they unsubscribe.
    /// </summary>
    public static event Action? OnDatabaseChanged;

    /// <summary>
    /// The event is raised only after the base save returns, even when zero rows changed; a save
    /// that throws never raises it.
    /// </summary>
    public override int SaveChanges()
    {
        var result = base.SaveChanges();
        OnDatabaseChanged?.Invoke();
        return result;
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        var result = await base.SaveChangesAsync(cancellationToken);
        OnDatabaseChanged?.Invoke();
        return result;
    }
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The file database is used only when the options were not already configured, for example
        // by dependency injection or tests.
        if (!optionsBuilder.IsConfigured)
        {
            var dbPath = AppDataPathService.GetDatabasePath("accounting.db");
            optionsBuilder.UseSqlite($"Data Source={dbPath}");
        }
        
        // This suppresses EF Core's warning when the model differs from the latest migration
        // snapshot.
        optionsBuilder.ConfigureWarnings(warnings => 
        {
            warnings.Ignore(RelationalEventId.PendingModelChangesWarning);
        });
    }
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Identity's tables must be configured by the base call before the custom entities and the
        // user columns are set up.
        base.OnModelCreating(modelBuilder);

        // Seed Data
        modelBuilder.Entity<Account>().HasData(
            // Assets (資産)
            new Account { Id = 1, Name = "現金", Type = AccountType.Asset },
            new Account { Id = 2, Name = "普通預金", Type = AccountType.Asset },
            new Account { Id = 3, Name = "売掛金", Type = AccountType.Asset },
            new Account { Id = 4, Name = "商品", Type = AccountType.Asset },
            new Account { Id = 5, Name = "備品", Type = AccountType.Asset },
            // Liabilities (負債)
            new Account { Id = 11, Name = "買掛金", Type = AccountType.Liability },
            new Account { Id = 12, Name = "未払金", Type = AccountType.Liability },
            new Account { Id = 13, Name = "借入金", Type = AccountType.Liability },
            new Account { Id = 14, Name = "預り金", Type = AccountType.Liability },
            // Equity (純資産)
            new Account { Id = 21, Name = "資本金", Type = AccountType.Equity },
            new Account { Id = 22, Name = "繰越利益剰余金", Type = AccountType.Equity },
            new Account { Id = 23, Name = "事業主貸", Type = AccountType.Equity },
            new Account { Id = 24, Name = "事業主借", Type = AccountType.Equity },
            new Account { Id = 25, Name = "元入金", Type = AccountType.Equity },
            // Revenue (収益)
            new Account { Id = 31, Name = "売上高", Type = AccountType.Revenue },
            new Account { Id = 32, Name = "雑収入", Type = AccountType.Revenue },
            // Expenses (費用)
            new Account { Id = 41, Name = "仕入高", Type = AccountType.Expense },
            new Account { Id = 42, Name = "給料手当", Type = AccountType.Expense },
            new Account { Id = 43, Name = "旅費交通費", Type = AccountType.Expense },
            new Account { Id = 44, Name = "通信費", Type = AccountType.Expense },
            new Account { Id = 45, Name = "水道光熱費", Type = AccountType.Expense },
            new Account { Id = 46, Name = "消耗品費", Type = AccountType.Expense },
            new Account { Id = 47, Name = "地代家賃", Type = AccountType.Expense },
            new Account { Id = 48, Name = "接待交際費", Type = AccountType.Expense },
            new Account { Id = 49, Name = "租税公課", Type = AccountType.Expense },
            new Account { Id = 50, Name = "支払手数料", Type = AccountType.Expense }
        );

        // A single category with Id 1 is seeded.
        modelBuilder.Entity<Category>().HasData(
            new Category { Id = 1, Name = "General" }
        );

        // No navigation goes back to the history. The foreign key is optional, and deleting a
        // transaction sets TransactionId to null rather than deleting its history rows, which
        // matches the nullable column that AgentSchemaPatcher creates.
        modelBuilder.Entity<TransactionHistory>()
            .HasOne(h => h.Transaction)
            .WithMany()
            .HasForeignKey(h => h.TransactionId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        // These properties default to empty strings in C#, but their columns are marked nullable
        // here.
        modelBuilder.Entity<ApplicationUser>(b =>
        {
            b.Property(u => u.FullName).IsRequired(false);
            b.Property(u => u.Department).IsRequired(false);
            b.Property(u => u.ProfilePictureUrl).IsRequired(false);
            b.Property(u => u.TradeName).IsRequired(false);
            b.Property(u => u.Address).IsRequired(false);
            b.Property(u => u.PhoneNumber).IsRequired(false);
            b.Property(u => u.InvoiceRegistrationNumber).IsRequired(false);
            b.Property(u => u.TaxpayerIdentificationNumber).IsRequired(false);
            b.Property(u => u.TaxOfficeCode).IsRequired(false);
            b.Property(u => u.TaxOfficeName).IsRequired(false);
            b.Property(u => u.CustomAccountMappingsJson).IsRequired(false);
            b.Property(u => u.CloudPassword).IsRequired(false);
            b.Property(u => u.PlanType).IsRequired(false);
            b.Property(u => u.Role).IsRequired(false);
        });
    }
}
