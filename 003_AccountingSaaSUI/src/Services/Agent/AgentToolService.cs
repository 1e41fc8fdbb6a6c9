/*
 * Exposes the accounting back end as tools an agent can call, each returning an AgentToolResult
 * instead of throwing for expected failures. Every public method first asks the authorization
 * service for permission: CanViewReportsAsync for reads and CanWriteAsync for anything that
 * changes data. Write tools also require an explicit confirm flag before they touch anything.
 * Reads are audited through LogAgentReadAsync, which swallows logging errors, while writes call
 * the history service directly after the operation succeeds. RegisterExpenseFromReceiptAsync
 * chains CreateTransactionAsync and UploadReceiptAsync and deletes the new transaction if the
 * upload fails. SetBusinessGoalsAsync turns loosely shaped JSON into a BusinessGoalsDocument
 * through ParseGoalsJson and ParseGoalItems.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Models;

namespace AccountingSaaS.UI.Services.Agent;

/// <summary>
/// Holds no mutable state of its own, only the injected services, so a single instance can serve
/// consecutive tool calls. Results are built only through Ok, Fail and Denied, so callers can
/// always branch on Success and ErrorCode.
/// </summary>
public class AgentToolService
{
    /// <summary>
    /// Supplies accounts and transactions and performs create, update and delete; every mutation
    /// here passes the actor name "Agent".
    /// </summary>
    private readonly TransactionCommandService _transactionCommands;
    private readonly DataService _dataService;
    private readonly BlueReturnService _blueReturnService;
    private readonly ReceiptService _receiptService;
    private readonly FilingChecklistService _filingChecklistService;
    /// <summary>
    /// Both permission checks are re-run on every call, including the nested calls made by
    /// RegisterExpenseFromReceiptAsync.
    /// </summary>
    private readonly IAgentAuthorizationService _authorizationService;
    /// <summary>
    /// Audit trail: agent-level actions go through RecordAgentActionAsync, and receipt actions tied
    /// to a transaction go through RecordReceiptActionAsync.
    /// </summary>
    private readonly TransactionHistoryService _historyService;
    /// <summary>
    /// Loads, saves and evaluates business goals; GetProgressAsync(null) is used by three tools to
    /// report progress.
    /// </summary>
    private readonly BusinessGoalsService _goalsService;

    public AgentToolService(
        TransactionCommandService transactionCommands,
        DataService dataService,
        BlueReturnService blueReturnService,
        ReceiptService receiptService,
        FilingChecklistService filingChecklistService,
        IAgentAuthorizationService authorizationService,
        TransactionHistoryService historyService,
        BusinessGoalsService goalsService)
    {
        _transactionCommands = transactionCommands;
        _dataService = dataService;
        _blueReturnService = blueReturnService;
        _receiptService = receiptService;
        _filingChecklistService = filingChecklistService;
        _authorizationService = authorizationService;
        _historyService = historyService;
        _goalsService = goalsService;
    }

    /// <summary>
    /// Flattens each account into an anonymous object; Type is converted with ToString so the agent
    /// sees the enum name rather than its numeric value.
    /// </summary>
    public async Task<AgentToolResult> ListAccountsAsync()
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var accounts = await _transactionCommands.GetAccountsAsync();
        // Logged after the fetch so the summary can include the count; a logging failure does not
        // prevent the result from being returned.
        await LogAgentReadAsync("list_accounts", $"勘定科目 {accounts.Count} 件");
        return Ok(accounts.Select(a => new
        {
            a.Id,
            a.Name,
            Type = a.Type.ToString(),
            a.DefaultTaxRate,
            a.IsNonTaxable
        }));
    }

    /// <summary>
    /// Date filters and limit are passed through unchanged, with 50 as the default limit. Each row
    /// carries both account names and account ids, so the agent can reuse the ids when it calls
    /// UpdateTransactionAsync. The ?. operator makes a name null when the navigation property is
    /// not loaded.
    /// </summary>
    public async Task<AgentToolResult> ListTransactionsAsync(DateTime? startDate = null, DateTime? endDate = null, int limit = 50)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var transactions = await _transactionCommands.GetTransactionsAsync(startDate, endDate, limit);
        await LogAgentReadAsync("list_transactions", $"取得 {transactions.Count} 件");
        return Ok(transactions.Select(t => new
        {
            t.Id,
            t.Date,
            t.Description,
            t.Amount,
            t.TaxRate,
            t.TaxAmount,
            t.IsQualifiedInvoice,
            t.InvoiceRegistrationNumber,
            Debit = t.DebitAccount?.Name,
            Credit = t.CreditAccount?.Name,
            t.DebitAccountId,
            t.CreditAccountId,
            Type = t.Type.ToString()
        }));
    }

    /// <summary>
    /// The range goes to the data service as given; unlike GetManagementIndicatorsAsync, this
    /// method neither reorders the dates nor truncates their time parts.
    /// </summary>
    public async Task<AgentToolResult> GetProfitLossAsync(DateTime startDate, DateTime endDate)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var report = await _dataService.GetProfitAndLossAsync(startDate, endDate);
        await LogAgentReadAsync("get_profit_loss", $"{startDate:yyyy-MM-dd} から {endDate:yyyy-MM-dd}");
        return Ok(report);
    }

    /// <summary>
    /// Returns the balance sheet object exactly as the data service builds it for the given date.
    /// </summary>
    public async Task<AgentToolResult> GetBalanceSheetAsync(DateTime asOfDate)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var report = await _dataService.GetBalanceSheetAsync(asOfDate);
        await LogAgentReadAsync("get_balance_sheet", $"基準日 {asOfDate:yyyy-MM-dd}");
        return Ok(report);
    }

    /// <summary>
    /// Takes the year straight from the caller; any range check happens inside BlueReturnService.
    /// </summary>
    public async Task<AgentToolResult> GetBlueReturnReportAsync(int year)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var report = await _blueReturnService.GetBlueReturnReportAsync(year);
        await LogAgentReadAsync("get_blue_return_report", $"年度 {year}");
        return Ok(report);
    }

    /// <summary>
    /// The estimate comes from the data service for the given range and is passed back unchanged.
    /// </summary>
    public async Task<AgentToolResult> GetTaxEstimationAsync(DateTime startDate, DateTime endDate)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var estimation = await _dataService.CalculateEstimatedTaxAsync(startDate, endDate);
        await LogAgentReadAsync("get_tax_estimation", $"{startDate:yyyy-MM-dd} から {endDate:yyyy-MM-dd}");
        return Ok(estimation);
    }

    /// <summary>
    /// Returns only the first page of 50 receipts. When the service reports failure, the error text
    /// is its DebugRawJson if present, otherwise a fixed message.
    /// </summary>
    public async Task<AgentToolResult> ListReceiptsAsync(int? transactionId = null, bool unlinkedOnly = false)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var result = await _receiptService.GetListAsync(transactionId, unlinkedOnly, limit: 50, offset: 0);
        if (!result.Success)
        {
            return Fail(result.DebugRawJson ?? "証憑一覧の取得に失敗しました。");
        }

        // If Receipts is null, the count logged is 0 and the data returned is null.
        await LogAgentReadAsync("list_receipts", $"取得 {result.Receipts?.Count ?? 0} 件");
        return Ok(result.Receipts);
    }

    public async Task<AgentToolResult> GetFilingChecklistAsync(int year)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var checklist = await _filingChecklistService.GetChecklistAsync(year);
        await LogAgentReadAsync("get_filing_checklist", $"年度 {year}");
        return Ok(checklist);
    }

    /// <summary>
    /// Asks the service only for receipts with no transaction, at most 100 from offset 0. The Count
    /// returned is the size of this page, not a total across all pages.
    /// </summary>
    public async Task<AgentToolResult> FindUnmatchedReceiptsAsync()
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var result = await _receiptService.GetListAsync(null, unlinkedOnly: true, limit: 100, offset: 0);
        if (!result.Success)
        {
            return Fail("証憑一覧の取得に失敗しました。");
        }

        // A null list is treated as empty, so a successful call with no receipts reports Count 0
        // and no items.
        var unmatched = result.Receipts ?? new List<Receipt>();
        await LogAgentReadAsync("find_unmatched_receipts", $"未紐付け {unmatched.Count} 件");
        return Ok(new
        {
            unmatched.Count,
            Items = unmatched.Select(r => new
            {
                r.Uuid,
                r.OriginalFilename,
                r.UploadedAt,
                r.TransactionId
            })
        });
    }

    /// <summary>
    /// The order is permission, then confirmation, then default tax, then persistence. An
    /// unauthorized caller therefore gets UNAUTHORIZED even when confirm is false.
    /// </summary>
    public async Task<AgentToolResult> CreateTransactionAsync(CreateTransactionRequest request)
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!request.Confirm)
        {
            return Fail("登録には confirm=true が必要です。内容を確認して再度実行してください。", "CONFIRMATION_REQUIRED", suggestedAction: "内容を確認の上、confirm=true を指定して再実行してください。");
        }

        // Mutates the request in place, so a caller that passed its own object, such as
        // RegisterExpenseFromReceiptAsync, sees the computed TaxAmount.
        ApplyDefaultTaxAmount(request);

        var transaction = new Transaction
        {
            Date = request.Date,
            Description = request.Description,
            Amount = request.Amount,
            DebitAccountId = request.DebitAccountId,
            CreditAccountId = request.CreditAccountId,
            TaxRate = request.TaxRate,
            TaxAmount = request.TaxAmount,
            IsQualifiedInvoice = request.IsQualifiedInvoice,
            InvoiceRegistrationNumber = request.InvoiceRegistrationNumber
        };

        // Validation warnings are returned on both paths: attached to the failure result or echoed
        // inside the success data.
        var (success, message, validationWarnings, created) = await _transactionCommands.CreateAsync(transaction, "Agent");

        if (!success)
        {
            return Fail(message ?? "仕訳の登録に失敗しました。", "CREATE_TRANSACTION_FAILED", null, "エラーメッセージおよび ValidationWarnings を参照し、日付、金額、借方/貸方勘定科目IDを確認・修正して再実行してください。", validationWarnings);
        }

        // The Id property name here is what ExtractTransactionId looks up by reflection, so
        // renaming it breaks RegisterExpenseFromReceiptAsync.
        return Ok(new
        {
            created.Id,
            created.Date,
            created.Description,
            created.Amount,
            ValidationWarnings = validationWarnings,
            Message = $"仕訳登録しました (ID: {created.Id})"
        });
    }

    /// <summary>
    /// Follows the same flow as CreateTransactionAsync. The Transaction sent to UpdateAsync is
    /// built entirely from the request plus the id argument.
    /// </summary>
    public async Task<AgentToolResult> UpdateTransactionAsync(int id, CreateTransactionRequest request)
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!request.Confirm)
        {
            return Fail("更新には confirm=true が必要です。内容を確認して再度実行してください。", "CONFIRMATION_REQUIRED", suggestedAction: "内容を確認の上、confirm=true を指定して再実行してください。");
        }

        // The default-tax rule is applied before building the record, so an update that sends a
        // zero tax amount with a positive rate and amount gets a computed tax.
        ApplyDefaultTaxAmount(request);

        var transaction = new Transaction
        {
            Id = id,
            Date = request.Date,
            Description = request.Description,
            Amount = request.Amount,
            DebitAccountId = request.DebitAccountId,
            CreditAccountId = request.CreditAccountId,
            TaxRate = request.TaxRate,
            TaxAmount = request.TaxAmount,
            IsQualifiedInvoice = request.IsQualifiedInvoice,
            InvoiceRegistrationNumber = request.InvoiceRegistrationNumber
        };

        // Unlike CreateAsync, this returns no entity, so the response echoes only the id and the
        // warnings.
        var (success, message, validationWarnings) = await _transactionCommands.UpdateAsync(transaction, "Agent");

        if (!success)
        {
            return Fail(message ?? "仕訳の更新に失敗しました。", "UPDATE_TRANSACTION_FAILED", null, "指定された仕訳IDが存在するか、および各パラメータが正しいか確認して再実行してください。", validationWarnings);
        }

        return Ok(new
        {
            Id = id,
            Message = $"仕訳 ID {id} を更新しました。",
            ValidationWarnings = validationWarnings
        });
    }

    /// <summary>
    /// Confirmation is checked before the id, so a call with id 0 and no confirm returns
    /// CONFIRMATION_REQUIRED rather than INVALID_TRANSACTION_ID.
    /// </summary>
    public async Task<AgentToolResult> DeleteTransactionAsync(int id, bool confirm = false)
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!confirm)
        {
            return Fail("削除には confirm=true が必要です。内容を確認して再度実行してください。", "CONFIRMATION_REQUIRED", suggestedAction: "削除する仕訳IDを確認の上、confirm=true を指定して再実行してください。");
        }

        // Zero and negative ids are rejected locally without calling the command service.
        if (id <= 0)
        {
            return Fail("有効なIDが必要です。", "INVALID_TRANSACTION_ID", new { TransactionId = id }, "削除対象の仕訳ID(正の整数)を指定してください。");
        }

        // On failure the service message is preferred and the fixed text is used only when it is
        // null.
        var (success, message) = await _transactionCommands.DeleteAsync(id, "Agent");

        if (!success)
        {
            return Fail(message ?? "仕訳の削除に失敗しました。", "DELETE_TRANSACTION_FAILED", null, "指定した仕訳IDが既に削除されていないか確認してください。");
        }

        return Ok(new
        {
            Id = id,
            Message = $"仕訳 ID {id} を削除しました。"
        });
    }

    /// <summary>
    /// Accepts either a server file path or base64 content. The filename that
    /// AgentSecureReceiptReader resolves, not the one in the request, drives the type check, the
    /// size check and the upload.
    /// </summary>
    public async Task<AgentToolResult> UploadReceiptAsync(UploadReceiptRequest request)
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!request.Confirm)
        {
            return Fail("アップロードには confirm=true が必要です。内容を確認して再度実行してください。", "CONFIRMATION_REQUIRED", suggestedAction: "内容を確認の上、confirm=true を指定して再実行してください。");
        }

        // Returns ok, an error text, the bytes and the resolved filename together; the bytes are
        // only used when ok is true and they are non-null.
        var (ok, err, bytes, actualFilename) = AgentSecureReceiptReader.TryRead(request.FilePath, request.Base64Content, request.Filename);

        if (!ok || bytes == null)
        {
            // The error details report only whether each input was non-empty, as booleans, not the
            // path or content themselves.
            return Fail(err ?? "証憑ファイルの読み込みに失敗しました。", "FILE_READ_ERROR", new { requestFilePath = !string.IsNullOrEmpty(request.FilePath), requestBase64Content = !string.IsNullOrEmpty(request.Base64Content), requestFilename = !string.IsNullOrEmpty(request.Filename) }, "filePath（サーバー上の絶対パス）または base64Content（Base64エンコード文字列）を正しく指定してください。base64Content 利用時は filename（例: receipt.jpg）も必須です。");
        }
        // Type is checked before size, so an oversized file of a disallowed type is reported as
        // FILE_TYPE_NOT_ALLOWED.
        if (!_receiptService.IsAllowedFile(actualFilename, null))
        {
            return Fail("許可されていないファイル形式です。", "FILE_TYPE_NOT_ALLOWED", new { Filename = actualFilename }, "許可されている形式 (PDF, JPEG, PNG, WebP) のファイルを指定してください。");
        }

        // The limit depends on the filename as well as the byte count, so the same size can pass
        // for one file type and fail for another.
        if (!_receiptService.IsAllowedSize(actualFilename, bytes.Length))
        {
            return Fail("ファイルサイズが上限を超えています（画像10MB / PDF3MBまで）。", "FILE_SIZE_EXCEEDED", new { Filename = actualFilename, Size = bytes.Length }, "ファイルサイズを小さく調整するか、他のサポート形式でアップロードしてください。");
        }

        // The stream wraps the already-read bytes and is disposed when the method returns.
        await using var stream = new MemoryStream(bytes);
        // Passing TransactionId here links the receipt during the upload itself; no separate link
        // call is made.
        var upload = await _receiptService.UploadAsync(stream, actualFilename, request.Description, request.TransactionId);
        if (!upload.Success || upload.Receipt == null)
        {
            return Fail(upload.Error ?? "証憑のアップロードに失敗しました。", "RECEIPT_UPLOAD_FAILED", new { Details = upload.Error }, "アップロードサーバーの応答エラー詳細を確認してください。");
        }

        // A receipt-level history entry is written only when a transaction id was given, while the
        // agent action at the next step is always recorded.
        if (request.TransactionId.HasValue)
        {
            await _historyService.RecordReceiptActionAsync(request.TransactionId.Value, "Upload", upload.Receipt.OriginalFilename);
        }

        await _historyService.RecordAgentActionAsync("upload_receipt", $"証憑アップロード {upload.Receipt.OriginalFilename}", request.TransactionId);

        return Ok(new
        {
            upload.Receipt.Uuid,
            upload.Receipt.OriginalFilename,
            upload.Receipt.FileSize,
            upload.Receipt.TransactionId,
            Message = "証憑をアップロードしました。"
        });
    }

    /// <summary>
    /// Checks run in this order: permission, confirmation, UUID, transaction id. The first one that
    /// fails determines the error code.
    /// </summary>
    public async Task<AgentToolResult> LinkReceiptToTransactionAsync(LinkReceiptRequest request)
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!request.Confirm)
        {
            return Fail("紐付けには confirm=true が必要です。内容を確認して再度実行してください。", "CONFIRMATION_REQUIRED", suggestedAction: "内容を確認の上、confirm=true を指定して再実行してください。");
        }

        if (string.IsNullOrWhiteSpace(request.Uuid))
        {
            return Fail("有効なIDが必要です。", "INVALID_RECEIPT_UUID", null, "list_receipts を呼び出して有効な証憑の UUID を取得・指定してください。");
        }
        if (request.TransactionId <= 0)
        {
            return Fail("有効なIDが必要です。", "INVALID_TRANSACTION_ID", null, "list_transactions を呼び出して有効な仕訳 ID (正の整数) を取得・指定してください。");
        }

        // A false result covers both a missing receipt and a missing transaction, so the failure
        // message names both possibilities.
        var ok = await _receiptService.LinkToTransactionAsync(request.Uuid, request.TransactionId);
        if (!ok)
        {
            return Fail("指定された証憑(UUID)または仕訳(ID)が見つかりませんでした。", "RECEIPT_LINK_FAILED", new { request.Uuid, request.TransactionId }, "指定された証憑 UUID または仕訳 ID がサーバー上に存在するか確認してください。事前に対象の list_receipts / list_transactions で ID をご確認ください。");
        }

        // History is written only after a successful link, and to both the transaction's receipt
        // trail and the agent log.
        await _historyService.RecordReceiptActionAsync(request.TransactionId, "Link", request.Uuid);
        await _historyService.RecordAgentActionAsync("link_receipt", $"証憑 {request.Uuid} を仕訳 {request.TransactionId} に紐付け", request.TransactionId);

        return Ok(new
        {
            request.Uuid,
            request.TransactionId,
            Message = "証憑を取引に紐づけました。"
        });
    }

    /// <summary>
    /// The request's TransactionId is optional here. When it is zero or less, the method tries to
    /// find the receipt's current transaction so the unlink can still be audited against it.
    /// </summary>
    public async Task<AgentToolResult> UnlinkReceiptFromTransactionAsync(LinkReceiptRequest request)
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!request.Confirm)
        {
            return Fail("紐付け解除には confirm=true が必要です。内容を確認して再度実行してください。", "CONFIRMATION_REQUIRED", suggestedAction: "内容を確認の上、confirm=true を指定して再実行してください。");
        }

        if (string.IsNullOrWhiteSpace(request.Uuid))
        {
            return Fail("有効なIDが必要です。", "INVALID_RECEIPT_UUID", null, "list_receipts を呼び出して有効な証憑の UUID を取得・指定してください。");
        }

        // This lookup has to happen before the unlink, because afterwards the receipt no longer
        // carries its transaction id.
        var auditTxId = request.TransactionId;
        if (auditTxId <= 0)
        {
            // Only the first 50 receipts are scanned, matching UUIDs case-insensitively. A receipt
            // outside that page, or any exception, leaves auditTxId unchanged and only reduces
            // audit detail.
            try
            {
                var list = await _receiptService.GetListAsync(null, unlinkedOnly: false, limit: 50, offset: 0);
                if (list.Success)
                {
                    var r = list.Receipts?.FirstOrDefault(x => string.Equals(x.Uuid, request.Uuid, StringComparison.OrdinalIgnoreCase));
                    var tid = r?.TransactionId;
                    if (tid.HasValue && tid.Value > 0)
                    {
                        auditTxId = tid.Value;
                    }
                }
            }
            catch { /* ignore */ }
        }

        // Unlinking is done by linking the receipt to a null transaction.
        var ok = await _receiptService.LinkToTransactionAsync(request.Uuid, null);
        if (!ok)
        {
            return Fail("有効なIDが必要です。", "RECEIPT_UNLINK_FAILED", new { request.Uuid }, "指定された証憑 UUID がサーバー上に存在するか確認してください。");
        }

        // With no known transaction, no receipt-level entry is written, and the agent entry and
        // the response carry null instead of a non-positive id.
        if (auditTxId > 0)
        {
            await _historyService.RecordReceiptActionAsync(auditTxId, "Unlink", request.Uuid);
        }

        await _historyService.RecordAgentActionAsync("unlink_receipt", $"証憑 {request.Uuid} の紐付け解除", auditTxId <= 0 ? null : auditTxId);

        return Ok(new
        {
            request.Uuid,
            TransactionId = auditTxId <= 0 ? (int?)null : auditTxId,
            Message = "証憑の紐付けを解除しました。"
        });
    }

    /// <summary>
    /// Without confirm, this returns a successful preview with no side effects and no history
    /// entry. The FilePath field shows "base64" when only base64 content was given.
    /// </summary>
    public async Task<AgentToolResult> RegisterExpenseFromReceiptAsync(RegisterExpenseFromReceiptRequest request)
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!request.Confirm)
        {
            return Ok(new
            {
                Success = true,
                request.Date,
                request.Description,
                request.Amount,
                request.DebitAccountId,
                request.CreditAccountId,
                FilePath = request.FilePath ?? (request.Base64Content != null ? "base64" : null),
                request.Filename,
                Message = "内容を確認後、confirm=true で仕訳登録・証憑アップロードを実行してください。"
            });
        }

        // The GUID "N" format has 32 hex digits with no hyphens; the first 12 are used as an id.
        // The same id ties together the start, rollback and ok history entries.
        var correlationId = Guid.NewGuid().ToString("N")[..12];
        await _historyService.RecordAgentActionAsync(
            "register_expense_from_receipt_start",
            $"相関ID {correlationId}: {request.Description} ¥{request.Amount:N0}");

        // Confirm is forced to true because the outer request was already confirmed and the inner
        // call would otherwise refuse.
        var createRequest = new CreateTransactionRequest
        {
            Date = request.Date,
            Description = request.Description,
            Amount = request.Amount,
            DebitAccountId = request.DebitAccountId,
            CreditAccountId = request.CreditAccountId,
            TaxRate = request.TaxRate,
            TaxAmount = request.TaxAmount,
            IsQualifiedInvoice = request.IsQualifiedInvoice,
            InvoiceRegistrationNumber = request.InvoiceRegistrationNumber,
            Confirm = true
        };

        // Goes through the public method, so permission is checked again and the default tax is
        // applied. Its failure result is returned unchanged.
        var createResult = await CreateTransactionAsync(createRequest);
        if (!createResult.Success)
        {
            return createResult;
        }

        // The Ok data is an anonymous object, so the new id can only be recovered by reflection.
        var txId = ExtractTransactionId(createResult.Data);
        if (!txId.HasValue)
        {
            return Fail("有効なIDが必要です。");
        }

        // The receipt description falls back to the expense description when ReceiptDescription is
        // null.
        var uploadRequest = new UploadReceiptRequest
        {
            FilePath = request.FilePath,
            Base64Content = request.Base64Content,
            Filename = request.Filename,
            Description = request.ReceiptDescription ?? request.Description,
            TransactionId = txId,
            Confirm = true
        };

        // The upload carries the new transaction id, so a successful upload also links the receipt
        // to it.
        var uploadResult = await UploadReceiptAsync(uploadRequest);
        if (!uploadResult.Success)
        {
            // 補償: 仕訳だけ残ると整合が取れないため、アップロード失敗時は直前に作成した仕訳を削除する。
            var (deleted, deleteError) = await _transactionCommands.DeleteAsync(txId.Value, "Agent");
            // The rollback entry is written whether or not the delete succeeded, and the deleted
            // flag records which happened.
            await _historyService.RecordAgentActionAsync(
                "register_expense_from_receipt_rollback",
                $"相関ID {correlationId}: 証憑アップロード失敗のため仕訳 {txId} を削除 (deleted={deleted})",
                txId);

            // When the delete fails, the transaction remains without a receipt, and both error
            // texts are returned so the caller can act on it.
            if (!deleted)
            {
                return Fail(
                    $"証憑アップロードに失敗し、仕訳 ID {txId} の自動取消にも失敗しました。" +
                    $"アップロード失敗: {uploadResult.Error} / 削除失敗: {deleteError}");
            }

            // Here the transaction was removed, so the only lasting effects are the history
            // entries.
            return Fail($"証憑アップロードに失敗し、仕訳を削除しました: {uploadResult.Error}");
        }

        await _historyService.RecordAgentActionAsync(
            "register_expense_from_receipt_ok",
            $"相関ID {correlationId}: 仕訳 {txId} と証憑を登録",
            txId);

        return Ok(new
        {
            CorrelationId = correlationId,
            TransactionId = txId,
            Receipt = uploadResult.Data,
            Message = $"経費仕訳 (ID {txId}) と証憑を登録しました。"
        });
    }

    /// <summary>
    /// Combines several reports into one payload. The default start is January 1 of the current
    /// year and the default end is today. Both dates drop their time part, and a reversed pair is
    /// swapped rather than rejected.
    /// </summary>
    public async Task<AgentToolResult> GetManagementIndicatorsAsync(
        DateTime? startDate = null,
        DateTime? endDate = null)
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var today = DateTime.Today;
        var start = (startDate ?? new DateTime(today.Year, 1, 1)).Date;
        var end = (endDate ?? today).Date;
        if (start > end)
        {
            (start, end) = (end, start);
        }

        // Profit and loss, monthly figures and expenses use the range. The balance sheet is taken
        // as of the end date, while runway, health and goals take no range at all.
        var pl = await _dataService.GetProfitAndLossAsync(start, end);
        var bs = await _dataService.GetBalanceSheetAsync(end);
        var runway = await _dataService.CalculateCashRunwayAsync();
        var health = await _dataService.GetHealthCheckAsync();
        var monthly = await _dataService.GetMonthlyFinancialsAsync(start, end);
        var expenses = await _dataService.GetExpenseBreakdownAsync(start, end);
        var goals = await _goalsService.GetProgressAsync(null);

        await LogAgentReadAsync("get_management_indicators", $"{start:yyyy-MM-dd} から {end:yyyy-MM-dd}");

        // The balance sheet is trimmed to four totals. A runway of 999 months or more becomes
        // null, and smaller values are rounded to two places, so 5.4567 becomes 5.46. Trend is
        // sorted by month key, and TopExpenses keeps the first 10 entries in the order the service
        // returned them.
        return Ok(new
        {
            Period = new { StartDate = start, EndDate = end },
            ProfitAndLoss = pl,
            BalanceSheet = new
            {
                TotalAssets = bs.TotalAssets,
                TotalLiabilities = bs.TotalLiabilities,
                TotalEquity = bs.TotalEquity,
                NetIncome = bs.NetIncome
            },
            CashCapacity = new
            {
                CashBalance = runway.CashBalance,
                AverageMonthlyExpense = runway.AverageMonthlyExpense,
                RunwayMonths = runway.RunwayMonths >= 999 ? (decimal?)null : Math.Round(runway.RunwayMonths, 2),
                AlertLevel = runway.AlertLevel.ToString()
            },
            HealthCheck = health,
            Trend = monthly
                .OrderBy(kv => kv.Key)
                .Select(kv => new { Month = kv.Key, Revenue = kv.Value.Item1, Expense = kv.Value.Item2 }),
            TopExpenses = expenses.Take(10),
            GoalProgress = goals,
        });
    }

    /// <summary>
    /// Returns the stored goals document as loaded, without computing progress.
    /// </summary>
    public async Task<AgentToolResult> GetBusinessGoalsAsync()
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var doc = await _goalsService.LoadAsync();
        await LogAgentReadAsync("get_business_goals", $"目標 {doc.Goals.Count} 件");
        return Ok(doc);
    }

    /// <summary>
    /// The log summary records achieved over total, for example 3/5.
    /// </summary>
    public async Task<AgentToolResult> GetBusinessGoalProgressAsync()
    {
        if (!await _authorizationService.CanViewReportsAsync())
        {
            return Denied("読み取り権限がありません。");
        }

        var progress = await _goalsService.GetProgressAsync(null);
        await LogAgentReadAsync("get_business_goal_progress", $"進捗 {progress.AchievedCount}/{progress.TotalCount}");
        return Ok(progress);
    }

    /// <summary>
    /// Checks run in this order: permission, confirmation, non-blank payload, parse, at least one
    /// goal. The source label is passed through to SaveAsync.
    /// </summary>
    public async Task<AgentToolResult> SetBusinessGoalsAsync(string goalsJson, bool confirm = false, string source = "agent")
    {
        if (!await _authorizationService.CanWriteAsync())
        {
            return Denied("書き込み権限がありません。");
        }

        if (!confirm)
        {
            return Fail("更新には confirm=true が必要です。内容を確認して再度実行してください。", "CONFIRMATION_REQUIRED", suggestedAction: "内容を確認の上、confirm=true を指定して再実行してください。");
        }

        if (string.IsNullOrWhiteSpace(goalsJson))
        {
            return Fail("goalsJson が空です。", "EMPTY_PAYLOAD", suggestedAction: "保存対象の BusinessGoalsDocument 形式の JSON 文字列を指定してください。");
        }

        // JsonDocument.Parse throws on malformed JSON. That exception is turned into
        // JSON_PARSE_ERROR with an example shape and the list of metric names.
        BusinessGoalsDocument? document = null;
        try
        {
            document = ParseGoalsJson(goalsJson);
        }
        catch (Exception ex)
        {
            return Fail("JSON の解析に失敗しました: " + ex.Message,
                "JSON_PARSE_ERROR",
                new
                {
                    Exception = ex.Message,
                    ExpectedFormat = new
                    {
                        Version = 1,
                        Name = "2026年度目標",
                        Goals = new[] {
                            new { Key = "revenue_2026", Label = "年間売上目標", Target = 10000000m, Metric = "revenue", Unit = "JPY", PeriodStart = "2026-01-01", PeriodEnd = "2026-12-31" }
                        }
                    },
                    ValidMetrics = new[] { "revenue", "expense", "net_income", "cash_balance", "account_balance", "custom" }
                },
                "goalsJson が BusinessGoalsDocument JSON フォーマットになっているか確認してください。JSON構造例: { \"name\": \"目標名\", \"goals\": [{ \"key\": \"...\", \"label\": \"...\", \"target\": 10000, \"metric\": \"revenue\" }] }。");
        }

        // A payload that parses but yields no goals is rejected, for example valid JSON of the
        // wrong shape. The echoed payload is cut to 200 characters plus "...", so a 350-character
        // payload shows its first 200.
        if (document == null || document.Goals == null || document.Goals.Count == 0)
        {
            return Fail(
                "保存対象の目標（goals）が指定されていないか、有効な形式で検出されませんでした。1件以上の目標を含む JSON を送信してください。",
                "NO_GOALS_SPECIFIED",
                new
                {
                    OriginalPayloadSubset = goalsJson.Length <= 200 ? goalsJson : goalsJson.Substring(0, 200) + "...",
                    Example = new
                    {
                        Name = "2026年度目標",
                        Goals = new[] {
                            new { Key = "revenue_2026", Label = "年間売上目標", Target = 10000000m, Metric = "revenue", Unit = "JPY" }
                        }
                    }
                },
                "goalsJson が 1 件以上の目標オブジェクトを含む BusinessGoalsDocument 形式（または 目標配列 []）になっているか確認してください。プロパティ名には label (または name), target (または amount), metric (revenue/expense/net_income/cash_balance/account_balance/custom) を使用できます。");
        }

        var (ok, message) = await _goalsService.SaveAsync(document ?? new BusinessGoalsDocument(), source);
        if (!ok)
        {
            return Fail(message ?? "目標の保存に失敗しました。", "SAVE_GOALS_FAILED", new { Details = message }, "目標保存処理のエラー内容を確認し、時間をおいて再実行してください。");
        }

        // Progress is re-read after saving, so the response and the history count reflect what was
        // stored.
        var progress = await _goalsService.GetProgressAsync(null);
        await _historyService.RecordAgentActionAsync(
            "set_business_goals",
            $"目標保存 {progress.TotalCount} 件");
        return Ok(new { Message = "目標を保存しました。", Progress = progress });
    }

    /// <summary>
    /// Fills TaxAmount only when none was given (zero or less) and both the rate and the amount are
    /// positive. A positive tax amount supplied by the caller is always kept, and a zero rate
    /// leaves the amount at zero.
    /// </summary>
    private static void ApplyDefaultTaxAmount(CreateTransactionRequest request)
    {
        if (request.TaxAmount <= 0 && request.TaxRate > 0 && request.Amount > 0)
        {
            request.TaxAmount = TaxHelper.CalculateInclusiveTaxAmount(request.Amount, request.TaxRate);
        }
    }

    /// <summary>
    /// Reads a public property named Id by reflection and returns it only when it is an int. A
    /// missing property or any other type yields null.
    /// </summary>
    private static int? ExtractTransactionId(object? data)
    {
        if (data == null)
        {
            return null;
        }

        return data.GetType().GetProperty("Id")?.GetValue(data) is int id ? id : null;
    }

    /// <summary>
    /// 読み取りツールの呼び出しを監査ログに残す。
    /// 監査記録の失敗でツール本体の応答を阻害しない。
    /// </summary>
    private async Task LogAgentReadAsync(string action, string summary)
    {
        try
        {
            await _historyService.RecordAgentActionAsync(action, summary);
        }
        catch
        {
            // 監査ログはベストエフォート: 記録失敗でツールを止めない
        }
    }

    /// <summary>
    /// Every successful tool result goes through here, with Error and ErrorCode left unset.
    /// </summary>
    private static AgentToolResult Ok(object data) => new()
    {
        Success = true,
        Data = data
    };

    /// <summary>
    /// The optional arguments map one-to-one onto the result's fields, so callers pass only what
    /// they have.
    /// </summary>
    private static AgentToolResult Fail(
        string error,
        string? errorCode = null,
        object? errorDetails = null,
        string? suggestedAction = null,
        List<string>? warnings = null) => new()
    {
        Success = false,
        Error = error,
        ErrorCode = errorCode,
        ErrorDetails = errorDetails,
        SuggestedAction = suggestedAction,
        ValidationWarnings = warnings
    };

    /// <summary>
    /// Always sets ErrorCode to UNAUTHORIZED. When no suggestion is passed, a default text about
    /// read and write permission is used.
    /// </summary>
    private static AgentToolResult Denied(string error, string? suggestedAction = null) => new()
    {
        Success = false,
        Error = error,
        ErrorCode = "UNAUTHORIZED",
        SuggestedAction = suggestedAction ?? "エージェントのアクセス権限（読み取り権限 / 書き込み権限）を確認してください。"
    };
    /// <summary>
    /// Accepts either an object or a bare array. For an object, "name" is preferred over "title"
    /// for the document name, and goals are taken from the first array found among "goals", "items"
    /// and "data", in that order. Root property lookups are case-sensitive, unlike the item fields.
    /// Any other root kind returns a document that was never filled in.
    /// </summary>
    private static BusinessGoalsDocument ParseGoalsJson(string goalsJson)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(goalsJson);
        var root = doc.RootElement;
        var result = new BusinessGoalsDocument();

        if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                result.Name = nameEl.GetString() ?? result.Name;
            }
            else if (root.TryGetProperty("title", out var titleEl) && titleEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                result.Name = titleEl.GetString() ?? result.Name;
            }

            if (root.TryGetProperty("goals", out var goalsEl) && goalsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                result.Goals = ParseGoalItems(goalsEl);
            }
            else if (root.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                result.Goals = ParseGoalItems(itemsEl);
            }
            else if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                result.Goals = ParseGoalItems(dataEl);
            }
        }
        else if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            result.Goals = ParseGoalItems(root);
        }

        return result;
    }

    /// <summary>
    /// Elements that are not objects are skipped. Property names are lowercased and stripped of
    /// underscores before matching, so "period_start", "periodStart" and "PERIODSTART" all become
    /// periodstart. Unknown names are ignored, and when two aliases set the same field the later
    /// one in the object wins.
    /// </summary>
    private static System.Collections.Generic.List<BusinessGoalItem> ParseGoalItems(System.Text.Json.JsonElement arrayEl)
    {
        var list = new System.Collections.Generic.List<BusinessGoalItem>();
        foreach (var el in arrayEl.EnumerateArray())
        {
            if (el.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

            var item = new BusinessGoalItem();
            foreach (var prop in el.EnumerateObject())
            {
                switch (prop.Name.ToLowerInvariant().Replace("_", ""))
                {
                    // Only string ids are taken; a numeric id is ignored.
                    case "id":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) item.Id = prop.Value.GetString() ?? item.Id;
                        break;
                    case "key":
                    case "code":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) item.Key = prop.Value.GetString() ?? "";
                        break;
                    case "name":
                    case "label":
                    case "title":
                    case "description":
                    case "goalname":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) item.Label = prop.Value.GetString() ?? "";
                        break;
                    // A value that is neither a number nor a numeric string becomes 0 rather than
                    // an error.
                    case "value":
                    case "target":
                    case "amount":
                    case "targetamount":
                    case "goalvalue":
                        item.Target = ParseDecimal(prop.Value);
                        break;
                    case "type":
                    case "category":
                    case "metric":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) item.Metric = prop.Value.GetString() ?? "custom";
                        break;
                    case "unit":
                    case "currency":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) item.Unit = prop.Value.GetString() ?? "JPY";
                        break;
                    case "start":
                    case "periodstart":
                    case "startdate":
                        // Dates are parsed with DateTime.TryParse under the current culture. A
                        // value that fails to parse leaves the item's existing value.
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(prop.Value.GetString(), out var sDate))
                            item.PeriodStart = sDate;
                        break;
                    case "end":
                    case "periodend":
                    case "enddate":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(prop.Value.GetString(), out var eDate))
                            item.PeriodEnd = eDate;
                        break;
                    case "accountname":
                    case "account":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) item.AccountName = prop.Value.GetString();
                        break;
                    // Only JSON numbers that fit an int are accepted, so "5" given as a string is
                    // ignored.
                    case "accountid":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number && prop.Value.TryGetInt32(out var accId))
                            item.AccountId = accId;
                        break;
                    // An explicit null leaves CurrentOverride unset; any other kind goes through
                    // ParseDecimal, so "abc" becomes 0.
                    case "actual":
                    case "current":
                    case "currentoverride":
                        if (prop.Value.ValueKind != System.Text.Json.JsonValueKind.Null)
                            item.CurrentOverride = ParseDecimal(prop.Value);
                        break;
                    case "note":
                    case "memo":
                    case "notes":
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) item.Notes = prop.Value.GetString();
                        break;
                    // Zero or negative weights are ignored, which keeps the item's default weight.
                    case "weight":
                        var w = ParseDecimal(prop.Value);
                        if (w > 0) item.Weight = w;
                        break;
                }
            }
            // An item with no usable label but a key gets the key as its label.
            if (string.IsNullOrWhiteSpace(item.Label) && !string.IsNullOrWhiteSpace(item.Key)) item.Label = item.Key;
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// JSON numbers and numeric strings convert to decimal; strings use decimal.TryParse with the
    /// current culture. Anything else, such as true or an unparsable string, yields 0.
    /// </summary>
    private static decimal ParseDecimal(System.Text.Json.JsonElement el)
    {
        if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetDecimal(out var d)) return d;
        if (el.ValueKind == System.Text.Json.JsonValueKind.String && decimal.TryParse(el.GetString(), out d)) return d;
        return 0;
    }
}
