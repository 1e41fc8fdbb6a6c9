/*
 * Exposes accounting operations as MCP server tools. Each public static method takes the caller's
 * arguments, parses any date strings, builds a request and forwards it to AgentToolService or
 * LedgerLoopOrchestrator, both of which arrive as method parameters. Every tool body runs inside
 * Safe, so the tool returns the JSON produced by AgentToolResult.ToJson, whether for the service
 * result, a date-parse error or a caught exception. Tax amounts of zero or less are replaced
 * through ResolveTaxAmount before a request is built. The two Ledger Loop tools read receipt
 * bytes, hash them and the draft content, and map the orchestrator's LoopOperationResult into an
 * AgentToolResult through ToAgentResult.
 */
using System.ComponentModel;
using AccountingSaaS.UI.Services;
using System.Text.Json;
using AccountingSaaS.UI.Services.Agent;
using AccountingSaaS.UI.Services.Agent.Loop;
using ModelContextProtocol.Server;

namespace AccountingSaaS.Agent.Mcp;

/// <summary>
/// McpServerToolType marks the class so the ModelContextProtocol server scans it for methods
/// carrying McpServerTool.
/// </summary>
[McpServerToolType]
public static class TelvotoMcpTools
{
    /// <summary>
    /// Awaits the tool body and serializes its result. An exception thrown by the body, including
    /// one from an awaited service call, becomes a failed AgentToolResult, so the MCP caller
    /// receives a JSON error instead of a faulted task.
    /// </summary>
    private static async Task<string> Safe(Func<Task<AgentToolResult>> action)
    {
        try
        {
            var result = await action();
            return result.ToJson();
        }
        catch (Exception ex)
        {
            // The error text carries the exception's type name followed by its message, e.g.
            // "InvalidOperationException: ..." after the fixed Japanese prefix.
            return new AgentToolResult { Success = false, Error = $"ツール実行中に例外が発生しました: {ex.GetType().Name}: {ex.Message}" }.ToJson();
        }
    }

    /// <summary>TaxAmount が 0 以下の場合は税率から内税額を計算する。</summary>
    private static decimal ResolveTaxAmount(decimal amount, decimal taxRate, decimal taxAmount) =>
        taxAmount > 0 ? taxAmount : TaxHelper.CalculateInclusiveTaxAmount(amount, taxRate);

    /// <summary>
    /// Parameters of service types such as AgentToolService are not tool arguments and come from
    /// the server. Only the Description-annotated values come from the caller.
    /// </summary>
    [McpServerTool]
    [Description("勘定科目一覧を取得します。")]
    public static Task<string> ListAccounts(AgentToolService agent) => Safe(() => agent.ListAccountsAsync());

    /// <summary>
    /// Both dates are optional here. The limit defaults to 50 and is passed through without range
    /// checks.
    /// </summary>
    [McpServerTool]
    [Description("仕訳・取引一覧を取得します。startDate/endDateはYYYY-MM-DD形式。")]
    public static Task<string> ListTransactions(
        AgentToolService agent,
        [Description("開始日 (YYYY-MM-DD)")] string? startDate = null,
        [Description("終了日 (YYYY-MM-DD)")] string? endDate = null,
        [Description("最大件数")] int limit = 50) =>
        Safe(async () =>
        {
            // TryParseOptional returns a non-null AgentToolResult only when parsing fails. The "is
            // { } startErr" pattern catches that result and returns it as the tool's answer, so
            // the service is never called with a bad date.
            if (McpDateParser.TryParseOptional(startDate, out var start) is { } startErr) return startErr;
            // The start date is checked first, so when both dates are malformed only the start
            // date's error is reported.
            if (McpDateParser.TryParseOptional(endDate, out var end) is { } endErr) return endErr;
            return await agent.ListTransactionsAsync(start, end, limit);
        });

    [McpServerTool]
    [Description("指定期間の損益計算書を取得します。")]
    public static Task<string> GetProfitLoss(
        AgentToolService agent,
        [Description("開始日 (YYYY-MM-DD)")] string startDate,
        [Description("終了日 (YYYY-MM-DD)")] string endDate) =>
        Safe(async () =>
        {
            // Required dates pass the argument name so the returned error can say which argument
            // was missing or malformed.
            if (McpDateParser.TryParseRequired(startDate, "startDate", out var start) is { } startErr) return startErr;
            if (McpDateParser.TryParseRequired(endDate, "endDate", out var end) is { } endErr) return endErr;
            return await agent.GetProfitLossAsync(start, end);
        });

