/*
 * Hosts a loopback-only HTTP server that exposes the accounting agent's tools as REST routes,
 * ledger-loop routes and an MCP endpoint, all behind one shared token. The constructor settles the
 * token and port. StartAsync builds the web app, installs the token check ahead of every route,
 * maps the routes and starts listening; StopAsync stops it. Read routes resolve AgentToolService
 * from a fresh scope per call through Execute. REST write routes go through ExecuteWrite or
 * ExecuteLoopWrite, which share one semaphore, so only one such write runs at a time across both
 * families.
 */
using System.Security.Cryptography;
using AccountingSaaS.Agent.Api;
using AccountingSaaS.UI.Services.Agent;
using AccountingSaaS.UI.Services.Agent.Loop;
using AccountingSaaS.Agent.Mcp;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.Agent.Api;

public class LocalAgentApiServer
{
    /// <summary>
    /// Program-level provider. The REST routes, the loop routes and the MCP service registrations
    /// all resolve the tool service, orchestrator and loop store from it, not from the web app's
    /// own container.
    /// </summary>
    private readonly IServiceProvider _rootServices;
    /// <summary>
    /// Null until StartAsync builds it, and StopAsync does nothing while it is null.
    /// </summary>
    private WebApplication? _app;
    private readonly string _apiToken;
    /// <summary>
    /// UTF-8 bytes of the token, encoded once so that each request compares against ready-made
    /// bytes.
    /// </summary>
    private readonly byte[] _apiTokenBytes;
    private readonly int _port;
    /// <summary>
    /// Shared by ExecuteWrite and ExecuteLoopWrite. With a count of one, a second mutating REST
    /// call waits until the first releases the semaphore in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    /// <summary>
    /// トークンは <paramref name="apiToken"/>（例: UI と共有する DI シングルトン）を最優先する。
    /// 未指定の場合のみ環境変数 → DPAPI ファイル → 新規生成。
    /// </summary>
    public LocalAgentApiServer(IServiceProvider services, string? apiToken = null, int? port = null)
    {
        _rootServices = services;
        // The token cache sits in a subfolder of the current user's application data folder, which
        // is created even when no cache file ends up being written.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvoto");
        Directory.CreateDirectory(dir);
        var tokenPath = Path.Combine(dir, "agent-token.enc");
        // Null when no data protection provider is registered. In that case the cache file is
        // neither read nor written, and a generated token lasts only for this process.
        var protector = services.GetService<IDataProtectionProvider>()?.CreateProtector("Telvoto.AgentToken");

        // Lookup order: the constructor argument, then the TELVOTO_AGENT_TOKEN environment
        // variable, then the protected file, then a newly generated value. Each step runs only
        // while the token is still null or empty.
        if (string.IsNullOrEmpty(apiToken))
        {
            apiToken = Environment.GetEnvironmentVariable("TELVOTO_AGENT_TOKEN");
        }

        // The file is read only when no earlier source gave a token. If reading or unprotecting
        // throws, apiToken stays empty, and the generation step below writes a new file over the
        // old one.
        if (string.IsNullOrEmpty(apiToken) && File.Exists(tokenPath) && protector != null)
        {
            try
            {
                var cipher = File.ReadAllText(tokenPath);
                apiToken = protector.Unprotect(cipher);
            }
            catch
            {
                // ignore corrupt cache
            }
        }

        if (string.IsNullOrEmpty(apiToken))
        {
            // Produces 32 hex digits with no hyphens. Only a freshly generated token is written
            // back, so a token from the argument or the environment is never stored in the file.
            apiToken = Guid.NewGuid().ToString("N");
            if (protector != null)
            {
                File.WriteAllText(tokenPath, protector.Protect(apiToken));
            }
        }

        _apiToken = apiToken;
        _apiTokenBytes = System.Text.Encoding.UTF8.GetBytes(_apiToken);
        _port = port ?? 9477;
    }

