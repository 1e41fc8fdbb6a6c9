/*
 * Integration tests that drive the running agent gateway over HTTP and through an MCP client,
 * covering the token check, ledger entries, reports, goals, receipts and the ledger loop. Most
 * tests begin with ClientAsync, which signs the owner in, checks that TestProgram has a gateway
 * and polls /api/health until it succeeds, then hands back a client carrying the bearer token.
 * Json checks each response's status and parses its body, while Entry and LoopRun build the
 * request bodies. The tests share one gateway, one signed-in session and one ledger, so they tag
 * their records with fresh GUID descriptions and search lists for them rather than counting rows.
 * The two tests that sign out or set an environment variable put that state back in a finally
 * block.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace AccountingSaaS.Tests;

/// <summary>Jobs 21-23: the agent HTTP API, the ledger loop over HTTP and the MCP tools, through the gateway the start opened.</summary>
public class AgentTests
{
    /// <summary>
    /// ClientAsync returns a client only after /api/health answers with success at this address.
    /// </summary>
    private const string Gateway = "http://127.0.0.1:9477";
    /// <summary>
    /// Account ids used as debit (Supplies) and credit (Cash) in Entry, LoopRun and the workflow
    /// bodies; the profit-and-loss test expects a Supplies debit to be listed under the expense
    /// account named 消耗品費.
    /// </summary>
    private const int Cash = 1, Supplies = 46;
    // A 1x1 PNG.
    private const string PngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    [Fact]
    public async Task Entry_created_with_the_token_is_read_back()
    {
        using var http = await ClientAsync();
        var desc = "agent-" + Guid.NewGuid();
        var created = await Json(await http.PostAsJsonAsync("/api/transactions", Entry(desc, 1100m)), HttpStatusCode.OK);
        var id = (int)created["data"]!["id"]!;

        // Both ends of the filter are today, the date Entry uses by default, and the limit of 1000
        // keeps the new row on the page; Single also fails if the id appears twice.
        var list = await Json(await http.GetAsync($"/api/transactions?startDate={DateTime.Today:yyyy-MM-dd}&endDate={DateTime.Today:yyyy-MM-dd}&limit=1000"), HttpStatusCode.OK);
        var row = list["data"]!.AsArray().Single(t => (int)t!["id"]! == id)!;
        Assert.Equal(desc, (string)row["description"]!);
        Assert.Equal(1100m, (decimal)row["amount"]!);
        // Entry sends 1100 with taxRate 0.10, and the expected tax is 100, not 110, so the amount
        // is taken as tax-inclusive: 1100 × 0.10 / 1.10 = 100.
        Assert.Equal(100m, (decimal)row["taxAmount"]!);
    }

    [Theory]
    [InlineData("GET", "/api/transactions", null, null, HttpStatusCode.Unauthorized)]
    [InlineData("GET", "/api/health", "Authorization", "Bearer wrong-token", HttpStatusCode.Unauthorized)]
    [InlineData("POST", "/mcp", null, null, HttpStatusCode.Unauthorized)]
    [InlineData("GET", "/api/accounts", "X-Telvoto-Agent-Token", TestProgram.AgentToken, HttpStatusCode.OK)]
    public async Task Token_check_guards_every_route(string method, string path, string? header, string? value, HttpStatusCode status)
    {
        // ClientAsync is awaited only so the owner is signed in and the gateway is up; its client
        // is discarded, and the request goes through a bare client, so only the header named in
        // the row is sent.
        using var _ = await ClientAsync();
        using var http = new HttpClient { BaseAddress = new Uri(Gateway) };
        // POST requests carry an empty JSON object so they arrive with a JSON body like a real
        // call; GET requests carry no content.
        using var req = new HttpRequestMessage(new HttpMethod(method), path) { Content = method == "POST" ? new StringContent("{}", Encoding.UTF8, "application/json") : null };
        // TryAddWithoutValidation passes the row's header exactly as given, both the wrong Bearer
        // value and the custom X-Telvoto-Agent-Token header.
        if (header != null) req.Headers.TryAddWithoutValidation(header, value);
        Assert.Equal(status, (await http.SendAsync(req)).StatusCode);
    }

    [Fact]
    public async Task Agent_without_a_signed_in_user_is_refused()
    {
        using var http = await ClientAsync();
        var auth = await TestProgram.SignInOwnerAsync();
        try
        {
            // The token is still valid here; only the user session is ended, and the gateway must
            // answer 400 with UNAUTHORIZED instead of 401.
            auth.Logout();
            var r = await Json(await http.GetAsync("/api/accounts"), HttpStatusCode.BadRequest);
            Assert.Equal("UNAUTHORIZED", (string)r["errorCode"]!);
        }
        finally { await TestProgram.SignInOwnerAsync(); }
    }

    [Theory]
    [InlineData("/api/reports/balance-sheet?asOfDate=2025-12-31")]
    [InlineData("/api/reports/tax-estimation?startDate=2025-01-01&endDate=2025-12-31")]
    [InlineData("/api/reports/blue-return/2025")]
    [InlineData("/api/reports/management-indicators")]
    [InlineData("/api/filing-checklist/2025")]
    [InlineData("/api/goals")]
    [InlineData("/api/goals/progress")]
    [InlineData("/api/receipts")]
    [InlineData("/api/workflows/unmatched-receipts")]
    public async Task Read_endpoints_answer_with_data(string path)
    {
        using var http = await ClientAsync();
        var r = await Json(await http.GetAsync(path), HttpStatusCode.OK);
        Assert.True((bool)r["success"]!);
    }

    [Fact]
    public async Task Profit_loss_counts_a_new_entry_in_its_period()
    {
        using var http = await ClientAsync();
        // A fixed past day keeps entries that other tests post for today out of the total, and
        // comparing before and after allows for entries already posted on that day.
        const string url = "/api/reports/profit-loss?startDate=2019-02-03&endDate=2019-02-03";
        var before = (decimal)(await Json(await http.GetAsync(url), HttpStatusCode.OK))["data"]!["totalExpense"]!;
        // The same Entry helper debits Supplies, so the 1100 must raise totalExpense by exactly
        // 1100 and appear under 消耗品費.
        await Json(await http.PostAsJsonAsync("/api/transactions", Entry("pl-" + Guid.NewGuid(), 1100m, new DateTime(2019, 2, 3))), HttpStatusCode.OK);
        var after = (await Json(await http.GetAsync(url), HttpStatusCode.OK))["data"]!;
        Assert.Equal(before + 1100m, (decimal)after["totalExpense"]!);
        Assert.Contains(after["expenses"]!.AsArray(), e => (string)e!["accountName"]! == "消耗品費");
    }

    [Theory]
    [InlineData("/api/reports/profit-loss?startDate=2025-01-01")]
    [InlineData("/api/reports/balance-sheet?asOfDate=2025-13-45")]
    [InlineData("/api/transactions?startDate=yesterday")]
    public async Task Missing_or_malformed_dates_are_400(string path)
    {
        using var http = await ClientAsync();
        var r = await Json(await http.GetAsync(path), HttpStatusCode.BadRequest);
        Assert.False((bool)r["success"]!);
    }

    [Theory]
    [InlineData("/api/transactions/{id}/delete", null)]
    [InlineData("/api/transactions", "{\"date\":\"2025-01-10\",\"description\":\"x\",\"amount\":100,\"debitAccountId\":46,\"creditAccountId\":1}")]
    [InlineData("/api/goals", "{\"goalsJson\":{\"goals\":[{\"label\":\"x\",\"target\":1,\"metric\":\"revenue\"}]}}")]
    public async Task Writes_without_confirm_are_refused_and_change_nothing(string path, string? body)
    {
        using var http = await ClientAsync();
        var desc = "keep-" + Guid.NewGuid();
        // An entry is posted with confirm first, so there is a known row to check afterwards.
        var id = (int)(await Json(await http.PostAsJsonAsync("/api/transactions", Entry(desc, 500m)), HttpStatusCode.OK))["data"]!["id"]!;

        var content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json");
        // Only the delete row holds the {id} placeholder, so it targets the entry just made; the
        // other rows are sent unchanged with bodies that lack confirm.
        var r = await Json(await http.PostAsync(path.Replace("{id}", id.ToString()), content), HttpStatusCode.BadRequest);
        Assert.Equal("CONFIRMATION_REQUIRED", (string)r["errorCode"]!);
        // The entry must still be listed; for the delete row this shows the refused request
        // removed nothing.
        Assert.Contains(desc, await http.GetStringAsync("/api/transactions?limit=1000"));
    }

    [Fact]
    public async Task Entry_is_updated_then_deleted_with_confirm()
    {
        using var http = await ClientAsync();
        var id = (int)(await Json(await http.PostAsJsonAsync("/api/transactions", Entry("edit-" + Guid.NewGuid(), 500m)), HttpStatusCode.OK))["data"]!["id"]!;
        var desc = "gone-" + Guid.NewGuid();
        await Json(await http.PutAsJsonAsync($"/api/transactions/{id}", Entry(desc, 770m)), HttpStatusCode.OK);
        Assert.Contains(desc, await http.GetStringAsync("/api/transactions?limit=1000"));
        // Deletion is a POST to the delete path with confirm set, not an HTTP DELETE.
        await Json(await http.PostAsJsonAsync($"/api/transactions/{id}/delete", new { confirm = true }), HttpStatusCode.OK);
        Assert.DoesNotContain(desc, await http.GetStringAsync("/api/transactions?limit=1000"));
    }

    [Fact]
    public async Task Goals_saved_with_confirm_are_read_back()
    {
        using var http = await ClientAsync();
        // The N format gives 32 hex digits with no hyphens, and the first 8 make a short unique
        // label.
        var label = "goal-" + Guid.NewGuid().ToString("N")[..8];
        var goals = new { confirm = true, goalsJson = new { name = "test", goals = new[] { new { key = label, label, target = 1000000, metric = "revenue" } } } };
        await Json(await http.PostAsJsonAsync("/api/goals", goals), HttpStatusCode.OK);
        Assert.Contains(label, await http.GetStringAsync("/api/goals"));
    }

    [Fact]
    public async Task Receipt_uploaded_as_base64_is_listed()
    {
        using var http = await ClientAsync();
        var name = $"r-{Guid.NewGuid():N}.png";
        var up = await Json(await http.PostAsJsonAsync("/api/receipts/upload", new { base64Content = PngBase64, filename = name, confirm = true }), HttpStatusCode.OK);
        var uuid = (string)up["data"]!["uuid"]!;

        // The new receipt belongs to no transaction yet, so it must appear when only unlinked
        // receipts are listed.
        var list = await Json(await http.GetAsync("/api/receipts?unlinkedOnly=true"), HttpStatusCode.OK);
        Assert.Contains(list["data"]!.AsArray(), r => (string)r!["uuid"]! == uuid);
    }

    [Fact]
    public async Task Expense_from_receipt_posts_the_entry_with_the_receipt_linked()
    {
        using var http = await ClientAsync();
        var desc = "exp-" + Guid.NewGuid();
        var body = new { date = DateTime.Today, description = desc, amount = 2200m, debitAccountId = Supplies, creditAccountId = Cash, confirm = true, base64Content = PngBase64, filename = "exp.png" };
        var r = await Json(await http.PostAsJsonAsync("/api/workflows/register-expense-from-receipt", body), HttpStatusCode.OK);
        var txId = (int)r["data"]!["transactionId"]!;

        Assert.Contains(desc, await http.GetStringAsync("/api/transactions?limit=1000"));
        // Filtering receipts by the new transaction id must find at least one, which shows the
        // workflow linked the uploaded receipt to the entry it posted.
        var linked = await Json(await http.GetAsync($"/api/receipts?transactionId={txId}"), HttpStatusCode.OK);
        Assert.NotEmpty(linked["data"]!.AsArray());
    }

    [Fact]
    public async Task Expense_from_receipt_whose_upload_fails_removes_the_entry_it_made()
    {
        using var http = await ClientAsync();
        var desc = "rollback-" + Guid.NewGuid();
        // Everything matches the successful workflow test except the .exe filename, which the
        // receipt tests expect to be refused.
        var body = new { date = DateTime.Today, description = desc, amount = 2200m, debitAccountId = Supplies, creditAccountId = Cash, confirm = true, base64Content = PngBase64, filename = "exp.exe" };
        await Json(await http.PostAsJsonAsync("/api/workflows/register-expense-from-receipt", body), HttpStatusCode.BadRequest);
        // The request fails at the upload step, yet the entry the workflow posted beforehand must
        // be gone.
        Assert.DoesNotContain(desc, await http.GetStringAsync("/api/transactions?limit=1000"));
    }

    [Theory]
    [InlineData("outside", null, null, "FILE_READ_ERROR")]
    [InlineData(null, PngBase64, null, "FILE_READ_ERROR")]
    [InlineData("inside", PngBase64, "r.png", "FILE_READ_ERROR")]
    [InlineData(null, PngBase64, "r.exe", "FILE_TYPE_NOT_ALLOWED")]
    public async Task Receipt_reader_refuses_unsafe_or_incomplete_input(string? path, string? base64, string? filename, string code)
    {
        using var http = await ClientAsync();
        // The allowed folder and both files are written on every run, so the outside file and the
        // inside file exist whatever row runs first.
        var allowed = Directory.CreateDirectory(Path.Combine(TestProgram.Root, "receipts-allowed")).FullName;
        var outside = Path.Combine(TestProgram.Root, "outside.png");
        File.WriteAllBytes(outside, Convert.FromBase64String(PngBase64));
        File.WriteAllBytes(Path.Combine(allowed, "in.png"), Convert.FromBase64String(PngBase64));
        var filePath = path switch { "outside" => outside, "inside" => Path.Combine(allowed, "in.png"), _ => null };
        // Environment variables belong to the whole process, so the allowed folder is set only for
        // this request and removed in finally by setting it to null.
        Environment.SetEnvironmentVariable("TELVOTO_AGENT_RECEIPT_ALLOW_DIRS", allowed);
        try
        {
            // Null fields of the anonymous object are still serialized, as JSON nulls, so each
            // body names all four fields.
            var r = await Json(await http.PostAsJsonAsync("/api/receipts/upload", new { filePath, base64Content = base64, filename, confirm = true }), HttpStatusCode.BadRequest);
            Assert.Equal(code, (string)r["errorCode"]!);
        }
        finally { Environment.SetEnvironmentVariable("TELVOTO_AGENT_RECEIPT_ALLOW_DIRS", null); }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Loop_run_carries_a_draft_to_a_posted_local_entry(bool transportLostAfterCommit)
    {
        using var http = await ClientAsync();
        var desc = "loop-" + Guid.NewGuid();
        // The override adds simulateUnknownAfterCommitSuccess to the body; both the true and false
        // rows must end in the same posted, completed state.
        var r = await Json(await http.PostAsJsonAsync("/api/loop/run", LoopRun(desc, new { simulateUnknownAfterCommitSuccess = transportLostAfterCommit })), HttpStatusCode.OK);
        Assert.True((bool)r["localProjectionOk"]!);
        // localJournalId comes back as a string and is parsed so it can be matched against the
        // numeric ids in the transaction list.
        var journalId = int.Parse((string)r["localJournalId"]!);

        var intent = await Json(await http.GetAsync($"/api/loop/intent/{r["intent"]!["intentId"]}"), HttpStatusCode.OK);
        Assert.Equal("completed", (string)intent["intent"]!["state"]!);
        var c = await Json(await http.GetAsync($"/api/loop/case/{r["case"]!["caseId"]}"), HttpStatusCode.OK);
        Assert.Equal("posted", (string)c["case"]!["businessState"]!);

        var list = await Json(await http.GetAsync("/api/transactions?limit=1000"), HttpStatusCode.OK);
        var row = list["data"]!.AsArray().Single(t => (int)t!["id"]! == journalId)!;
        // The loop posts the entry with its description prefixed by "[Loop] ".
        Assert.Equal("[Loop] " + desc, (string)row["description"]!);
    }

    [Fact]
    public async Task Loop_replay_with_the_same_keys_returns_the_cached_result_and_a_changed_draft_is_refused()
    {
        using var http = await ClientAsync();
        var desc = "replay-" + Guid.NewGuid();
        // All five keys are fresh GUIDs, so this test never reuses keys left by an earlier run or
        // another test.
        var keys = new { caseId = "case_" + Guid.NewGuid().ToString("N"), draftId = "d_" + Guid.NewGuid().ToString("N"), approveIdempotencyKey = "a_" + Guid.NewGuid().ToString("N"), stageIdempotencyKey = "s_" + Guid.NewGuid().ToString("N"), commitIdempotencyKey = "c_" + Guid.NewGuid().ToString("N") };
        var first = await Json(await http.PostAsJsonAsync("/api/loop/run", LoopRun(desc, keys)), HttpStatusCode.OK);
        var again = await Json(await http.PostAsJsonAsync("/api/loop/run", LoopRun(desc, keys)), HttpStatusCode.OK);
        Assert.Equal((string)first["transactionId"]!, (string)again["transactionId"]!);
        Assert.Equal((string)first["localJournalId"]!, (string)again["localJournalId"]!);
        var list = await http.GetStringAsync("/api/transactions?limit=1000");
        // The replay must not post a second ledger row: exactly one row carries the prefixed
        // description.
        Assert.Single(JsonNode.Parse(list)!["data"]!.AsArray(), t => (string)t!["description"]! == "[Loop] " + desc);

        // The same keys with the amount changed from 3300 to 9999 must be refused rather than
        // served from the cache.
        var changed = await Json(await http.PostAsJsonAsync("/api/loop/run", LoopRun(desc, keys, amount: 9999m)), HttpStatusCode.BadRequest);
        Assert.Equal("IDEMPOTENCY_KEY_REUSED_WITH_DIFFERENT_REQUEST", (string)changed["errorCode"]!);
    }

    [Theory]
    [InlineData("", null, "RECEIPT_REQUIRED")]
    [InlineData("***", null, "INVALID_BASE64")]
    [InlineData(PngBase64, "0000000000000000000000000000000000000000000000000000000000000000", "SOURCE_HASH_MISMATCH")]
    public async Task Loop_run_refuses_a_missing_malformed_or_mismatched_receipt(string receiptBase64, string? sourceSnapshotHash, string code)
    {
        using var http = await ClientAsync();
        var desc = "refused-" + Guid.NewGuid();
        // receiptBase64 replaces the receipt that LoopRun builds from the description, and
        // sourceSnapshotHash is added to the body even when it is null.
        var r = await Json(await http.PostAsJsonAsync("/api/loop/run", LoopRun(desc, new { receiptBase64, sourceSnapshotHash })), HttpStatusCode.BadRequest);
        Assert.Equal(code, (string)r["errorCode"]!);
        // A refused run must leave no ledger row with this description.
        Assert.DoesNotContain(desc, await http.GetStringAsync("/api/transactions?limit=1000"));
    }

    [Fact]
    public async Task Loop_reconcile_posts_the_local_entry_that_a_run_deferred()
    {
        using var http = await ClientAsync();
        var desc = "deferred-" + Guid.NewGuid();
        var commitKey = "c_" + Guid.NewGuid().ToString("N");
        // skipLocalProjection makes the run stop short of the local ledger, and the commit key is
        // kept for the reconcile calls below.
        var run = await Json(await http.PostAsJsonAsync("/api/loop/run", LoopRun(desc, new { skipLocalProjection = true, commitIdempotencyKey = commitKey })), HttpStatusCode.OK);
        Assert.False((bool)run["localProjectionOk"]!);
        Assert.Equal("reconciliation_required", (string)run["case"]!["projectionStatus"]!);
        Assert.DoesNotContain(desc, await http.GetStringAsync("/api/transactions?limit=1000"));
        var intentId = (string)run["intent"]!["intentId"]!;

        // Reconcile checks the commit key against the intent, so a different key is refused before
        // anything is posted.
        var wrongKey = await Json(await http.PostAsJsonAsync("/api/loop/reconcile", new { commitIdempotencyKey = "other", intentId }), HttpStatusCode.BadRequest);
        Assert.Equal("IDEM_KEY_MISMATCH", (string)wrongKey["errorCode"]!);

        var rec = await Json(await http.PostAsJsonAsync("/api/loop/reconcile", new { commitIdempotencyKey = commitKey, intentId }), HttpStatusCode.OK);
        Assert.True((bool)rec["localProjectionOk"]!);
        var c = await Json(await http.GetAsync($"/api/loop/case/{run["case"]!["caseId"]}"), HttpStatusCode.OK);
        Assert.Equal("posted", (string)c["case"]!["businessState"]!);
        // The journal id that reconcile returns must be the one the case now records.
        Assert.Equal((string)rec["localJournalId"]!, (string)c["case"]!["localJournalId"]!);
        Assert.Contains("[Loop] " + desc, await http.GetStringAsync("/api/transactions?limit=1000"));
    }

    [Theory]
    [InlineData("GET", "/api/loop/intent/intent_missing", null, HttpStatusCode.NotFound, "NOT_FOUND")]
    [InlineData("GET", "/api/loop/case/case_missing", null, HttpStatusCode.NotFound, "NOT_FOUND")]
    [InlineData("POST", "/api/loop/reconcile", "{}", HttpStatusCode.BadRequest, "MISSING_FIELDS")]
    [InlineData("POST", "/api/loop/reconcile", "{\"commitIdempotencyKey\":\"k\",\"intentId\":\"intent_missing\"}", HttpStatusCode.BadRequest, "INTENT_NOT_FOUND")]
    [InlineData("POST", "/api/loop/run", "{not json", HttpStatusCode.BadRequest, "INVALID_JSON")]
    public async Task Loop_lookups_and_reconcile_refuse_unknown_or_incomplete_requests(string method, string path, string? body, HttpStatusCode status, string code)
    {
        using var http = await ClientAsync();
        using var req = new HttpRequestMessage(new HttpMethod(method), path) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") };
        var r = await Json(await http.SendAsync(req), status);
        Assert.Equal(code, (string)r["errorCode"]!);
    }

    [Fact]
    public async Task Mcp_client_lists_the_tools_and_calls_list_accounts_and_the_ledger_loop()
    {
        // ClientAsync is awaited only so the owner is signed in and the gateway is up; the MCP
        // transport sends its own Authorization header.
        using var _ = await ClientAsync();
        await using var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(Gateway + "/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + TestProgram.AgentToken }
        });
        await using var client = await McpClient.CreateAsync(transport);
        var tools = await client.ListToolsAsync();
        Assert.Contains(tools, t => t.Name == "list_accounts");
        Assert.Contains(tools, t => t.Name == "create_transaction");

        var result = await client.CallToolAsync("list_accounts", new Dictionary<string, object?>());
        // Each tool result is expected as exactly one text block holding the same success/data
        // JSON envelope the HTTP API returns; Single fails on any other count.
        var json = JsonNode.Parse(((TextContentBlock)result.Content.Single()).Text)!;
        Assert.True((bool)json["success"]!);
        Assert.Contains(json["data"]!.AsArray(), a => (string)a!["name"]! == "消耗品費");

        var desc = "mcp-loop-" + Guid.NewGuid();
        // This MCP tool takes the receipt as base64Content and filename, not receiptBase64 as the
        // HTTP loop body does.
        var loop = await client.CallToolAsync("run_ledger_loop", new Dictionary<string, object?>
        {
            ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["description"] = desc, ["amount"] = 1100, ["debitAccountId"] = Supplies,
            ["creditAccountId"] = Cash, ["confirm"] = true, ["base64Content"] = PngBase64, ["filename"] = "r.png"
        });
        var run = JsonNode.Parse(((TextContentBlock)loop.Content.Single()).Text)!;
        // The serialized result is the assertion message, so a failure shows the server's reply.
        Assert.True((bool)run["success"]!, run.ToJsonString());
        Assert.Equal("posted", (string)run["data"]!["businessState"]!);
    }

    /// <summary>A client with the token, once the owner is signed in and the gateway answers.</summary>
    private static async Task<HttpClient> ClientAsync()
    {
        // The owner is signed in first because agent calls without a signed-in user are refused
        // with UNAUTHORIZED.
        await TestProgram.SignInOwnerAsync();
        Assert.NotNull(await TestProgram.GatewayAsync());
        var http = new HttpClient { BaseAddress = new Uri(Gateway) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TestProgram.AgentToken);
        // Connection failures are retried every 100 ms; the exception filter swallows them only
        // while i is below 50, so after about five seconds of failed connections the next
        // HttpRequestException escapes and fails the test.
        for (var i = 0; ; i++)
        {
            try { if ((await http.GetAsync("/api/health")).IsSuccessStatusCode) return http; }
            catch (HttpRequestException) when (i < 50) { }
            await Task.Delay(100);
        }
    }

    private static async Task<JsonNode> Json(HttpResponseMessage response, HttpStatusCode expected)
    {
        var text = await response.Content.ReadAsStringAsync();
        // Status is checked before parsing, with the code and raw body as the message, so a
        // non-JSON error reply is still reported instead of a parse error.
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {text}");
        return JsonNode.Parse(text)!;
    }

    /// <summary>
    /// A confirmed entry debiting Supplies and crediting Cash at a 0.10 tax rate, dated today
    /// unless a date is given; Entry("x", 1100m) posts 1100 today.
    /// </summary>
    private static object Entry(string description, decimal amount, DateTime? date = null) => new
    {
        date = date ?? DateTime.Today, description, amount, debitAccountId = Supplies, creditAccountId = Cash, taxRate = 0.10m, confirm = true
    };

    /// <summary>A loop run body; <paramref name="overrides"/> properties replace or add fields.</summary>
    private static JsonObject LoopRun(string description, object? overrides = null, decimal amount = 3300m)
    {
        // receiptBase64 is the base64 of the description's UTF-8 bytes, so each run sends receipt
        // content that differs from other runs; amount defaults to 3300.
        var body = new JsonObject
        {
            ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["description"] = description, ["amount"] = amount,
            ["debitAccountId"] = Supplies, ["creditAccountId"] = Cash, ["receiptBase64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(description)), ["filename"] = "r.png"
        };
        // The overrides object is serialized to JSON and its properties copied over the base body,
        // so new { skipLocalProjection = true } adds that field and new { receiptBase64 = "" }
        // replaces the built receipt.
        if (overrides != null)
            foreach (var (k, v) in JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(overrides))!.AsObject())
                body[k] = v?.DeepClone();
        return body;
    }
}