    [McpServerTool]
    [Description("指定日時点の貸借対照表を取得します。")]
    public static Task<string> GetBalanceSheet(
        AgentToolService agent,
        [Description("基準日 (YYYY-MM-DD)")] string asOfDate) =>
        Safe(async () =>
        {
            // The single as-of date must parse before the balance sheet is requested.
            if (McpDateParser.TryParseRequired(asOfDate, "asOfDate", out var date) is { } err) return err;
            return await agent.GetBalanceSheetAsync(date);
        });

    /// <summary>
    /// The year is forwarded as given; no range check happens in this tool.
    /// </summary>
    [McpServerTool]
    [Description("指定年度の青色申告決算書データを取得します。")]
    public static Task<string> GetBlueReturnReport(AgentToolService agent, [Description("対象年度 (例: 2025)")] int year) =>
        Safe(() => agent.GetBlueReturnReportAsync(year));

    [McpServerTool]
    [Description("指定期間の納税概算を取得します。")]
    public static Task<string> GetTaxEstimation(
        AgentToolService agent,
        [Description("開始日 (YYYY-MM-DD)")] string startDate,
        [Description("終了日 (YYYY-MM-DD)")] string endDate) =>
        Safe(async () =>
        {
            // Same required-date checks as GetProfitLoss: the start date is validated before the
            // end date, and the first failure is returned.
            if (McpDateParser.TryParseRequired(startDate, "startDate", out var start) is { } startErr) return startErr;
            if (McpDateParser.TryParseRequired(endDate, "endDate", out var end) is { } endErr) return endErr;
            return await agent.GetTaxEstimationAsync(start, end);
        });

    /// <summary>
    /// Both filters default to "no filter" and are forwarded unchanged to ListReceiptsAsync.
    /// </summary>
    [McpServerTool]
    [Description("証憑（レシート・領収書）一覧を取得します。")]
    public static Task<string> ListReceipts(
        AgentToolService agent,
        [Description("取引IDでフィルタ")] int? transactionId = null,
        [Description("未紐付けのみ")] bool unlinkedOnly = false) =>
        Safe(() => agent.ListReceiptsAsync(transactionId, unlinkedOnly));

    [McpServerTool]
    [Description("確定申告準備チェックリストを生成します。")]
    public static Task<string> GetFilingChecklist(AgentToolService agent, [Description("対象年度")] int year) =>
        Safe(() => agent.GetFilingChecklistAsync(year));

    /// <summary>
    /// Takes no arguments beyond the injected service.
    /// </summary>
    [McpServerTool]
    [Description("仕訳に紐付けられていない証憑を検出します。")]
    public static Task<string> FindUnmatchedReceipts(AgentToolService agent) =>
        Safe(() => agent.FindUnmatchedReceiptsAsync());

    /// <summary>
    /// Confirm defaults to false and is not checked in this tool. It travels inside the request,
    /// and CreateTransactionAsync receives it.
    /// </summary>
    [McpServerTool]
    [Description("仕訳を新規登録します。confirm=true必須。日本の複式簿記・消費税・インボイスルールで検証されます。taxAmount未指定(0)時は税率から内税自動計算。")]
    public static Task<string> CreateTransaction(
        AgentToolService agent,
        [Description("取引日 (YYYY-MM-DD)")] string date,
        [Description("摘要")] string description,
        [Description("金額（税込）")] decimal amount,
        [Description("借方勘定科目ID")] int debitAccountId,
        [Description("貸方勘定科目ID")] int creditAccountId,
        [Description("税率 (0.10=10%)")] decimal taxRate = 0.10m,
        [Description("税額（0=税率から自動計算）")] decimal taxAmount = 0m,
        [Description("適格請求書対象")] bool isQualifiedInvoice = true,
        [Description("インボイス登録番号")] string? invoiceRegistrationNumber = null,
        [Description("確認フラグ（true必須）")] bool confirm = false) =>
        Safe(async () =>
        {
            // The date is validated before the request is built, so an invalid date returns its
            // error without any service call.
            if (McpDateParser.TryParseRequired(date, "date", out var parsedDate) is { } err) return err;
            // TaxAmount goes through ResolveTaxAmount. With the default taxAmount 0 and amount
            // 1100, the value comes from TaxHelper.CalculateInclusiveTaxAmount(1100, 0.10). A
            // positive taxAmount such as 80 is kept as 80, and a negative one is also replaced by
            // the calculated value.
            var request = new CreateTransactionRequest
            {
                Date = parsedDate,
                Description = description,
                Amount = amount,
                DebitAccountId = debitAccountId,
                CreditAccountId = creditAccountId,
                TaxRate = taxRate,
                TaxAmount = ResolveTaxAmount(amount, taxRate, taxAmount),
                IsQualifiedInvoice = isQualifiedInvoice,
                InvoiceRegistrationNumber = invoiceRegistrationNumber,
                Confirm = confirm
            };
            return await agent.CreateTransactionAsync(request);
        });