    public string ApiToken => _apiToken;
    public int Port => _port;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateBuilder();
        // Listens only on the IPv4 and IPv6 loopback addresses over plain HTTP, so connections are
        // accepted from the same machine alone.
        builder.WebHost.UseUrls($"http://127.0.0.1:{_port}", $"http://[::1]:{_port}");
        // The MCP tools take their services from the program's provider, as the REST routes do:
        // AgentToolService from a program scope that lives as long as the MCP request, the
        // orchestrator from the root provider.
        builder.Services.AddScoped(_ => new ProgramScope(_rootServices.CreateScope()));
        // Resolving ProgramScope first gives the tool service and its dependencies the program
        // scope. The web container disposes ProgramScope with the request scope because it is
        // IDisposable, and that disposal ends the program scope too.
        builder.Services.AddScoped(sp => sp.GetRequiredService<ProgramScope>().Services.GetRequiredService<AgentToolService>());
        // The factory runs once, on first use, and the orchestrator it resolves from the root
        // provider is then reused for the life of the web app.
        builder.Services.AddSingleton(_ => _rootServices.GetRequiredService<LedgerLoopOrchestrator>());
        // TelvotoMcpTools is static, so it can't be a type argument; the cast picks the overload
        // that takes tool types (a bare array would bind to WithTools<T>(T target)).
        builder.Services.AddMcpServer().WithHttpTransport().WithTools((IEnumerable<Type>)[typeof(TelvotoMcpTools)]);
        _app = builder.Build();

