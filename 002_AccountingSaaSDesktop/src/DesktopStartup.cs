/*
 * Sets up the program's dependency injection and runs its start-up sequence. AddDesktopServices
 * fills the service collection first, and Start then works on the built provider. Start migrates
 * the SQLite database in a short-lived scope and adds or corrects the three equity accounts. Only
 * after that does it create the agent gateway and launch two background config syncs. A migration
 * failure leaves Start by the rethrow, while exceptions from the account step, the gateway and the
 * syncs are caught and dropped, so start-up goes on without them.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using AccountingSaaS.UI;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using AccountingSaaS.UI.Services.Agent;
using AccountingSaaS.Agent;
using System.Threading.Tasks;

namespace AccountingSaaS.Desktop
{
    /// <summary>
    /// The program's start without WPF types, shared by MainWindow, the browser host and the tests:
    /// the service registrations, then the start-up steps on the built provider.
    /// </summary>
    public static class DesktopStartup
    {
        /// <summary>Registers every service the program uses.</summary>
        public static void AddDesktopServices(this IServiceCollection serviceCollection)
        {
            // Data Protection
            serviceCollection.AddDataProtection();

            // Register DbConnectionService before ApplicationDbContext
            serviceCollection.AddSingleton<DbConnectionService>();

            // Configure Database
            serviceCollection.AddDbContext<ApplicationDbContext>((provider, options) =>
            {
                // The connection string is read from the singleton DbConnectionService each time a
                // context is configured.
                var dbSettings = provider.GetRequiredService<DbConnectionService>();
                options.UseSqlite(dbSettings.GetConnectionString());
            }, ServiceLifetime.Scoped);

            // Register DbContextFactory as Singleton
            serviceCollection.AddDbContextFactory<ApplicationDbContext>((provider, options) =>
            {
                // The factory is configured the same way, so contexts it creates point at the same
                // database as the scoped context.
                var dbSettings = provider.GetRequiredService<DbConnectionService>();
                options.UseSqlite(dbSettings.GetConnectionString());
            }, ServiceLifetime.Singleton);

            // Configure Identity
            serviceCollection.AddIdentityCore<ApplicationUser>(options => {
                // Sign-in does not wait for a confirmed account.
                options.SignIn.RequireConfirmedAccount = false;
            })
            .AddRoles<IdentityRole>()
            .AddEntityFrameworkStores<ApplicationDbContext>();

            // Security & Auth Services
            serviceCollection.AddSingleton<DesktopAuthenticationStateProvider>();
            // Both abstractions forward to the one DesktopAuthenticationStateProvider instance, so
            // the auth state Blazor reads and the credentials the services read come from the same
            // object. Registering each interface with its own AddSingleton<TService, TImpl> would
            // create a separate instance for each.
            serviceCollection.AddSingleton<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider>(sp => sp.GetRequiredService<DesktopAuthenticationStateProvider>());
            serviceCollection.AddSingleton<ICredentialProvider>(sp => sp.GetRequiredService<DesktopAuthenticationStateProvider>());
            
            // Add Authorization Policies
            serviceCollection.AddAuthorization(options =>
            {
                // AdminOnly requires the role named Admin and nothing else.
                options.AddPolicy("AdminOnly", policy =>
                    policy.RequireRole("Admin"));

                // CanWrite passes for the OWNER role, or for a user with a can_write claim whose
                // value is exactly the string true. The comparison is ordinal, so a value of True
                // or 1 fails.
                options.AddPolicy("CanWrite", policy =>
                    policy.RequireAssertion(context =>
                        context.User.IsInRole("OWNER") || context.User.HasClaim(c => c.Type == "can_write" && c.Value == "true")));

                // Same shape as CanWrite, using the can_view_reports claim.
                options.AddPolicy("CanViewReports", policy =>
                    policy.RequireAssertion(context =>
                        context.User.IsInRole("OWNER") || context.User.HasClaim(c => c.Type == "can_view_reports" && c.Value == "true")));
            });
            
            // Register Services
            serviceCollection.AddScoped<CsvImportService>();
            serviceCollection.AddScoped<CsvExportService>();
            serviceCollection.AddScoped<PdfExportService>();
            serviceCollection.AddScoped<DataService>();
            serviceCollection.AddScoped<TransactionCommandService>();
            serviceCollection.AddScoped<UserSettingsService>();
            serviceCollection.AddScoped<LocalizationService>();
            serviceCollection.AddScoped<ThemeService>();
            serviceCollection.AddScoped<RecurringTransactionService>();
            serviceCollection.AddScoped<DepreciationService>();
            serviceCollection.AddScoped<BlueReturnService>();
            serviceCollection.AddScoped<ApportionmentService>();
            
            // Cloud & Backup Services
            serviceCollection.AddSingleton<System.Net.Http.HttpClient>(sp => new System.Net.Http.HttpClient());
            // Singletons live for the whole program and every scope shares them. Each scope gets
            // its own instance of the scoped services.
            serviceCollection.AddSingleton<BackupEncryptionService>();
            serviceCollection.AddSingleton<CloudBackupService>();
            serviceCollection.AddSingleton<UiDataRefreshService>();
            serviceCollection.AddScoped<LicenseService>();
            serviceCollection.AddScoped<AuthService>();
            serviceCollection.AddScoped<PermissionService>();
            serviceCollection.AddScoped<NotificationService>();
            serviceCollection.AddScoped<TransactionHistoryService>();
            serviceCollection.AddSingleton<EmailHistoryService>();
            serviceCollection.AddSingleton<CsvErrorStateService>();
            serviceCollection.AddSingleton<LoginRateLimiterService>();
            serviceCollection.AddSingleton<TaxConfigService>();
            serviceCollection.AddSingleton<EtaxConfigService>();
            serviceCollection.AddScoped<EtaxExportService>();
            serviceCollection.AddScoped<ReceiptService>();
            serviceCollection.AddScoped<SubscriptionService>();

            // Local Agent Services
            serviceCollection.AddTelvotoAgentServices();
        }

        /// <summary>
        /// Migrates and patches the database, ensures the owner equity accounts, starts the agent
        /// gateway and syncs the tax and e-Tax config in the background. Returns the gateway, or
        /// null when it could not be created.
        /// </summary>
        public static AgentGatewayHost? Start(IServiceProvider services)
        {
            // Stays null when the gateway constructor throws.
            AgentGatewayHost? agentGateway = null;

            // The scope disposes the context once migration and the account step are done.
            using (var scope = services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                try
                {
                    // Migrate and patch the database
                    DatabaseInitializer.MigrateAndPatch(db);
                    
                    // Add missing system accounts required for Sole Proprietor tax returns
                    EnsureSystemAccounts(db);
                }
                catch (Exception)
                {
                    // Rethrown, so a failed migration stops start-up in the caller.
                    throw;
                }
            }

            // ゲートウェイ起動
            try {
                // The gateway is given the root provider. The task from StartAsync is not awaited,
                // so Start continues while the gateway is still starting.
                agentGateway = new AgentGatewayHost(services);
                agentGateway.StartAsync();
            } catch (Exception) { }

            // 起動時に非同期で税制リモート設定を取得
            _ = Task.Run(async () =>
            {
                try
                {
                    // TaxConfigService is registered as a singleton, so it is resolved from the
                    // root provider without a scope.
                    var taxSvc = services.GetRequiredService<TaxConfigService>();
                    await taxSvc.SyncFromServerAsync();
                }
                catch (Exception) { }
            });

            // 起動時に非同期でeTax設定を取得
            _ = Task.Run(async () =>
            {
                try
                {
                    // EtaxConfigService is also a singleton and is resolved the same way.
                    var etaxSvc = services.GetRequiredService<EtaxConfigService>();
                    await etaxSvc.SyncFromServerAsync();
                }
                catch (Exception) { }
            });

            // Callers must handle null, which means the gateway could not be created.
            return agentGateway;
        }

        /// <summary>
        /// Looks up each required account by its exact name. A missing account is added as Equity,
        /// an existing one with another type is changed to Equity, and one that is already Equity
        /// is left alone.
        /// </summary>
        private static void EnsureSystemAccounts(ApplicationDbContext db)
        {
            try
            {
                var requiredAccounts = new[] { ("事業主貸", AccountType.Equity), ("事業主借", AccountType.Equity), ("元入金", AccountType.Equity) };
                foreach (var req in requiredAccounts)
                {
                    // If two accounts share a name, FirstOrDefault returns only one of them, and
                    // only that one is checked.
                    var acc = db.Accounts.FirstOrDefault(a => a.Name == req.Item1);
                    if (acc == null)
                    {
                        db.Accounts.Add(new Account { Name = req.Item1, Type = req.Item2 });
                    }
                    else if (acc.Type != req.Item2)
                    {
                        acc.Type = req.Item2;
                    }
                }
                // All additions and type changes are written in one save. Any exception from the
                // lookups or the save is caught, and start-up continues.
                db.SaveChanges();
            }
            catch (Exception) { }
        }
    }
}