    /// <summary>
    /// Takes the same fields as CreateTransaction plus the id, and reuses the same
    /// CreateTransactionRequest type for the update payload.
    /// </summary>
    [McpServerTool]
    [Description("既存仕訳を更新します。confirm=true必須。taxAmount未指定(0)時は税率から内税自動計算。")]
    public static Task<string> UpdateTransaction(
        AgentToolService agent,
        [Description("取引ID")] int id,
        [Description("取引日 (YYYY-MM-DD)")] string date,
        [Description("摘要")] string description,
        [Description("金額（税込）")] decimal amount,
        [Description("借方勘定科目ID")] int debitAccountId,
        [Description("貸方勘定科目ID")] int creditAccountId,
        [Description("税率 (0.10=10%)")] decimal taxRate = 0.10m,
        [Description("税額（0=税率から自動計算）")] decimal taxAmount = 0m,
        [Description("適格請求書対象")] bool isQualifiedInvoice = true,
        [Description("インボイス登録番号")] string? invoiceRegistrationNumber = null,
        [Description("確認フラグ（true必須）")] bool confirm = false) =>
        Safe(async () =>
        {
            if (McpDateParser.TryParseRequired(date, "date", out var parsedDate) is { } err) return err;
            var request = new CreateTransactionRequest
            {
                Date = parsedDate,
                Description = description,
                Amount = amount,
                DebitAccountId = debitAccountId,
                CreditAccountId = creditAccountId,
                TaxRate = taxRate,
                TaxAmount = ResolveTaxAmount(amount, taxRate, taxAmount),
                IsQualifiedInvoice = isQualifiedInvoice,
                InvoiceRegistrationNumber = invoiceRegistrationNumber,
                Confirm = confirm
            };
            // The id is passed separately from the request body, so the request itself carries no
            // id.
            return await agent.UpdateTransactionAsync(id, request);
        });

    /// <summary>
    /// The id and confirm are forwarded directly; whether confirm=false is refused is left to
    /// DeleteTransactionAsync.
    /// </summary>
    [McpServerTool]
    [Description("仕訳を削除します。confirm=true必須。誤登録の取り消しに使用します。")]
    public static Task<string> DeleteTransaction(
        AgentToolService agent,
        [Description("削除する取引ID")] int id,
        [Description("confirm=true必須")] bool confirm = false) =>
        Safe(() => agent.DeleteTransactionAsync(id, confirm));

    /// <summary>
    /// All arguments go unchecked into UploadReceiptRequest. Choosing between filePath and
    /// base64Content and requiring a filename are left to UploadReceiptAsync.
    /// </summary>
    [McpServerTool]
    [Description("証憑画像/PDFをアップロードします。filePath（許可フォルダ内）またはbase64Contentのいずれか必須。confirm=true必須。OCRはエージェント側で実施し、descriptionに読み取り内容を記載してください。")]
    public static Task<string> UploadReceipt(
        AgentToolService agent,
        [Description("confirm=true必須")] bool confirm = false,
        [Description("許可ディレクトリ内の絶対パス（TELVOTO_AGENT_RECEIPT_ALLOW_DIRS）")] string? filePath = null,
        [Description("Base64エンコードされたファイル内容（filePathの代替）")] string? base64Content = null,
        [Description("ファイル名（base64利用時必須、例: receipt.jpg）")] string? filename = null,
        [Description("証憑の説明（エージェントがOCRした店名・金額など）")] string? description = null,
        [Description("登録直後に紐付ける取引ID（任意）")] int? transactionId = null) =>
        Safe(() => agent.UploadReceiptAsync(new UploadReceiptRequest
        {
            Confirm = confirm,
            FilePath = filePath,
            Base64Content = base64Content,
            Filename = filename,
            Description = description,
            TransactionId = transactionId
        }));