        // Registered before MapEndpoints, so every route, including /api/health and /mcp, passes
        // this check. The nosniff header is set first so that it also appears on 401 responses.
        _app.Use(async (ctx, next) =>
        {
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            if (!IsAuthorized(ctx))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { error = "Invalid or missing agent token. Use Authorization: Bearer {token}." });
                // Returning without calling next ends the pipeline here, so no route handler runs.
                return;
            }
            await next();
        });

        MapEndpoints(_app);
        await _app.StartAsync(cancellationToken);
    }

    public async Task StopAsync()
    {
        if (_app != null)
            await _app.StopAsync();
    }

    /// <summary>
    /// An Authorization value starting with the Bearer scheme (case ignored) decides the result by
    /// itself. Any other Authorization value falls through to the custom header, whose value is
    /// compared without trimming. A request with neither header is refused.
    /// </summary>
    private bool IsAuthorized(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var provided = header["Bearer ".Length..].Trim();
            // The token is taken after the first seven characters and trimmed. For example,
            // "bearer  abc " leaves " abc ", which becomes "abc" before the comparison.
            return FixedTimeEqualsUtf8(provided, _apiTokenBytes);
        }

        // If the header is sent more than once, StringValues.ToString joins the values with
        // commas, and the joined string is compared as a whole.
        if (ctx.Request.Headers.TryGetValue("X-Telvoto-Agent-Token", out var t))
            return FixedTimeEqualsUtf8(t.ToString(), _apiTokenBytes);

        return false;
    }

    /// <summary>
    /// Compares UTF-8 bytes with CryptographicOperations.FixedTimeEquals and treats a null input as
    /// empty.
    /// </summary>
    private static bool FixedTimeEqualsUtf8(string? provided, byte[] expected)
    {
        var a = System.Text.Encoding.UTF8.GetBytes(provided ?? "");
        if (a.Length != expected.Length)
        {
            // On a length mismatch it still runs a fixed-time comparison over the expected bytes
            // and discards the result. That way this path does work comparable to a full
            // comparison before it returns false.
            _ = CryptographicOperations.FixedTimeEquals(expected, expected);
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(a, expected);
    }

    private void MapEndpoints(WebApplication app)
    {
        // Also sits behind the token middleware, so a probe without the token gets 401 instead of
        // this payload.
        app.MapGet("/api/health", () => Results.Json(new
        {
            status = "ok",
            version = "1.1.0",
            product = "telvoto-accounting"
        }));

        app.MapGet("/api/accounts", async () =>
            await Execute(a => a.ListAccountsAsync()));

        // Both dates are optional. A missing value is allowed, but one that fails to parse returns
        // 400 with the parser's message before the tool runs. A limit of null or 0 becomes 50; any
        // other value, negative ones included, is passed on unchanged.
        app.MapGet("/api/transactions", async (string? startDate, string? endDate, int? limit) =>
        {
            var startErr = McpDateParser.TryParseOptional(startDate, out var start);
            if (startErr != null)
                return JsonError(400, startErr.Error!);
            var endErr = McpDateParser.TryParseOptional(endDate, out var end);
            if (endErr != null)
                return JsonError(400, endErr.Error!);
            var take = (limit == null || limit == 0) ? 50 : limit.Value;
            return await Execute(a => a.ListTransactionsAsync(start, end, take));
        });

        app.MapGet("/api/reports/profit-loss", async (string? startDate, string? endDate) =>
        {
            // Both dates are required here, and the name passed in lets the parser's error say
            // which one is wrong. Start is checked first, so a request with both dates missing
            // reports only startDate.
            var startErr = McpDateParser.TryParseRequired(startDate, "startDate", out var start);
            if (startErr != null)
                return JsonError(400, startErr.Error!);
            var endErr = McpDateParser.TryParseRequired(endDate, "endDate", out var end);
            if (endErr != null)
                return JsonError(400, endErr.Error!);
            return await Execute(a => a.GetProfitLossAsync(start, end));
        });

        app.MapGet("/api/reports/balance-sheet", async (string? asOfDate) =>
        {
            var dateErr = McpDateParser.TryParseRequired(asOfDate, "asOfDate", out var date);
            if (dateErr != null)
                return JsonError(400, dateErr.Error!);
            return await Execute(a => a.GetBalanceSheetAsync(date));
        });

        // The int constraint means a non-numeric year does not match this route, so the handler is
        // never called for it.
        app.MapGet("/api/reports/blue-return/{year:int}", async (int year) =>
            await Execute(a => a.GetBlueReturnReportAsync(year)));

        app.MapGet("/api/reports/tax-estimation", async (string? startDate, string? endDate) =>
        {
            var startErr = McpDateParser.TryParseRequired(startDate, "startDate", out var start);
            if (startErr != null)
                return JsonError(400, startErr.Error!);
            var endErr = McpDateParser.TryParseRequired(endDate, "endDate", out var end);
            if (endErr != null)
                return JsonError(400, endErr.Error!);

            return await Execute(a => a.GetTaxEstimationAsync(start, end));
        });

        app.MapGet("/api/receipts", async (int? transactionId, bool unlinkedOnly = false) =>
            await Execute(a => a.ListReceiptsAsync(transactionId, unlinkedOnly)));

        app.MapGet("/api/filing-checklist/{year:int}", async (int year) =>
            await Execute(a => a.GetFilingChecklistAsync(year)));

        app.MapGet("/api/workflows/unmatched-receipts", async () =>
            await Execute(a => a.FindUnmatchedReceiptsAsync()));

        app.MapGet("/api/reports/management-indicators", async (string? startDate, string? endDate) =>
        {
            var startErr = McpDateParser.TryParseOptional(startDate, out var start);
            if (startErr != null)
                return JsonError(400, startErr.Error!);
            var endErr = McpDateParser.TryParseOptional(endDate, out var end);
            if (endErr != null)
                return JsonError(400, endErr.Error!);
            return await Execute(a => a.GetManagementIndicatorsAsync(start, end));
        });

        app.MapGet("/api/goals", async () =>
            await Execute(a => a.GetBusinessGoalsAsync()));

        app.MapGet("/api/goals/progress", async () =>
            await Execute(a => a.GetBusinessGoalProgressAsync()));

        // Parses raw text so that goalsJson may be a JSON string or an embedded object or array. A
        // string is unwrapped to its content, and any other kind is passed as its raw JSON.
        // Without goalsJson the whole body, confirm included, is forwarded. confirm is true only
        // for JSON true or the exact string "true". An empty body parses as {} and forwards the
        // empty text.
        app.MapPost("/api/goals", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var body = await reader.ReadToEndAsync();
            var confirm = false;
            string goalsJson;
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (doc.RootElement.TryGetProperty("confirm", out var cEl))
                    confirm = cEl.ValueKind == JsonValueKind.True ||
                              (cEl.ValueKind == JsonValueKind.String && cEl.GetString() == "true");
                if (doc.RootElement.TryGetProperty("goalsJson", out var gEl))
                    goalsJson = gEl.ValueKind == JsonValueKind.String
                        ? gEl.GetString() ?? gEl.GetRawText()
                        : gEl.GetRawText();
                else
                    goalsJson = body;
            }
            catch
            {
                // Reached only for malformed JSON, and it returns before the write semaphore is
                // taken.
                return Results.BadRequest(new { error = "Invalid JSON body. Expect { confirm, goals|goalsJson }." });
            }

            // The third argument is the literal "agent" for every call made through this route.
            return await ExecuteWrite(a => a.SetBusinessGoalsAsync(goalsJson, confirm, "agent"));
        });

        app.MapPost("/api/transactions", async (HttpContext ctx) =>
        {
            // Names bind case-insensitively, so camelCase and PascalCase bodies both work. Only a
            // literal null body yields null and the 400 below. Malformed or empty JSON throws
            // here, before ExecuteWrite, so its error handling does not cover that case.
            var body = await JsonSerializer.DeserializeAsync<CreateTransactionRequest>(
                ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (body == null) return Results.BadRequest(new { error = "Invalid request body." });
            return await ExecuteWrite(a => a.CreateTransactionAsync(body));
        });

        app.MapPut("/api/transactions/{id:int}", async (int id, HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<CreateTransactionRequest>(
                ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (body == null) return Results.BadRequest(new { error = "Invalid request body." });
            return await ExecuteWrite(a => a.UpdateTransactionAsync(id, body));
        });

        // Here confirm comes from the query string and defaults to false. The POST route below
        // offers the same delete with confirm in a JSON body.
        app.MapDelete("/api/transactions/{id:int}", async (int id, bool confirm = false) =>
            await ExecuteWrite(a => a.DeleteTransactionAsync(id, confirm)));

        app.MapPost("/api/transactions/{id:int}/delete", async (int id, HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var text = await reader.ReadToEndAsync();
            // An empty or whitespace body, or a body without a confirm property, leaves confirm
            // false.
            var body = string.IsNullOrWhiteSpace(text)
                ? null
                : JsonSerializer.Deserialize<ConfirmOnlyRequest>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return await ExecuteWrite(a => a.DeleteTransactionAsync(id, body?.Confirm ?? false));
        });

        app.MapPost("/api/receipts/upload", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<UploadReceiptRequest>(
                ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (body == null) return Results.BadRequest(new { error = "Invalid request body." });
            return await ExecuteWrite(a => a.UploadReceiptAsync(body));
        });

        app.MapPost("/api/receipts/link", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<LinkReceiptRequest>(
                ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (body == null) return Results.BadRequest(new { error = "Invalid request body." });
            return await ExecuteWrite(a => a.LinkReceiptToTransactionAsync(body));
        });

        app.MapPost("/api/receipts/unlink", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<LinkReceiptRequest>(
                ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (body == null) return Results.BadRequest(new { error = "Invalid request body." });
            return await ExecuteWrite(a => a.UnlinkReceiptFromTransactionAsync(body));
        });

        app.MapPost("/api/workflows/register-expense-from-receipt", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<RegisterExpenseFromReceiptRequest>(
                ctx.Request.Body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (body == null) return Results.BadRequest(new { error = "Invalid request body." });
            return await ExecuteWrite(a => a.RegisterExpenseFromReceiptAsync(body));
        });

        MapLedgerLoopEndpoints(app);

        // MCP (Streamable HTTP) on the same listener, behind the same token middleware.
        app.MapMcp("/mcp");
    }

    /// <summary>
    /// Loop routes work through the orchestrator and LoopStore from the root provider instead of
    /// AgentToolService. Their error replies carry success, error and errorCode. Unlike the
    /// transaction routes, they catch malformed JSON and answer 400 with INVALID_JSON.
    /// </summary>
    private void MapLedgerLoopEndpoints(WebApplication app)
    {
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        app.MapPost("/api/loop/run", async (HttpContext ctx) =>
        {
            LedgerLoopHttpRunRequest? body;
            try
            {
                body = await JsonSerializer.DeserializeAsync<LedgerLoopHttpRunRequest>(ctx.Request.Body, jsonOpts);
            }
            catch
            {
                return Results.BadRequest(new { success = false, error = "Invalid JSON body.", errorCode = "INVALID_JSON" });
            }

            if (body == null)
                return Results.BadRequest(new { success = false, error = "Body required.", errorCode = "EMPTY_BODY" });

            return await ExecuteLoopWrite(async orch =>
            {
                var run = body.ToRunRequest();
                // Base64 is decoded only when ToRunRequest produced no bytes, so bytes already on
                // the run request take precedence over receiptBase64.
                if (run.ReceiptBytes.Length == 0 && !string.IsNullOrEmpty(body.ReceiptBase64))
                {
                    try { run.ReceiptBytes = Convert.FromBase64String(body.ReceiptBase64!); }
                    catch
                    {
                        return LoopHttpResult.Fail("INVALID_BASE64", "receiptBase64 is not valid Base64.");
                    }
                }

                if (run.ReceiptBytes.Length == 0)
                    return LoopHttpResult.Fail("RECEIPT_REQUIRED", "receiptBase64 or non-empty receipt is required.");

                // Each missing hash, id or idempotency key is filled in inside the write semaphore
                // just before the orchestrator runs. Values the caller supplies are kept as they
                // are.
                if (string.IsNullOrEmpty(run.SourceSnapshotHash))
                    run.SourceSnapshotHash = CanonicalJson.Sha256OfRawBytes(run.ReceiptBytes);
                if (string.IsNullOrEmpty(run.CaseId))
                    run.CaseId = LedgerLoopOrchestrator.NewPrefixedId("case_");
                if (string.IsNullOrEmpty(run.DraftId))
                    run.DraftId = LedgerLoopOrchestrator.NewPrefixedId("d_");
                if (string.IsNullOrEmpty(run.ApproveIdempotencyKey))
                    run.ApproveIdempotencyKey = LedgerLoopOrchestrator.NewPrefixedId("approve_");
                if (string.IsNullOrEmpty(run.StageIdempotencyKey))
                    run.StageIdempotencyKey = LedgerLoopOrchestrator.NewPrefixedId("stage_");
                if (string.IsNullOrEmpty(run.CommitIdempotencyKey))
                    run.CommitIdempotencyKey = LedgerLoopOrchestrator.NewPrefixedId("commit_");

                return LoopHttpResult.From(await orch.RunHappyPathAsync(run));
            });
        });

        app.MapPost("/api/loop/reconcile", async (HttpContext ctx) =>
        {
            LedgerLoopReconcileRequest? body;
            try
            {
                body = await JsonSerializer.DeserializeAsync<LedgerLoopReconcileRequest>(ctx.Request.Body, jsonOpts);
            }
            catch
            {
                return Results.BadRequest(new { success = false, error = "Invalid JSON body.", errorCode = "INVALID_JSON" });
            }

            // Blank keys are rejected along with missing ones. A literal null body also lands here
            // and gets MISSING_FIELDS.
            if (body == null || string.IsNullOrWhiteSpace(body.CommitIdempotencyKey) || string.IsNullOrWhiteSpace(body.IntentId))
                return Results.BadRequest(new { success = false, error = "commitIdempotencyKey and intentId required.", errorCode = "MISSING_FIELDS" });

            return await ExecuteLoopWrite(async orch =>
            {
                // An explicit DraftContent wins. Otherwise the flat fields build a draft only when
                // the amount and both account ids are positive; for example, Amount 0 with
                // accounts 1 and 2 leaves the draft null. A missing date becomes today's local
                // date.
                DraftContentInput? draft = null;
                if (body.DraftContent != null)
                {
                    draft = body.DraftContent;
                }
                else if (body.Amount > 0 && body.DebitAccountId > 0 && body.CreditAccountId > 0)
                {
                    draft = new DraftContentInput
                    {
                        Date = body.Date ?? DateTime.Today,
                        Description = body.Description ?? "",
                        Amount = body.Amount,
                        DebitAccountId = body.DebitAccountId,
                        CreditAccountId = body.CreditAccountId,
                        TaxRate = body.TaxRate,
                        TaxAmount = body.TaxAmount,
                        IsQualifiedInvoice = body.IsQualifiedInvoice,
                        InvoiceRegistrationNumber = body.InvoiceRegistrationNumber,
                        LedgerId = body.LedgerId ?? "l_local"
                    };
                }

                // The null-forgiving operators rely on the blank check above, which has already
                // rejected a null commit key or intent id. ApplyProjection defaults to true when
                // omitted.
                return LoopHttpResult.From(await orch.ReconcileAsync(
                    body.TenantId ?? "t_local",
                    body.LedgerId ?? "l_local",
                    body.CommitIdempotencyKey!,
                    body.IntentId!,
                    body.ApplyProjection ?? true,
                    draft));
            });
        });

        // Read-only lookups skip the write semaphore and call the store directly. A null result
        // becomes 404, and any exception becomes 500 carrying its message.
        app.MapGet("/api/loop/intent/{intentId}", (string intentId) =>
        {
            try
            {
                var store = _rootServices.GetRequiredService<LoopStore>();
                var intent = store.GetIntent(intentId);
                if (intent == null)
                    return Results.Json(new { success = false, error = "Intent not found.", errorCode = "NOT_FOUND" }, statusCode: 404);
                return Results.Json(new { success = true, intent });
            }
            catch (Exception ex)
            {
                return Results.Json(new { success = false, error = ex.Message, errorCode = "INTERNAL_SERVER_ERROR" }, statusCode: 500);
            }
        });

        app.MapGet("/api/loop/case/{caseId}", (string caseId) =>
        {
            try
            {
                var store = _rootServices.GetRequiredService<LoopStore>();
                var c = store.GetCase(caseId);
                if (c == null)
                    return Results.Json(new { success = false, error = "Case not found.", errorCode = "NOT_FOUND" }, statusCode: 404);
                // @case escapes the keyword, so the JSON property is named case.
                return Results.Json(new { success = true, @case = c });
            }
            catch (Exception ex)
            {
                return Results.Json(new { success = false, error = ex.Message, errorCode = "INTERNAL_SERVER_ERROR" }, statusCode: 500);
            }
        });
    }

    /// <summary>
    /// Runs one orchestrator action under the write semaphore and serialises the result with
    /// camelCase names, indentation and nulls omitted. Exceptions from the action or from
    /// serialisation become 500, and the semaphore is released in finally on every path.
    /// </summary>
    private async Task<IResult> ExecuteLoopWrite(Func<LedgerLoopOrchestrator, Task<object>> action)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var orch = _rootServices.GetRequiredService<LedgerLoopOrchestrator>();
            var result = await action(orch).ConfigureAwait(false);
            var json = JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            // The status is read back from the serialised JSON. It is 400 only when the root has a
            // success property equal to false, so {"success":false} gives 400 while a result with
            // no success property gives 200.
            var ok = true;
            try
            {
                // A root that is not an object makes TryGetProperty throw; the catch swallows that
                // and leaves ok true, so the status is 200.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("success", out var succEl) && succEl.ValueKind == JsonValueKind.False)
                    ok = false;
            }
            catch
            {
                // non-JSON response
            }

            return Results.Content(json, "application/json", System.Text.Encoding.UTF8, ok ? 200 : 400);
        }
        catch (Exception ex)
        {
            return Results.Json(new
            {
                success = false,
                error = "内部エラー: " + ex.Message,
                errorCode = "INTERNAL_SERVER_ERROR"
            }, statusCode: 500);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// AI 向け共通エラー形式。本文に JSON が含まれるためステータスコードも付与する（payload 内の success / error は一致させる）。
    /// </summary>
    private static IResult JsonError(int statusCode, string error, string? errorCode = null, string? suggestedAction = null) =>
        Results.Json(new
        {
            success = false,
            error,
            errorCode,
            suggestedAction
        }, statusCode: statusCode);

    /// <summary>
    /// Opens a new scope per call, so each request gets its own AgentToolService and scoped
    /// dependencies, disposed only after the awaited action finishes. Success gives 200 and failure
    /// gives 400, both carrying the result's own JSON. Exceptions give 500 with the message and a
    /// retry hint.
    /// </summary>
    private async Task<IResult> Execute(Func<AgentToolService, Task<AgentToolResult>> action)
    {
        try
        {
            using var scope = _rootServices.CreateScope();
            var toolService = scope.ServiceProvider.GetRequiredService<AgentToolService>();
            var result = await action(toolService);
            return result.Success
                ? Results.Content(result.ToJson(), "application/json", System.Text.Encoding.UTF8)
                : Results.Content(result.ToJson(), "application/json", System.Text.Encoding.UTF8, 400);
        }
        catch (Exception ex)
        {
            return Results.Json(new
            {
                success = false,
                error = "内部エラー: " + ex.Message,
                errorCode = "INTERNAL_SERVER_ERROR",
                suggestedAction = "サーバー内部で例外が発生しました。入力パラメータを確認するか、時間をおいて再実行してください。"
            }, statusCode: 500);
        }
    }

    /// <summary>
    /// Execute catches exceptions itself, so the release in finally runs after the response is
    /// built. Read routes call Execute directly and never wait on the semaphore.
    /// </summary>
    private async Task<IResult> ExecuteWrite(Func<AgentToolService, Task<AgentToolResult>> action)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try { return await Execute(action).ConfigureAwait(false); }
        finally { _writeGate.Release(); }
    }

    private sealed class ConfirmOnlyRequest
    {
        /// <summary>
        /// Body shape for the POST delete route; a missing property leaves it false.
        /// </summary>
        public bool Confirm { get; set; }
    }

    /// <summary>A scope of the program's provider, disposed with the MCP request that opened it.</summary>
    private sealed class ProgramScope(IServiceScope scope) : IDisposable
    {
        public IServiceProvider Services => scope.ServiceProvider;
        /// <summary>
        /// Disposing the wrapper disposes the program scope, and with it the AgentToolService and
        /// other scoped services created for that request.
        /// </summary>
        public void Dispose() => scope.Dispose();
    }
}
