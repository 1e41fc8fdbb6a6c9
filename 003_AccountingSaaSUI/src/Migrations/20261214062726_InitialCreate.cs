/*
 * Builds the whole SQLite schema of the local database in one step. The bookkeeping tables
 * (accounts, entries, batches, templates, recurring entries, fixed assets, apportionment rules,
 * edit history and spreadsheet drafts) sit beside the ASP.NET Core Identity user and role tables.
 * Up first creates each table whose rows are referenced, then the tables that point at them, then
 * seeds the starting accounts and one category, and adds the indexes last. Down drops every
 * referencing table before the table it references, so no foreign key dangles at any step. Ints,
 * bools and enums are stored as INTEGER, and strings and dates as TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace AccountingSaaS.UI.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Accounts is the root of the bookkeeping tables: entries, templates, recurring
            // entries and apportionment rules all point at Accounts.Id, so this table is created
            // first. The Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY
            // AUTOINCREMENT, so SQLite never reuses an id after its row is deleted. The same
            // applies to every table here that has the annotation. DefaultTaxRate is the only
            // nullable column, and Type is stored as a plain integer.
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultTaxRate = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    IsNonTaxable = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the single-column key that each account foreign key below names as
                    // principalColumn.
                    table.PrimaryKey("PK_Accounts", x => x.Id);
                });

            // Identity role table keyed by a string Id rather than an autoincrement integer.
            // NormalizedName later gets the unique RoleNameIndex, so two roles cannot share a
            // normalized name.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // One row per user combines the standard Identity columns (UserName through
            // AccessFailedCount) with the app's own profile, tax-registration, permission and plan
            // columns. CanWrite, CanViewReports, IsTaxablePerson and IsSimplifiedTax are NOT NULL
            // integers, so every user row holds an explicit value for each. CloudUserId is a
            // nullable integer kept beside the string Id key and is not itself a key.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    FullName = table.Column<string>(type: "TEXT", nullable: true),
                    Department = table.Column<string>(type: "TEXT", nullable: true),
                    ProfilePictureUrl = table.Column<string>(type: "TEXT", nullable: true),
                    TradeName = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    InvoiceRegistrationNumber = table.Column<string>(type: "TEXT", nullable: true),
                    TaxpayerIdentificationNumber = table.Column<string>(type: "TEXT", nullable: true),
                    TaxOfficeCode = table.Column<string>(type: "TEXT", nullable: true),
                    TaxOfficeName = table.Column<string>(type: "TEXT", nullable: true),
                    CustomAccountMappingsJson = table.Column<string>(type: "TEXT", nullable: true),
                    CloudPassword = table.Column<string>(type: "TEXT", nullable: true),
                    PlanType = table.Column<string>(type: "TEXT", nullable: true),
                    Role = table.Column<string>(type: "TEXT", nullable: true),
                    IsTaxablePerson = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSimplifiedTax = table.Column<bool>(type: "INTEGER", nullable: false),
                    CanWrite = table.Column<bool>(type: "INTEGER", nullable: false),
                    CanViewReports = table.Column<bool>(type: "INTEGER", nullable: false),
                    CloudUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    PlanExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    SecurityStamp = table.Column<string>(type: "TEXT", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The string Id is referenced by the four Identity child tables below, and
                    // each of those references cascades.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Categories has no foreign keys in either direction. It is seeded with a single row
            // further down.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                });

            // AcquisitionCost, AccumulatedDepreciation and BusinessRatio are all declared
            // decimal(18,2). SQLite reads such a type name only as NUMERIC affinity and does not
            // enforce the digits. UsefulLife is an integer, and IsActive is a NOT NULL flag.
            migrationBuilder.CreateTable(
                name: "FixedAssets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    AcquisitionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AcquisitionCost = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    UsefulLife = table.Column<int>(type: "INTEGER", nullable: false),
                    AccumulatedDepreciation = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BusinessRatio = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // FixedAssetHistories references this key and cascades on it.
                    table.PrimaryKey("PK_FixedAssets", x => x.Id);
                });

            // Draft rows are looser than Transactions. Amount, DebitAccountId and CreditAccountId
            // are nullable here, where Transactions makes them NOT NULL, so a half-filled row can
            // be stored. The constraints block declares only the primary key. No foreign key
            // covers the account ids or UserId (up to 450 characters), so deleting an account or a
            // user neither cascades to drafts nor is blocked by them.
            migrationBuilder.CreateTable(
                name: "SpreadsheetDraftRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<string>(type: "TEXT", maxLength: 450, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DateInput = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    DebitAccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreditAccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TaxRate = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsQualifiedInvoice = table.Column<bool>(type: "INTEGER", nullable: false),
                    InvoiceRegistrationNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SpreadsheetDraftRows", x => x.Id);
                });

            // TransactionBatches is created before Transactions because Transactions.BatchId
            // points here. Type is required text, while Description may be null.
            migrationBuilder.CreateTable(
                name: "TransactionBatches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionBatches", x => x.Id);
                });

            // BusinessRatio is declared decimal(5,2), which is narrower than the decimal(18,2)
            // money columns. To SQLite both are NUMERIC affinity, so the narrower digit count is
            // not checked by the database.
            migrationBuilder.CreateTable(
                name: "ApportionmentRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    BusinessRatio = table.Column<decimal>(type: "decimal(5,2)", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApportionmentRules", x => x.Id);
                    // Cascade: deleting an account also deletes every apportionment rule attached
                    // to it.
                    table.ForeignKey(
                        name: "FK_ApportionmentRules_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both account ids are nullable. Frequency is stored as an integer, and NextDueDate
            // and LastGeneratedDate are stored as TEXT dates.
            migrationBuilder.CreateTable(
                name: "RecurringTransactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    DebitAccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreditAccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    TaxRate = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Frequency = table.Column<int>(type: "INTEGER", nullable: false),
                    NextDueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastGeneratedDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecurringTransactions", x => x.Id);
                    // No onDelete is given, so the key gets EF's default NoAction. The delete does
                    // not cascade, and while foreign keys are enforced SQLite rejects removing an
                    // account that a recurring entry still references on its credit side.
                    table.ForeignKey(
                        name: "FK_RecurringTransactions_Accounts_CreditAccountId",
                        column: x => x.CreditAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id");
                    // The debit side follows the same no-action rule. A null DebitAccountId
                    // references nothing and always passes the check.
                    table.ForeignKey(
                        name: "FK_RecurringTransactions_Accounts_DebitAccountId",
                        column: x => x.DebitAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id");
                });

            // Both account ids are NOT NULL here, unlike RecurringTransactions.
            // InvoiceRegistrationNumber allows 20 characters here against 32 in Transactions and
            // SpreadsheetDraftRows. SQLite does not check TEXT lengths, so these maxLength values
            // live only in the model.
            migrationBuilder.CreateTable(
                name: "TransactionTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    DebitAccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreditAccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    TaxRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsQualifiedInvoice = table.Column<bool>(type: "INTEGER", nullable: false),
                    InvoiceRegistrationNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionTemplates", x => x.Id);
                    // Cascade: deleting an account removes every template that uses it as the
                    // credit account.
                    table.ForeignKey(
                        name: "FK_TransactionTemplates_Accounts_CreditAccountId",
                        column: x => x.CreditAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The debit side also cascades, so an account used on either side of a
                    // template takes that template with it when deleted.
                    table.ForeignKey(
                        name: "FK_TransactionTemplates_Accounts_DebitAccountId",
                        column: x => x.DebitAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each role claim row belongs to exactly one role, since RoleId is NOT NULL.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // Deleting a role deletes its claims.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each user claim row belongs to exactly one user through the required UserId.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // Deleting a user deletes that user's claims.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderKey = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the (LoginProvider, ProviderKey) pair, so one external login
                    // links to at most one user while a user may have several logins.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    // Deleting a user removes that user's external logins.
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a user hold each role at most once, so a second
                    // identical link fails on insert.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Deleting a role removes only its link rows, and the users remain.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user removes the user's role links, and the roles remain.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // A user holds one token per (LoginProvider, Name). Inserting a second value
                    // for the same triple fails, so the existing row has to be updated instead.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after FixedAssets because FixedAssetId is a required reference to it. Year
            // is nullable, so a history row need not belong to a year.
            migrationBuilder.CreateTable(
                name: "FixedAssetHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FixedAssetId = table.Column<int>(type: "INTEGER", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: true),
                    ChangeType = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AccumulatedAfter = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BookValueAfter = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    RecordedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FixedAssetHistories", x => x.Id);
                    // Cascade: deleting a fixed asset deletes its whole history.
                    table.ForeignKey(
                        name: "FK_FixedAssetHistories_FixedAssets_FixedAssetId",
                        column: x => x.FixedAssetId,
                        principalTable: "FixedAssets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The date, description, amount and both account ids are NOT NULL, unlike the draft
            // rows. BatchId is the only nullable link. Type is stored as an integer, and TaxRate
            // and TaxAmount are decimals declared next to Amount.
            migrationBuilder.CreateTable(
                name: "Transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    DebitAccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreditAccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    TaxRate = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TaxAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsQualifiedInvoice = table.Column<bool>(type: "INTEGER", nullable: false),
                    InvoiceRegistrationNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    BatchId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Transactions", x => x.Id);
                    // Cascade on the credit account: deleting an account deletes every entry that
                    // credits it. Through the SET NULL rule on TransactionHistories, those
                    // entries' history rows survive with TransactionId set to null.
                    table.ForeignKey(
                        name: "FK_Transactions_Accounts_CreditAccountId",
                        column: x => x.CreditAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The debit side cascades too. An account used on either side of an entry
                    // therefore takes that entry with it.
                    table.ForeignKey(
                        name: "FK_Transactions_Accounts_DebitAccountId",
                        column: x => x.DebitAccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so a batch that still has entries cannot be deleted
                    // while foreign keys are enforced. Its entries must first be deleted or have
                    // BatchId cleared, and only then can the batch row go.
                    table.ForeignKey(
                        name: "FK_Transactions_TransactionBatches_BatchId",
                        column: x => x.BatchId,
                        principalTable: "TransactionBatches",
                        principalColumn: "Id");
                });

            // TransactionId is nullable so that history can outlive its entry. ChangeType is the
            // only required text column, and every other field may be null.
            migrationBuilder.CreateTable(
                name: "TransactionHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TransactionId = table.Column<int>(type: "INTEGER", nullable: true),
                    EditedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FieldName = table.Column<string>(type: "TEXT", nullable: true),
                    FieldDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    OldValue = table.Column<string>(type: "TEXT", nullable: true),
                    NewValue = table.Column<string>(type: "TEXT", nullable: true),
                    OldDisplayValue = table.Column<string>(type: "TEXT", nullable: true),
                    NewDisplayValue = table.Column<string>(type: "TEXT", nullable: true),
                    Summary = table.Column<string>(type: "TEXT", nullable: true),
                    ChangeType = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransactionHistories", x => x.Id);
                    // SET NULL: deleting an entry keeps its history rows and only clears their
                    // TransactionId.
                    table.ForeignKey(
                        name: "FK_TransactionHistories_Transactions_TransactionId",
                        column: x => x.TransactionId,
                        principalTable: "Transactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Seeds the starting accounts with fixed ids grouped by Type: ids 1-5 have Type 0,
            // 11-14 Type 1, 21-25 Type 2, 31-32 Type 3 and 41-50 Type 4. That gives 26 rows, none
            // with a default tax rate and none marked non-taxable. Because Id is AUTOINCREMENT,
            // inserting id 50 advances SQLite's sequence, so the next account added without an
            // explicit id gets 51, not 27.
            migrationBuilder.InsertData(
                table: "Accounts",
                columns: new[] { "Id", "DefaultTaxRate", "IsNonTaxable", "Name", "Type" },
                values: new object[,]
                {
                    { 1, null, false, "現金", 0 },
                    { 2, null, false, "普通預金", 0 },
                    { 3, null, false, "売掛金", 0 },
                    { 4, null, false, "商品", 0 },
                    { 5, null, false, "備品", 0 },
                    { 11, null, false, "買掛金", 1 },
                    { 12, null, false, "未払金", 1 },
                    { 13, null, false, "借入金", 1 },
                    { 14, null, false, "預り金", 1 },
                    { 21, null, false, "資本金", 2 },
                    { 22, null, false, "繰越利益剰余金", 2 },
                    { 23, null, false, "事業主貸", 2 },
                    { 24, null, false, "事業主借", 2 },
                    { 25, null, false, "元入金", 2 },
                    { 31, null, false, "売上高", 3 },
                    { 32, null, false, "雑収入", 3 },
                    { 41, null, false, "仕入高", 4 },
                    { 42, null, false, "給料手当", 4 },
                    { 43, null, false, "旅費交通費", 4 },
                    { 44, null, false, "通信費", 4 },
                    { 45, null, false, "水道光熱費", 4 },
                    { 46, null, false, "消耗品費", 4 },
                    { 47, null, false, "地代家賃", 4 },
                    { 48, null, false, "接待交際費", 4 },
                    { 49, null, false, "租税公課", 4 },
                    { 50, null, false, "支払手数料", 4 }
                });

            // Seeds one category with Id 1, so the next category added without an explicit id gets
            // 2.
            migrationBuilder.InsertData(
                table: "Categories",
                columns: new[] { "Id", "Name" },
                values: new object[] { 1, "General" });

            // Each foreign key column gets its own non-unique index. Finding a parent's child
            // rows, and the cascade or SET NULL step when the parent is deleted, then does not
            // scan the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_ApportionmentRules_AccountId",
                table: "ApportionmentRules",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Unique on NormalizedName. SQLite lets several NULLs into a unique index, so roles
            // with no normalized name never clash.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // Not unique: two users can share a normalized e-mail as far as the database is
            // concerned.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique on NormalizedUserName, with the same SQLite allowance for multiple NULLs.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_FixedAssetHistories_FixedAssetId",
                table: "FixedAssetHistories",
                column: "FixedAssetId");

            migrationBuilder.CreateIndex(
                name: "IX_RecurringTransactions_CreditAccountId",
                table: "RecurringTransactions",
                column: "CreditAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_RecurringTransactions_DebitAccountId",
                table: "RecurringTransactions",
                column: "DebitAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionHistories_TransactionId",
                table: "TransactionHistories",
                column: "TransactionId");

            // Lets all entries of one batch be found through the index when the batch is inspected
            // or removed.
            migrationBuilder.CreateIndex(
                name: "IX_Transactions_BatchId",
                table: "Transactions",
                column: "BatchId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_CreditAccountId",
                table: "Transactions",
                column: "CreditAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_Transactions_DebitAccountId",
                table: "Transactions",
                column: "DebitAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionTemplates_CreditAccountId",
                table: "TransactionTemplates",
                column: "CreditAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_TransactionTemplates_DebitAccountId",
                table: "TransactionTemplates",
                column: "DebitAccountId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables go first. ApportionmentRules and the Identity child tables are
            // dropped before Accounts, AspNetRoles and AspNetUsers.
            migrationBuilder.DropTable(
                name: "ApportionmentRules");

            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            // Categories references nothing and nothing references it, so its place in the order
            // does not matter.
            migrationBuilder.DropTable(
                name: "Categories");

            migrationBuilder.DropTable(
                name: "FixedAssetHistories");

            migrationBuilder.DropTable(
                name: "RecurringTransactions");

            migrationBuilder.DropTable(
                name: "SpreadsheetDraftRows");

            // The history goes before Transactions, which it references.
            migrationBuilder.DropTable(
                name: "TransactionHistories");

            migrationBuilder.DropTable(
                name: "TransactionTemplates");

            // AspNetRoles is dropped only after the role claims and user-role links that reference
            // it.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "AspNetUsers");

            migrationBuilder.DropTable(
                name: "FixedAssets");

            // Entries are dropped after their history and templates, but before Accounts and
            // TransactionBatches, which they reference.
            migrationBuilder.DropTable(
                name: "Transactions");

            migrationBuilder.DropTable(
                name: "Accounts");

            // TransactionBatches goes last because Transactions was its only dependent. The seeded
            // rows disappear with their tables, so no separate delete is needed.
            migrationBuilder.DropTable(
                name: "TransactionBatches");
        }
    }
}