    /// <summary>
    /// Link and unlink share LinkReceiptRequest, with the uuid identifying the receipt.
    /// </summary>
    [McpServerTool]
    [Description("既存の証憑を取引に紐づけます。confirm=true必須。")]
    public static Task<string> LinkReceiptToTransaction(
        AgentToolService agent,
        [Description("証憑UUID")] string uuid,
        [Description("取引ID")] int transactionId,
        [Description("confirm=true必須")] bool confirm = false) =>
        Safe(() => agent.LinkReceiptToTransactionAsync(new LinkReceiptRequest
        {
            Uuid = uuid,
            TransactionId = transactionId,
            Confirm = confirm
        }));

    /// <summary>
    /// When transactionId is omitted, it reaches the service as 0.
    /// </summary>
    [McpServerTool]
    [Description("証憑と取引の紐付けを解除します。confirm=true必須。transactionIdは監査ログ用（推奨・省略時は一覧から推定）。")]
    public static Task<string> UnlinkReceiptFromTransaction(
        AgentToolService agent,
        [Description("証憑UUID")] string uuid,
        [Description("元の取引ID（監査ログ用、任意だが推奨）")] int transactionId = 0,
        [Description("confirm=true必須")] bool confirm = false) =>
        Safe(() => agent.UnlinkReceiptFromTransactionAsync(new LinkReceiptRequest
        {
            Uuid = uuid,
            TransactionId = transactionId,
            Confirm = confirm
        }));

    [McpServerTool]
    [Description("経営指標の構造化スナップショット（P/L・B/S・ランウェイ・健全性・月次・経費上位・目標進捗）。AI分析用。")]
    public static Task<string> GetManagementIndicators(
        AgentToolService agent,
        [Description("開始日 YYYY-MM-DD（省略時は年初）")] string? startDate = null,
        [Description("終了日 YYYY-MM-DD（省略時は今日）")] string? endDate = null) =>
        Safe(async () =>
        {
            // Both dates are optional; the tool itself supplies no start-of-year or today defaults
            // and passes the parsed values on as they are.
            if (McpDateParser.TryParseOptional(startDate, out var start) is { } startErr)
                return startErr;
            if (McpDateParser.TryParseOptional(endDate, out var end) is { } endErr)
                return endErr;
            return await agent.GetManagementIndicatorsAsync(start, end);
        });

    [McpServerTool]
    [Description("経営目標 JSON を取得します（AI が設定した自由形式の目標）。")]
    public static Task<string> GetBusinessGoals(AgentToolService agent) =>
        Safe(() => agent.GetBusinessGoalsAsync());

    /// <summary>
    /// Like GetBusinessGoals, this takes no caller arguments.
    /// </summary>
    [McpServerTool]
    [Description("経営目標の達成率・項目別進捗を取得します。")]
    public static Task<string> GetBusinessGoalProgress(AgentToolService agent) =>
        Safe(() => agent.GetBusinessGoalProgressAsync());

    /// <summary>
    /// The goals JSON string is forwarded unparsed, together with confirm and the fixed string
    /// "agent" as the third argument.
    /// </summary>
    [McpServerTool]
    [Description("経営目標 JSON を保存します。confirm=true必須。metric: revenue|expense|net_income|cash_balance|account_balance|custom。")]
    public static Task<string> SetBusinessGoals(
        AgentToolService agent,
        [Description("BusinessGoalsDocument の JSON 文字列")] string goalsJson,
        [Description("confirm=true必須")] bool confirm = false) =>
        Safe(() => agent.SetBusinessGoalsAsync(goalsJson, confirm, "agent"));

    /// <summary>
    /// Unlike CreateTransaction, isQualifiedInvoice defaults to false here. receiptDescription
    /// fills ReceiptDescription, while description goes to the transaction.
    /// </summary>
    [McpServerTool]
    [Description("経費仕訳を登録し、証憑画像を同時にアップロードして紐付けます（エージェントOCR→登録ワークフロー）。confirm=true必須。taxAmount未指定(0)時は内税自動計算。")]
    public static Task<string> RegisterExpenseFromReceipt(
        AgentToolService agent,
        [Description("取引日 YYYY-MM-DD")] string date,
        [Description("摘要（OCR結果を含めてよい）")] string description,
        [Description("金額（税込）")] decimal amount,
        [Description("借方勘定科目ID")] int debitAccountId,
        [Description("貸方勘定科目ID")] int creditAccountId,
        [Description("confirm=true必須")] bool confirm = false,
        [Description("許可ディレクトリ内ファイルパス")] string? filePath = null,
        [Description("Base64ファイル内容")] string? base64Content = null,
        [Description("ファイル名")] string? filename = null,
        [Description("証憑説明（任意）")] string? receiptDescription = null,
        [Description("税率")] decimal taxRate = 0.10m,
        [Description("税額（0=税率から自動計算）")] decimal taxAmount = 0m,
        [Description("適格請求書（経費レシートは通常 false。true 時は登録番号必須）")] bool isQualifiedInvoice = false,
        [Description("インボイス登録番号")] string? invoiceRegistrationNumber = null) =>
        Safe(async () =>
        {
            if (McpDateParser.TryParseRequired(date, "date", out var parsedDate) is { } err) return err;
            // The transaction fields and the receipt-source fields travel in one request, so a
            // single service call handles both.
            return await agent.RegisterExpenseFromReceiptAsync(new RegisterExpenseFromReceiptRequest
            {
                Date = parsedDate,
                Description = description,
                Amount = amount,
                DebitAccountId = debitAccountId,
                CreditAccountId = creditAccountId,
                TaxRate = taxRate,
                TaxAmount = ResolveTaxAmount(amount, taxRate, taxAmount),
                IsQualifiedInvoice = isQualifiedInvoice,
                InvoiceRegistrationNumber = invoiceRegistrationNumber,
                Confirm = confirm,
                FilePath = filePath,
                Base64Content = base64Content,
                Filename = filename,
                ReceiptDescription = receiptDescription
            });
        });

    /// <summary>
    /// This tool, unlike the others, enforces confirm itself, before any parsing or file access. It
    /// generates fresh IDs for every stage except the commit key, which the caller may supply.
    /// </summary>
    [McpServerTool]
    [Description("Ledger Loop: 証憑バイトをStage→Approve→Commitし、ローカル仕訳を登録して投影する閉ループ。confirm=true必須。成功時 localJournalId が実仕訳ID。同一 idempotency key の再送は冪等。")]
    public static Task<string> RunLedgerLoop(
        LedgerLoopOrchestrator orch,
        [Description("取引日 YYYY-MM-DD")] string date,
        [Description("摘要")] string description,
        [Description("金額（税込）")] decimal amount,
        [Description("借方勘定科目ID")] int debitAccountId,
        [Description("貸方勘定科目ID")] int creditAccountId,
        [Description("confirm=true必須")] bool confirm = false,
        [Description("Base64証憑（filePathと排他）")] string? base64Content = null,
        [Description("許可ディレクトリ内の証憑パス")] string? filePath = null,
        [Description("ファイル名")] string? filename = null,
        [Description("税率")] decimal taxRate = 0.10m,
        [Description("税額（0=自動）")] decimal taxAmount = 0m,
        [Description("適格請求書")] bool isQualifiedInvoice = false,
        [Description("インボイス登録番号")] string? invoiceRegistrationNumber = null,
        [Description("借方科目名（walkthrough）")] string? debitAccountName = null,
        [Description("貸方科目名（walkthrough）")] string? creditAccountName = null,
        [Description("Commit冪等キー（省略時は自動採番）")] string? commitIdempotencyKey = null,
        [Description("テナントID")] string tenantId = "t_local",
        [Description("帳簿ID")] string ledgerId = "l_local") =>
        Safe(async () =>
        {
            // Returning CONFIRMATION_REQUIRED first means no receipt bytes are read and nothing is
            // hashed or staged without confirmation.
            if (!confirm)
            {
                return new AgentToolResult
                {
                    Success = false,
                    Error = "実行には confirm=true が必要です。",
                    ErrorCode = "CONFIRMATION_REQUIRED"
                };
            }

            if (McpDateParser.TryParseRequired(date, "date", out var parsedDate) is { } dateErr)
                return dateErr;

            // Both variables are declared outside the try so they remain usable after it.
            byte[] receiptBytes;
            string sourceHash;
            try
            {
                // ReadReceiptBytesAsync throws on any read failure. Catching the exception here
                // reports it as FILE_READ_ERROR with the reader's own message instead of Safe's
                // generic exception text.
                receiptBytes = await ReadReceiptBytesAsync(filePath, base64Content, filename).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new AgentToolResult
                {
                    Success = false,
                    Error = ex.Message,
                    ErrorCode = "FILE_READ_ERROR"
                };
            }
            // The SHA-256 of the raw receipt bytes is used twice: as the walkthrough's
            // SourceSnapshotHash and as the run request's SourceSnapshotHash.
            sourceHash = CanonicalJson.Sha256OfRawBytes(receiptBytes);

            // The draft is built with the tax already resolved, so the content hash computed next
            // covers the resolved tax amount rather than a caller's 0.
            var draftInput = new DraftContentInput
            {
                Date = parsedDate,
                Description = description,
                Amount = amount,
                DebitAccountId = debitAccountId,
                CreditAccountId = creditAccountId,
                TaxRate = taxRate,
                TaxAmount = ResolveTaxAmount(amount, taxRate, taxAmount),
                IsQualifiedInvoice = isQualifiedInvoice,
                InvoiceRegistrationNumber = invoiceRegistrationNumber,
                LedgerId = ledgerId
            };

            var draftHash = LedgerLoopHashes.DraftContentHash(draftInput);
            // Missing account names fall back to the ID, e.g. debitAccountId 5 gives "debit:5".
            // With amount 1100, taxRate 0.10 and taxAmount 100, AmountDisplay is "1100.00" and
            // TaxDisplay is "0.10/100.00". Invariant culture keeps "." as the decimal separator
            // whatever the server locale is.
            var wt = new WalkthroughInput
            {
                DraftContentHash = draftHash,
                SourceSnapshotHash = sourceHash,
                SummaryLine = description,
                DebitAccountName = debitAccountName ?? $"debit:{debitAccountId}",
                CreditAccountName = creditAccountName ?? $"credit:{creditAccountId}",
                AmountDisplay = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                TaxDisplay = $"{taxRate.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}/{draftInput.TaxAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}",
                RationaleCode = "MCP_RUN_LEDGER_LOOP",
                RationaleText = description,
                RequiresUserConfirm = true
            };

            // The case, draft, approve and stage identifiers are new on every call. A retry that
            // passes the same commitIdempotencyKey therefore shares only the commit key with the
            // earlier run.
            var runReq = new LedgerLoopRunRequest
            {
                TenantId = tenantId,
                LedgerId = ledgerId,
                CaseId = LedgerLoopOrchestrator.NewPrefixedId("case_"),
                DraftId = LedgerLoopOrchestrator.NewPrefixedId("d_"),
                ApproveIdempotencyKey = LedgerLoopOrchestrator.NewPrefixedId("approve_"),
                StageIdempotencyKey = LedgerLoopOrchestrator.NewPrefixedId("stage_"),
                CommitIdempotencyKey = string.IsNullOrWhiteSpace(commitIdempotencyKey)
                    ? LedgerLoopOrchestrator.NewPrefixedId("commit_")
                    : commitIdempotencyKey,
                DraftContent = draftInput,
                Walkthrough = wt,
                SourceSnapshotHash = sourceHash,
                ReceiptBytes = receiptBytes,
                Filename = filename ?? "receipt.bin"
            };

            // The whole stage, approve and commit sequence runs inside the orchestrator, and only
            // its final LoopOperationResult is mapped back.
            var result = await orch.RunHappyPathAsync(runReq).ConfigureAwait(false);
            return ToAgentResult(result);
        });

    /// <summary>
    /// Reuses an existing commit key and intent rather than creating new ones. A replacement draft
    /// is built only when enough fields are supplied to form one.
    /// </summary>
    [McpServerTool]
    [Description("Ledger Loop: 同一 commitIdempotencyKey で GetCommitResult/投影を再適用。新キーを作らない。仕訳未作成の場合は intent 保存済み draft を使う。必要なら draft フィールドを渡して回復。")]
    public static Task<string> ReconcileLedgerLoop(
        LedgerLoopOrchestrator orch,
        [Description("Commit の idempotencyKey")] string commitIdempotencyKey,
        [Description("CommitIntent ID")] string intentId,
        [Description("テナントID")] string tenantId = "t_local",
        [Description("帳簿ID")] string ledgerId = "l_local",
        [Description("取引日 YYYY-MM-DD（仕訳回復用・任意）")] string? date = null,
        [Description("摘要（仕訳回復用・任意）")] string? description = null,
        [Description("金額（仕訳回復用・任意）")] decimal amount = 0,
        [Description("借方ID（仕訳回復用・任意）")] int debitAccountId = 0,
        [Description("貸方ID（仕訳回復用・任意）")] int creditAccountId = 0,
        [Description("税率")] decimal taxRate = 0.10m,
        [Description("税額")] decimal taxAmount = 0m) =>
        Safe(async () =>
        {
            // draftInput stays null unless amount, debitAccountId and creditAccountId are all
            // positive. For example, amount 500 with debitAccountId 0 sends draft null to
            // ReconcileAsync.
            DraftContentInput? draftInput = null;
            if (amount > 0 && debitAccountId > 0 && creditAccountId > 0)
            {
                // The date falls back to today. A date string that fails to parse is ignored
                // rather than returned as an error, unlike in the other tools.
                var parsedDate = DateTime.Today;
                if (!string.IsNullOrWhiteSpace(date) &&
                    McpDateParser.TryParseRequired(date, "date", out var dateParsed) is null)
                {
                    parsedDate = dateParsed;
                }

                // A null description becomes "". IsQualifiedInvoice and InvoiceRegistrationNumber
                // are not set, so they keep DraftContentInput's defaults.
                draftInput = new DraftContentInput
                {
                    Date = parsedDate,
                    Description = description ?? "",
                    Amount = amount,
                    DebitAccountId = debitAccountId,
                    CreditAccountId = creditAccountId,
                    TaxRate = taxRate,
                    TaxAmount = ResolveTaxAmount(amount, taxRate, taxAmount),
                    LedgerId = ledgerId
                };
            }

            // This tool always passes applyProjection: true, so reconciliation also reapplies the
            // local projection.
            var result = await orch.ReconcileAsync(
                    tenantId, ledgerId, commitIdempotencyKey, intentId, applyProjection: true, draft: draftInput)
                .ConfigureAwait(false);
            return ToAgentResult(result);
        });

    /// <summary>
    /// Copies success, error and error code across, and sets SuggestedAction only when the result
    /// is Retryable. The null-conditional reads on Intent and Case leave those fields null in Data
    /// when the orchestrator returned no intent or case.
    /// </summary>
    private static AgentToolResult ToAgentResult(LoopOperationResult result)
    {
        return new AgentToolResult
        {
            Success = result.Success,
            Error = result.Error,
            ErrorCode = result.ErrorCode,
            SuggestedAction = result.Retryable ? "同一キーで ReconcileLedgerLoop を再実行してください。" : null,
            Data = new
            {
                authorityCommitted = result.AuthorityCommitted,
                localProjectionOk = result.LocalProjectionOk,
                transactionId = result.TransactionId,
                localJournalId = result.LocalJournalId,
                approvalRecordId = result.ApprovalRecordId,
                stagedReceiptId = result.StagedReceiptId,
                intentId = result.Intent?.IntentId,
                caseId = result.Case?.CaseId,
                businessState = result.Case?.BusinessState,
                authorityStatus = result.Case?.AuthorityStatus,
                projectionStatus = result.Case?.ProjectionStatus,
                idempotencyKey = result.Intent?.IdempotencyKey
            }
        };
    }

    /// <summary>
    /// Converts the tuple-returning TryRead into an exception, using the reader's error text or a
    /// fixed fallback message. The fourth tuple element is discarded.
    /// </summary>
    private static async Task<byte[]> ReadReceiptBytesAsync(string? filePath, string? base64, string? filenameHint)
    {
        var (ok, err, bytes, _) = AgentSecureReceiptReader.TryRead(filePath, base64, filenameHint);
        if (!ok || bytes == null)
            throw new InvalidOperationException(err ?? "証憑の読み込みに失敗しました。");
        // The read itself is synchronous; this await only keeps the method in async form for the
        // caller's ConfigureAwait call.
        await Task.CompletedTask;
        return bytes;
    }
}
