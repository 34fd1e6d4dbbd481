/*
 * Wraps each back-office HTTP endpoint in one async method over a single shared ApiClient, so
 * callers never build paths, query strings or JSON bodies themselves. Most read methods fetch a
 * small wrapper DTO and return just one property of it. Write methods send an anonymous object
 * whose member names become the JSON field names, so snake_case names such as full_name are
 * spelled out in the initializers, and they return the OkWrap reply. Free-text query values pass
 * through Q before they are joined into the path. The class keeps no state besides the client
 * given to the constructor, and every method hands its CancellationToken straight to that client.
 */
using System.Globalization;
using System.Text.Json;
using WelraRex.Core.Api;
using WelraRex.Core.Models;

namespace WelraRex.Core.Services;

/// <summary>
/// Lớp gọi API thuần.
/// Trả DTO từ WelraRex.Core.Models. KHÔNG có logic UI.
/// </summary>
public sealed class ApiService
{
    /// <summary>
    /// The only state the class holds. Every endpoint method goes through this one instance, so
    /// whatever the client carries across calls is shared by all of them.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Stores the client exactly as passed in. There is no null check here, so a null client only
    /// shows up when the first endpoint method is called.
    /// </summary>
    public ApiService(ApiClient api) => _api = api;

    /// <summary>Client trần dành cho các màn mà phép gọi trả JSON tự do (ánh xạ ở chỗ dùng).</summary>
    public ApiClient Client => _api;

    // ==================== Helpers ====================
    private static string Q(string value) => Uri.EscapeDataString(value ?? "");
    /// <summary>
    /// Keeps only the calendar date in the value's own offset, with no conversion to UTC, so a
    /// late-evening local time stays on that local day. InvariantCulture keeps the digits and the
    /// dash separators fixed whatever the machine's culture is.
    /// </summary>
    private static string D(DateTimeOffset d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ==================== Auth ====================
    public Task<AuthResponse> LoginAsync(string email, string password, CancellationToken ct = default)
        => _api.PublicPostAsync<AuthResponse>("/api/v1/auth/login", new { email, password }, ct);
    /// <summary>
    /// Sends the same username twice, as both username and email, so the reply can use either field
    /// to find the staff account.
    /// </summary>
    public Task<AuthResponse> StaffLoginAsync(string username, string password, CancellationToken ct = default)
        => _api.PublicPostAsync<AuthResponse>("/api/v1/auth/staff-login", new { username, email = username, password }, ct);
    /// <summary>
    /// Only the email is sent. The reply is the plain OkWrap acknowledgement and carries no user
    /// data.
    /// </summary>
    public Task<OkWrap> ForgotPasswordAsync(string email, CancellationToken ct = default)
        => _api.PublicPostAsync<OkWrap>("/api/v1/auth/forgot-password", new { email }, ct);
    /// <summary>
    /// The reply is parsed as OkWrap but returned only as a plain Task, so callers can await
    /// completion but never see its content. The refresh token goes in the body under
    /// refresh_token.
    /// </summary>
    public Task LogoutAsync(string refreshToken, CancellationToken ct = default)
        => _api.PublicPostAsync<OkWrap>("/api/v1/auth/logout", new { refresh_token = refreshToken }, ct);
    /// <summary>
    /// The result type is nullable, so a caller must handle a null profile as well as a filled one.
    /// </summary>
    public Task<UserInfo?> GetProfileAsync(CancellationToken ct = default)
        => _api.GetAsync<UserInfo?>("/api/v1/auth/me", ct);

    // ==================== Business ====================
    public async Task<List<BusinessInfo>> ListBusinessesAsync(CancellationToken ct = default)
    {
        // The list is unwrapped from the Businesses property of the wrapper, and the caller gets
        // that list object itself.
        var r = await _api.GetAsync<BusinessesWrap>("/api/v1/businesses", ct);
        return r.Businesses;
    }
    public async Task<BusinessInfo?> CurrentBusinessAsync(CancellationToken ct = default)
    {
        // Returns only the nested Business, which is nullable, so a null result must be handled by
        // the caller.
        var r = await _api.GetAsync<BusinessWrap>("/api/v1/businesses/current", ct);
        return r.Business;
    }

    // ==================== Staff ====================
    public async Task<List<StaffMember>> ListStaffAsync(CancellationToken ct = default)
    {
        // Unwraps the Staff list from the wrapper in the same way as the other list calls.
        var r = await _api.GetAsync<StaffWrap>("/api/v1/staff", ct);
        return r.Staff;
    }
    /// <summary>
    /// Maps fullName to full_name. The other fields keep their parameter names as JSON keys, and
    /// role is sent as the raw string the caller passes.
    /// </summary>
    public Task<OkWrap> CreateStaffAsync(string fullName, string email, string phone, string password, string role, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/staff", new { full_name = fullName, email, phone, password, role }, ct);
    /// <summary>
    /// The staff id goes into the path and only the new role goes in the body.
    /// </summary>
    public Task<OkWrap> UpdateStaffRoleAsync(string id, string role, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/staff/{id}/role", new { role }, ct);
    /// <summary>
    /// Sets a new password for the given staff id by PUT. No current password is asked for or sent.
    /// </summary>
    public Task<OkWrap> ResetStaffPasswordAsync(string id, string password, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/staff/{id}/password", new { password }, ct);
    /// <summary>
    /// Deletes by id. The only result is the acknowledgement.
    /// </summary>
    public Task<OkWrap> RemoveStaffAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/staff/{id}", ct);

    // ==================== Dashboard ====================
    public async Task<DashboardSummary> DashboardAsync(string period = "month", CancellationToken ct = default)
    {
        // Q percent-escapes the value and turns null into an empty string, so a period like "a&b"
        // becomes "a%26b" and cannot split into a second query parameter. The period defaults to
        // "month" when the caller leaves it out.
        var r = await _api.GetAsync<SummaryWrap>($"/api/v1/dashboard/summary?period={Q(period)}", ct);
        return r.Summary;
    }

    // ==================== Reference + Tax ====================
    public async Task<ReferenceData> ReferenceAsync(CancellationToken ct = default)
    {
        // Returns the Reference object from the wrapper, which holds the shared lookup data for
        // operations screens.
        var r = await _api.GetAsync<ReferenceWrap>("/api/v1/operations/reference", ct);
        return r.Reference;
    }
    public async Task<TaxSettings> GetTaxSettingsAsync(CancellationToken ct = default)
    {
        // Reads the current tax settings and unwraps them from the TaxSettings property.
        var r = await _api.GetAsync<TaxSettingsWrap>("/api/v1/tax-settings", ct);
        return r.TaxSettings;
    }
    public async Task<TaxSettings> UpdateTaxSettingsAsync(TaxSettings s, CancellationToken ct = default)
    {
        // Copies each TaxSettings property to the snake_case field name the endpoint expects.
        // OutputRate, InputRate and ExpenseRate become the default_*_tax_rate fields, so a
        // property added to TaxSettings is not sent until it is mapped here too.
        var r = await _api.PutAsync<TaxSettingsWrap>("/api/v1/tax-settings", new
        {
            tax_enabled = s.TaxEnabled,
            default_output_tax_rate = s.OutputRate,
            default_input_tax_rate = s.InputRate,
            default_expense_tax_rate = s.ExpenseRate,
            prices_include_tax = s.PricesIncludeTax,
            return_window_days = s.ReturnWindowDays
        }, ct);
        // Returns the settings from the reply rather than the object passed in, so the caller sees
        // the values as the server holds them after the update.
        return r.TaxSettings;
    }

    // ==================== Hàng hóa (retail) ====================
    public Task<OkWrap> CreateProductAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/products", body, ct);
    /// <summary>
    /// The body is sent as given with no field mapping, so the caller must already use the
    /// endpoint's field names.
    /// </summary>
    public Task<OkWrap> UpdateProductAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/products/{id}", body, ct);
    /// <summary>
    /// Removes a product by id and returns only the acknowledgement.
    /// </summary>
    public Task<OkWrap> DeleteProductAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/products/{id}", ct);
    public async Task<string> UploadImageAsync(string filePath, CancellationToken ct = default)
    {
        // Uploads the local file at filePath to the pharmacy image endpoint, which is also used
        // for retail products, passing "file" as the field name argument. Only the returned Url
        // string is kept, and that is what a product body should reference.
        var r = await _api.UploadAsync<UploadedImage>("/api/v1/pharmacy/upload-image", filePath, "file", ct);
        return r.Url;
    }

    // ==================== Promotions ====================
    public async Task<List<PromotionRule>> PromotionsAsync(CancellationToken ct = default)
    {
        // Unwraps the Promotions list from the wrapper.
        var r = await _api.GetAsync<PromotionsWrap>("/api/v1/promotions", ct);
        return r.Promotions;
    }
    /// <summary>
    /// The body is forwarded untouched, so its shape is up to the caller.
    /// </summary>
    public Task<OkWrap> CreatePromotionAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/promotions", body, ct);
    /// <summary>
    /// Full update by id with a caller-built body. It uses the same route as TogglePromotionAsync.
    /// </summary>
    public Task<OkWrap> UpdatePromotionAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/promotions/{id}", body, ct);
    /// <summary>
    /// Uses the same PUT route as a full update but sends only _toggle_only = true plus is_active.
    /// Keep the flag in place, because without it this body would look like a partial full update.
    /// </summary>
    public Task<OkWrap> TogglePromotionAsync(string id, bool active, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/promotions/{id}", new { _toggle_only = true, is_active = active }, ct);
    /// <summary>
    /// Deletes the promotion by id.
    /// </summary>
    public Task<OkWrap> DeletePromotionAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/promotions/{id}", ct);

    // ==================== Category ====================
    public Task<OkWrap> CreateCategoryAsync(string name, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/categories", new { name }, ct);
    /// <summary>
    /// Deletes a category by id. Creating one needs only its name.
    /// </summary>
    public Task<OkWrap> DeleteCategoryAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/categories/{id}", ct);

    // ==================== Customer ====================
    public Task<OkWrap> CreateCustomerAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/customers", body, ct);
    /// <summary>
    /// Updates a customer by id. The body shape is up to the caller, as in CreateCustomerAsync.
    /// </summary>
    public Task<OkWrap> UpdateCustomerAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/customers/{id}", body, ct);
    /// <summary>
    /// Deletes the customer by id.
    /// </summary>
    public Task<OkWrap> DeleteCustomerAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/customers/{id}", ct);

    // ==================== Supplier ====================
    public Task<OkWrap> CreateSupplierAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/suppliers", body, ct);
    /// <summary>
    /// Updates a supplier by id with a caller-built body.
    /// </summary>
    public Task<OkWrap> UpdateSupplierAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/suppliers/{id}", body, ct);
    /// <summary>
    /// Deletes the supplier by id.
    /// </summary>
    public Task<OkWrap> DeleteSupplierAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/suppliers/{id}", ct);

    // ==================== Account ====================
    public async Task<List<AccountItem>> ListAccountsAsync(CancellationToken ct = default)
    {
        // Unwraps the Accounts list from the wrapper.
        var r = await _api.GetAsync<AccountsWrap>("/api/v1/accounts", ct);
        return r.Accounts;
    }
    /// <summary>
    /// Creates an account from a caller-built body.
    /// </summary>
    public Task<OkWrap> CreateAccountAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/accounts", body, ct);
    /// <summary>
    /// Updates an account by id with a caller-built body.
    /// </summary>
    public Task<OkWrap> UpdateAccountAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/accounts/{id}", body, ct);
    /// <summary>
    /// Uses an HTTP DELETE even though the method is named for deactivating, so callers get the
    /// same acknowledgement either way.
    /// </summary>
    public Task<OkWrap> DeactivateAccountAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/accounts/{id}", ct);

    // ==================== Warehouse ====================
    public Task<OkWrap> CreateWarehouseAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/warehouses", body, ct);
    /// <summary>
    /// Updates a warehouse by id with a caller-built body.
    /// </summary>
    public Task<OkWrap> UpdateWarehouseAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/warehouses/{id}", body, ct);
    /// <summary>
    /// Deletes the warehouse by id.
    /// </summary>
    public Task<OkWrap> DeleteWarehouseAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/warehouses/{id}", ct);

    // ==================== Bán hàng ====================
    public Task<OkWrap> CreateSaleAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/sales", body, ct);
    /// <summary>
    /// All three filters are optional strings. An empty or null value leaves that parameter out of
    /// the query entirely.
    /// </summary>
    public async Task<List<SaleRow>> ListSalesAsync(string from = "", string to = "", string search = "", CancellationToken ct = default)
    {
        // Collects only the filters that were given, so the query string never has empty
        // parameters or stray separators.
        var q = new List<string>();
        if (!string.IsNullOrEmpty(from)) q.Add("from=" + Q(from));
        if (!string.IsNullOrEmpty(to)) q.Add("to=" + Q(to));
        if (!string.IsNullOrEmpty(search)) q.Add("search=" + Q(search));
        // Adds "?" only when at least one filter was added. For example, search "tea" alone gives
        // "/api/v1/sales?search=tea", and from plus to give "?from=…&to=…" in that fixed order.
        var path = "/api/v1/sales" + (q.Count > 0 ? "?" + string.Join("&", q) : "");
        var r = await _api.GetAsync<SalesWrap>(path, ct);
        return r.Sales;
    }
    public async Task<SaleDetail?> SaleDetailAsync(string id, CancellationToken ct = default)
    {
        // The Sale inside the wrapper is nullable, so an unknown id can give null rather than a
        // detail object.
        var r = await _api.GetAsync<SaleWrap>($"/api/v1/sales/{id}", ct);
        return r.Sale;
    }
    /// <summary>
    /// Posts a return against the sale id. Which lines and quantities are returned is entirely up
    /// to the caller's body.
    /// </summary>
    public Task<OkWrap> ReturnSaleAsync(string id, object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/sales/{id}/return", body, ct);

    // ==================== Nhập hàng ====================
    public Task<OkWrap> ImportStockAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/purchases/import-stock", body, ct);
    /// <summary>
    /// The limit is put straight into the query as an integer and defaults to 100.
    /// </summary>
    public async Task<List<PurchaseRow>> ListPurchasesAsync(int limit = 100, CancellationToken ct = default)
    {
        // Unwraps the Purchases list from the wrapper.
        var r = await _api.GetAsync<PurchasesWrap>($"/api/v1/purchases?limit={limit}", ct);
        return r.Purchases;
    }

    // ==================== Tiền ====================
    public Task<OkWrap> CollectCustomerDebtAsync(string customerId, string accountId, double amount, string method, string note, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/receivables/collect", new { customer_id = customerId, account_id = accountId, amount, method, note }, ct);
    /// <summary>
    /// Mirrors CollectCustomerDebtAsync on the payables side. It sends supplier_id and account_id
    /// with the amount, method and note, and amount is a double sent as is.
    /// </summary>
    public Task<OkWrap> PaySupplierDebtAsync(string supplierId, string accountId, double amount, string method, string note, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/payables/pay", new { supplier_id = supplierId, account_id = accountId, amount, method, note }, ct);
    /// <summary>
    /// Receivable and payable history share the HistoryWrap shape and differ only in the route.
    /// </summary>
    public async Task<List<PaymentHistoryRow>> ReceivableHistoryAsync(CancellationToken ct = default)
    {
        var r = await _api.GetAsync<HistoryWrap>("/api/v1/receivables/history", ct);
        return r.History;
    }
    /// <summary>
    /// Same shape as ReceivableHistoryAsync, read from the payables route.
    /// </summary>
    public async Task<List<PaymentHistoryRow>> PayableHistoryAsync(CancellationToken ct = default)
    {
        var r = await _api.GetAsync<HistoryWrap>("/api/v1/payables/history", ct);
        return r.History;
    }

    // ==================== Chi tiêu ====================
    public async Task<List<ExpenseRow>> ListExpensesAsync(CancellationToken ct = default)
    {
        // Unwraps the Expenses list from the wrapper.
        var r = await _api.GetAsync<ExpensesWrap>("/api/v1/expenses", ct);
        return r.Expenses;
    }
    /// <summary>
    /// Creates an expense from a caller-built body.
    /// </summary>
    public Task<OkWrap> CreateExpenseAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/expenses", body, ct);
    /// <summary>
    /// Updates an expense by id with a caller-built body.
    /// </summary>
    public Task<OkWrap> UpdateExpenseAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/expenses/{id}", body, ct);
    /// <summary>
    /// Deletes the expense by id.
    /// </summary>
    public Task<OkWrap> DeleteExpenseAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/expenses/{id}", ct);

    // ==================== Báo cáo ====================
    public async Task<List<SeriesPoint>> RevenueSeriesAsync(string period, string date, CancellationToken ct = default)
    {
        // Both period and date are required and escaped with Q. Unlike ListSalesAsync, empty
        // values are still sent as "period=&date=".
        var r = await _api.GetAsync<SeriesWrap>($"/api/v1/reports/revenue-series?period={Q(period)}&date={Q(date)}", ct);
        return r.Series;
    }
    public async Task<LifetimeStats> LifetimeStatsAsync(CancellationToken ct = default)
    {
        // Unwraps the Stats object, with no parameters to send.
        var r = await _api.GetAsync<StatsWrap>("/api/v1/reports/lifetime", ct);
        return r.Stats;
    }
    /// <summary>
    /// Returns the JSON payload untyped because the cash-flow report has no DTO here. The caller
    /// reads its fields by name.
    /// </summary>
    public Task<JsonElement> CashflowAsync(string period, string date, CancellationToken ct = default)
        => _api.GetAsync<JsonElement>($"/api/v1/reports/cashflow?period={Q(period)}&date={Q(date)}", ct);
    /// <summary>
    /// Untyped JSON with no filters. The whole report comes back as one element.
    /// </summary>
    public Task<JsonElement> CustomerDebtReportAsync(CancellationToken ct = default)
        => _api.GetAsync<JsonElement>("/api/v1/reports/customer-debts", ct);
    /// <summary>
    /// Same query shape as RevenueSeriesAsync, but the result stays untyped JSON.
    /// </summary>
    public Task<JsonElement> RevenueBreakdownAsync(string period, string date, CancellationToken ct = default)
        => _api.GetAsync<JsonElement>($"/api/v1/reports/revenue-breakdown?period={Q(period)}&date={Q(date)}", ct);

    // ==================== Bida — sàn, bàn, phiên ====================
    public async Task<List<BidaFloorItem>> BidaFloorAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<FloorWrap>("/api/v1/bida/floor", ct); return r.Floor; }
    /// <summary>
    /// Table definitions as opposed to the floor view, each unwrapped from its own wrapper.
    /// </summary>
    public async Task<List<BidaTable>> BidaTablesAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<BidaTablesWrap>("/api/v1/bida/tables", ct); return r.Tables; }
    /// <summary>
    /// The hourly rate is a double, and sort order is an integer that the caller picks.
    /// </summary>
    public Task<OkWrap> BidaCreateTableAsync(string name, string tableType, double hourlyRate, int sortOrder, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/bida/tables", new { name, table_type = tableType, hourly_rate = hourlyRate, sort_order = sortOrder }, ct);
    /// <summary>
    /// Sends the full set of table fields, so every value must be supplied even when only one
    /// changes.
    /// </summary>
    public Task<OkWrap> BidaUpdateTableAsync(string id, string name, string tableType, double hourlyRate, int sortOrder, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/bida/tables/{id}", new { name, table_type = tableType, hourly_rate = hourlyRate, sort_order = sortOrder }, ct);
    /// <summary>
    /// Deletes the table by id.
    /// </summary>
    public Task<OkWrap> BidaDeleteTableAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/bida/tables/{id}", ct);

    /// <summary>
    /// customerId defaults to null and is sent as such. startedAt defaults to an empty string,
    /// which is sent as "" rather than left out.
    /// </summary>
    public Task<OkWrap> BidaOpenSessionAsync(string tableId, string? customerId = null, string startedAt = "", CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/bida/sessions", new { table_id = tableId, customer_id = customerId, started_at = startedAt }, ct);
    /// <summary>
    /// Returns sessions filtered by optional status and opener, capped by limit.
    /// </summary>
    public async Task<List<BidaSession>> BidaSessionsAsync(string status = "", string openedBy = "", int limit = 100, CancellationToken ct = default)
    {
        // Limit is always the first parameter, so the query is never empty and the "?" below is
        // always valid. For example, status "x" gives "?limit=100&status=x".
        var parts = new List<string> { "limit=" + limit };
        if (!string.IsNullOrEmpty(status)) parts.Add("status=" + Q(status));
        if (!string.IsNullOrEmpty(openedBy)) parts.Add("opened_by=" + Q(openedBy));
        // Optional filters are joined after the limit with "&" in the order status then opened_by.
        var r = await _api.GetAsync<BidaSessionsWrap>("/api/v1/bida/sessions?" + string.Join("&", parts), ct);
        return r.Sessions;
    }
    /// <summary>
    /// Returns the whole nullable wrapper instead of unwrapping it, so callers get every field the
    /// session reply carries.
    /// </summary>
    public Task<BidaSessionWrap?> BidaSessionAsync(string id, CancellationToken ct = default)
        => _api.GetAsync<BidaSessionWrap?>($"/api/v1/bida/sessions/{id}", ct);
    /// <summary>
    /// Along with discount, paid amount, ghiNo, method, customer and note, it sends opened_at set
    /// to this machine's current local time with its offset, in round-trip "o" format, taken at the
    /// moment the call is built.
    /// </summary>
    public Task<OkWrap> BidaPaySessionAsync(string sessionId, double discount, double paid, bool ghiNo, string paymentMethod, string? customerId, string note, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/bida/sessions/{sessionId}/pay", new { discount_amount = discount, paid_amount = paid, ghi_no = ghiNo, payment_method = paymentMethod, customer_id = customerId, note, opened_at = DateTimeOffset.Now.ToString("o") }, ct);
    /// <summary>
    /// Moves the session to another table. Only the target table id goes in the body.
    /// </summary>
    public Task<OkWrap> BidaTransferSessionAsync(string sessionId, string targetTableId, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/bida/sessions/{sessionId}/transfer", new { target_table_id = targetTableId }, ct);
    /// <summary>
    /// Posts an empty JSON object, since the action is named by the route and needs no fields.
    /// </summary>
    public Task<OkWrap> BidaCancelSessionAsync(string sessionId, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/bida/sessions/{sessionId}/cancel", new { }, ct);

    /// <summary>
    /// Sends both the product id and a product name plus unit price, so the line keeps the name and
    /// price as the caller passes them.
    /// </summary>
    public Task<OkWrap> BidaAddOrderAsync(string sessionId, string productId, string productName, double quantity, double unitPrice, string note = "", CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/bida/sessions/{sessionId}/orders", new { product_id = productId, product_name = productName, quantity, unit_price = unitPrice, note }, ct);
    /// <summary>
    /// Orders are deleted by their own id, with no session id in the route.
    /// </summary>
    public Task<OkWrap> BidaDeleteOrderAsync(string orderId, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/bida/orders/{orderId}", ct);
    /// <summary>
    /// The receipt comes back as the raw response text, with no JSON parsing, ready for display or
    /// printing.
    /// </summary>
    public Task<string> BidaReceiptAsync(string sessionId, CancellationToken ct = default)
        => _api.GetRawAsync($"/api/v1/bida/sessions/{sessionId}/receipt", ct);

    /// <summary>
    /// An empty staffId leaves the filter out. Otherwise it is escaped and added as staff_id.
    /// </summary>
    public async Task<List<BidaActivityEvent>> BidaActivityAsync(string staffId = "", CancellationToken ct = default)
    {
        var path = "/api/v1/bida/activity" + (string.IsNullOrEmpty(staffId) ? "" : "?staff_id=" + Q(staffId));
        var r = await _api.GetAsync<BidaEventsWrap>(path, ct);
        return r.Events;
    }
    /// <summary>
    /// Returns the nullable wrapper as is, without picking a property.
    /// </summary>
    public Task<BidaDebtsWrap?> BidaCustomerDebtsAsync(CancellationToken ct = default)
        => _api.GetAsync<BidaDebtsWrap?>("/api/v1/bida/customer-debts", ct);

    /// <summary>
    /// Confirms a cash quick sale with a caller-built body.
    /// </summary>
    public Task<OkWrap> BidaConfirmCashRetailAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/bida/quick-sale/confirm-cash", body, ct);
    /// <summary>
    /// Unwraps the Sales list from the retail-sales wrapper.
    /// </summary>
    public async Task<List<BidaRetailSale>> BidaRetailSalesAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<BidaRetailSalesWrap>("/api/v1/bida/retail-sales", ct); return r.Sales; }

    /// <summary>
    /// Price slots belong to one table, so the table id is part of the route.
    /// </summary>
    public async Task<List<BidaPriceSlot>> BidaPriceSlotsAsync(string tableId, CancellationToken ct = default)
    { var r = await _api.GetAsync<BidaSlotsWrap>($"/api/v1/bida/tables/{tableId}/price-slots", ct); return r.Slots; }
    /// <summary>
    /// Every slot field is passed through as a plain number, with no checks here on the start and
    /// end values or the mask.
    /// </summary>
    public Task<OkWrap> BidaCreatePriceSlotAsync(string tableId, string slotName, int startMin, int endMin, double rate, int dayMask, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/bida/tables/{tableId}/price-slots", new { slot_name = slotName, start_min = startMin, end_min = endMin, rate, day_mask = dayMask }, ct);
    /// <summary>
    /// Slots are deleted by slot id alone, without the table id.
    /// </summary>
    public Task<OkWrap> BidaDeletePriceSlotAsync(string slotId, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/bida/price-slots/{slotId}", ct);
    /// <summary>
    /// Returned as untyped JSON for the caller to read.
    /// </summary>
    public Task<JsonElement> BidaGuideAsync(CancellationToken ct = default)
        => _api.GetAsync<JsonElement>("/api/v1/bida/guide", ct);

    // ==================== Restaurant — khu vực, bàn, menu ====================
    public async Task<List<RestaurantArea>> RAreasAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<AreasWrap>("/api/v1/restaurant/areas", ct); return r.Areas; }
    /// <summary>
    /// sortOrder becomes sort_order. The description is sent even when empty.
    /// </summary>
    public Task<OkWrap> RCreateAreaAsync(string name, string description, int sortOrder, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/restaurant/areas", new { name, description, sort_order = sortOrder }, ct);
    /// <summary>
    /// Full replacement of name, description and order for the area id.
    /// </summary>
    public Task<OkWrap> RUpdateAreaAsync(string id, string name, string description, int sortOrder, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/restaurant/areas/{id}", new { name, description, sort_order = sortOrder }, ct);
    /// <summary>
    /// Deletes the area by id.
    /// </summary>
    public Task<OkWrap> RDeleteAreaAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/restaurant/areas/{id}", ct);

    /// <summary>
    /// Unwraps the Tables list from the restaurant wrapper, which is separate from the billiard
    /// tables.
    /// </summary>
    public async Task<List<RestaurantTable>> RTablesAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<RTablesWrap>("/api/v1/restaurant/tables", ct); return r.Tables; }
    /// <summary>
    /// A blank areaId is sent as null through the helper below, so a table can be created without
    /// an area.
    /// </summary>
    public Task<OkWrap> RCreateTableAsync(string name, string areaId, int capacity, string note = "", CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/restaurant/tables", new { name, area_id = NullIfBlank(areaId), capacity, note }, ct);
    /// <summary>
    /// Uses the same null rule as create, so passing a blank areaId on update sends null for
    /// area_id.
    /// </summary>
    public Task<OkWrap> RUpdateTableAsync(string id, string name, string areaId, int capacity, string note = "", CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/restaurant/tables/{id}", new { name, area_id = NullIfBlank(areaId), capacity, note }, ct);
    /// <summary>
    /// Turns null, "" or whitespace into null and returns any other id unchanged. For example, "  "
    /// becomes null and "a1" stays "a1".
    /// </summary>
    private static string? NullIfBlank(string id) => string.IsNullOrWhiteSpace(id) ? null : id;
    /// <summary>
    /// Deletes the restaurant table by id.
    /// </summary>
    public Task<OkWrap> RDeleteTableAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/restaurant/tables/{id}", ct);

    /// <summary>
    /// Unwraps the Categories list for the menu.
    /// </summary>
    public async Task<List<MenuCategory>> RMenuCategoriesAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<MenuCategoriesWrap>("/api/v1/restaurant/menu/categories", ct); return r.Categories; }
    /// <summary>
    /// The icon string is sent as given, next to the name and sort order.
    /// </summary>
    public Task<OkWrap> RCreateMenuCategoryAsync(string name, string icon, int sortOrder, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/restaurant/menu/categories", new { name, icon, sort_order = sortOrder }, ct);
    /// <summary>
    /// Deletes a menu category by id.
    /// </summary>
    public Task<OkWrap> RDeleteMenuCategoryAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/restaurant/menu/categories/{id}", ct);

    /// <summary>
    /// An empty categoryId returns every item. Otherwise it is escaped and added as category_id.
    /// </summary>
    public async Task<List<MenuItem>> RMenuItemsAsync(string categoryId = "", CancellationToken ct = default)
    {
        var path = "/api/v1/restaurant/menu/items" + (string.IsNullOrEmpty(categoryId) ? "" : "?category_id=" + Q(categoryId));
        var r = await _api.GetAsync<MenuItemsWrap>(path, ct);
        return r.Items;
    }
    /// <summary>
    /// Creates a menu item from a caller-built body.
    /// </summary>
    public Task<OkWrap> RCreateMenuItemAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/restaurant/menu/items", body, ct);
    /// <summary>
    /// Updates a menu item by id with a caller-built body.
    /// </summary>
    public Task<OkWrap> RUpdateMenuItemAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/restaurant/menu/items/{id}", body, ct);
    /// <summary>
    /// Deletes the menu item by id.
    /// </summary>
    public Task<OkWrap> RDeleteMenuItemAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/restaurant/menu/items/{id}", ct);

    // ==================== Restaurant — phiên ăn, order, bill ====================
    public async Task<List<DiningSession>> RSessionsAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<DiningSessionsWrap>("/api/v1/restaurant/sessions", ct); return r.Sessions; }
    /// <summary>
    /// Opens a dining session on a table with the guest count and an optional note.
    /// </summary>
    public Task<OkWrap> ROpenSessionAsync(string tableId, int guestCount, string note = "", CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/restaurant/sessions", new { table_id = tableId, guest_count = guestCount, note }, ct);
    /// <summary>
    /// Empty body, since the route alone names the close action.
    /// </summary>
    public Task<OkWrap> RCloseSessionAsync(string sessionId, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/restaurant/sessions/{sessionId}/close", new { }, ct);

    /// <summary>
    /// Orders are read per session, and the session id is part of the route.
    /// </summary>
    public async Task<List<TableOrderItem>> RSessionOrdersAsync(string sessionId, CancellationToken ct = default)
    { var r = await _api.GetAsync<OrdersWrap>($"/api/v1/restaurant/sessions/{sessionId}/orders", ct); return r.Orders; }
    /// <summary>
    /// The order lines come from the caller's body, which is posted under the session.
    /// </summary>
    public Task<OkWrap> RCreateOrderAsync(string sessionId, object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/restaurant/sessions/{sessionId}/orders", body, ct);
    /// <summary>
    /// Posts the caller's bill options to the session's bill route. The reply is only the
    /// acknowledgement, so a caller that needs the bill must fetch it with RBillsAsync or
    /// RBillAsync.
    /// </summary>
    public Task<OkWrap> RGenerateBillAsync(string sessionId, object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/restaurant/sessions/{sessionId}/bill", body, ct);
    /// <summary>
    /// Only the target table id is sent. The session id in the route says which session moves.
    /// </summary>
    public Task<OkWrap> RMoveTableAsync(string sessionId, string targetTableId, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/restaurant/sessions/{sessionId}/move-table", new { target_table_id = targetTableId }, ct);

    /// <summary>
    /// Unwraps the kitchen list from the Items property.
    /// </summary>
    public async Task<List<KdsItem>> RKdsAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<KdsWrap>("/api/v1/restaurant/kds", ct); return r.Items; }
    /// <summary>
    /// Status changes apply to a single order item by its id, not to a whole order.
    /// </summary>
    public Task<OkWrap> RUpdateOrderItemStatusAsync(string itemId, string status, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/restaurant/order-items/{itemId}/status", new { status }, ct);

    /// <summary>
    /// Unwraps the Bills list from the wrapper.
    /// </summary>
    public async Task<List<RestaurantBill>> RBillsAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<BillsWrap>("/api/v1/restaurant/bills", ct); return r.Bills; }
    /// <summary>
    /// Returns the nullable wrapper as is for one bill.
    /// </summary>
    public Task<BillWrap?> RBillAsync(string id, CancellationToken ct = default)
        => _api.GetAsync<BillWrap?>($"/api/v1/restaurant/bills/{id}", ct);
    /// <summary>
    /// Sends the payment method and the amount received. Any change due is not worked out here.
    /// </summary>
    public Task<OkWrap> RPayBillAsync(string billId, string method, double received, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/restaurant/bills/{billId}/pay", new { payment_method = method, received_amount = received }, ct);
    /// <summary>
    /// Raw text body, as with the other receipt calls.
    /// </summary>
    public Task<string> RReceiptAsync(string billId, CancellationToken ct = default)
        => _api.GetRawAsync($"/api/v1/restaurant/bills/{billId}/receipt", ct);

    /// <summary>
    /// Loads pharmacy lookup data in one call.
    /// </summary>
    public async Task<PharmacyReference> PReferenceAsync(CancellationToken ct = default)
    {
        var r = await _api.GetAsync<PharmacyRefWrap>("/api/v1/pharmacy/reference", ct);
        // Builds one flat PharmacyReference from two levels of the reply: five lists come from the
        // nested Reference, while Drugs and Settings are top-level fields of the wrapper.
        return new PharmacyReference { Customers = r.Reference.Customers, Suppliers = r.Reference.Suppliers, Accounts = r.Reference.Accounts, Warehouses = r.Reference.Warehouses, Categories = r.Reference.Categories, Drugs = r.Drugs, Settings = r.Settings };
    }
    /// <summary>
    /// Untyped JSON for the pharmacy dashboard.
    /// </summary>
    public Task<JsonElement> PDashboardAsync(CancellationToken ct = default)
        => _api.GetAsync<JsonElement>("/api/v1/pharmacy/dashboard", ct);
    /// <summary>
    /// Returns the drug list, optionally filtered by search text.
    /// </summary>
    public async Task<List<DrugListItem>> PDrugsAsync(string search = "", CancellationToken ct = default)
    {
        // The search text is sent under the key q, escaped with Q, and left out when empty.
        var path = "/api/v1/pharmacy/drugs" + (string.IsNullOrEmpty(search) ? "" : "?q=" + Q(search));
        var r = await _api.GetAsync<DrugsWrap>(path, ct);
        return r.Drugs;
    }
    /// <summary>
    /// A single POST route for saving a drug, with the body built by the caller.
    /// </summary>
    public Task<OkWrap> PSaveDrugAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/pharmacy/drugs", body, ct);
    /// <summary>
    /// Deletes a drug by id.
    /// </summary>
    public Task<OkWrap> PDeleteDrugAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/pharmacy/drugs/{id}", ct);
    /// <summary>
    /// An empty productId lists batches of every product. Otherwise it filters by product_id.
    /// </summary>
    public async Task<List<DrugBatch>> PBatchesAsync(string productId = "", CancellationToken ct = default)
    {
        var path = "/api/v1/pharmacy/batches" + (string.IsNullOrEmpty(productId) ? "" : "?product_id=" + Q(productId));
        var r = await _api.GetAsync<BatchesWrap>(path, ct);
        return r.Batches;
    }
    /// <summary>
    /// Same BatchesWrap shape as PBatchesAsync, read from a fixed route with no filters.
    /// </summary>
    public async Task<List<DrugBatch>> PExpiringBatchesAsync(CancellationToken ct = default)
    {
        var r = await _api.GetAsync<BatchesWrap>("/api/v1/pharmacy/batches/expiring", ct);
        return r.Batches;
    }
    /// <summary>
    /// Sends the quantity to dispose and the reason for one batch id.
    /// </summary>
    public Task<OkWrap> PDisposeBatchAsync(string batchId, double qty, string reason, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/pharmacy/batches/{batchId}/dispose", new { quantity = qty, reason }, ct);
    /// <summary>
    /// Sends the counted quantity as actual_qty. The difference from stock on record is not worked
    /// out here.
    /// </summary>
    public Task<OkWrap> PStockTakeAsync(string batchId, double actualQty, string note, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/pharmacy/batches/{batchId}/stocktake", new { actual_qty = actualQty, note }, ct);
    /// <summary>
    /// Creates a pharmacy sale from a caller-built body.
    /// </summary>
    public Task<OkWrap> PCreateSaleAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/pharmacy/sales", body, ct);
    /// <summary>
    /// Returns pharmacy sales, optionally limited by from and to.
    /// </summary>
    public async Task<List<PharmacySaleRow>> PSalesAsync(string from = "", string to = "", CancellationToken ct = default)
    {
        var q = new List<string>();
        if (!string.IsNullOrEmpty(from)) q.Add("from=" + Q(from));
        if (!string.IsNullOrEmpty(to)) q.Add("to=" + Q(to));
        // Same optional query building as ListSalesAsync, but with only from and to, and no
        // search.
        var path = "/api/v1/pharmacy/sales" + (q.Count > 0 ? "?" + string.Join("&", q) : "");
        var r = await _api.GetAsync<PharmacySalesWrap>(path, ct);
        return r.Sales;
    }
    /// <summary>
    /// Posts a return against the pharmacy sale id with a caller-built body.
    /// </summary>
    public Task<OkWrap> PReturnSaleAsync(string id, object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/pharmacy/sales/{id}/return", body, ct);
    /// <summary>
    /// Raw receipt text for a pharmacy sale.
    /// </summary>
    public Task<string> PReceiptAsync(string saleId, CancellationToken ct = default)
        => _api.GetRawAsync($"/api/v1/pharmacy/sales/{saleId}/receipt", ct);
    /// <summary>
    /// The date string is escaped and always sent, and the report stays untyped JSON.
    /// </summary>
    public Task<JsonElement> PShiftReportAsync(string date, CancellationToken ct = default)
        => _api.GetAsync<JsonElement>($"/api/v1/pharmacy/shift-report?date={Q(date)}", ct);
    /// <summary>
    /// Untyped JSON with no filters.
    /// </summary>
    public Task<JsonElement> PPrescriptionsAsync(CancellationToken ct = default)
        => _api.GetAsync<JsonElement>("/api/v1/pharmacy/prescriptions", ct);
    /// <summary>
    /// Both bounds are always added, so empty strings go out as "from=&amp;to=" instead of being
    /// left out.
    /// </summary>
    public Task<JsonElement> PControlledRegisterAsync(string from, string to, CancellationToken ct = default)
        => _api.GetAsync<JsonElement>($"/api/v1/pharmacy/controlled-register?from={Q(from)}&to={Q(to)}", ct);
    /// <summary>
    /// Reads the sync queue as untyped JSON.
    /// </summary>
    public Task<JsonElement> PSyncQueueAsync(CancellationToken ct = default)
        => _api.GetAsync<JsonElement>("/api/v1/pharmacy/sync", ct);
    /// <summary>
    /// Posts an empty object to start a sync run. The reply is only the acknowledgement, so the
    /// queue must be read again to see the effect.
    /// </summary>
    public Task<OkWrap> PSyncNowAsync(CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/pharmacy/sync/run", new { }, ct);
    /// <summary>
    /// Settings are read as untyped JSON but written back below from a caller-built body.
    /// </summary>
    public Task<JsonElement> PSettingsAsync(CancellationToken ct = default)
        => _api.GetAsync<JsonElement>("/api/v1/pharmacy/settings", ct);
    /// <summary>
    /// Writes the pharmacy settings from a caller-built body.
    /// </summary>
    public Task<OkWrap> PUpdateSettingsAsync(object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>("/api/v1/pharmacy/settings", body, ct);
    /// <summary>
    /// Uses its own pharmacy route, apart from the retail ImportStockAsync.
    /// </summary>
    public Task<OkWrap> PImportStockAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/pharmacy/import", body, ct);

    // Kho & Thuế — Phiếu trả hàng nhập & Kiểm kê kho
    public async Task<List<PurchaseReturn>> PurchaseReturnsAsync(CancellationToken ct = default)
    {
        // Unwraps the Returns list from the wrapper.
        var r = await _api.GetAsync<ReturnsWrap>("/api/v1/warehouse/returns", ct);
        return r.Returns;
    }
    /// <summary>
    /// Returns the nullable Return from a single-item wrapper.
    /// </summary>
    public async Task<PurchaseReturn?> PurchaseReturnAsync(string id, CancellationToken ct = default)
    {
        var r = await _api.GetAsync<ReturnWrap>($"/api/v1/warehouse/returns/{id}", ct);
        return r.Return;
    }
    /// <summary>
    /// Unlike most writes it returns the full ReturnWrap, so the caller gets the created return
    /// back. supplierId may be null, and items is serialized exactly as the caller built it.
    /// </summary>
    public Task<ReturnWrap> CreatePurchaseReturnAsync(string? supplierId, string warehouseId, string notes, object items, CancellationToken ct = default)
        => _api.PostAsync<ReturnWrap>("/api/v1/warehouse/returns", new { supplier_id = supplierId, warehouse_id = warehouseId, notes, items }, ct);
    /// <summary>
    /// Cancels by sending a DELETE on the return's route.
    /// </summary>
    public Task<OkWrap> CancelPurchaseReturnAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/warehouse/returns/{id}", ct);

    /// <summary>
    /// Unwraps the StockChecks list from the wrapper.
    /// </summary>
    public async Task<List<StockCheck>> StockChecksAsync(CancellationToken ct = default)
    {
        var r = await _api.GetAsync<StockChecksWrap>("/api/v1/warehouse/stock-checks", ct);
        return r.StockChecks;
    }
    /// <summary>
    /// Returns the nullable StockCheck for one id.
    /// </summary>
    public async Task<StockCheck?> StockCheckAsync(string id, CancellationToken ct = default)
    {
        var r = await _api.GetAsync<StockCheckWrap>($"/api/v1/warehouse/stock-checks/{id}", ct);
        return r.StockCheck;
    }
    /// <summary>
    /// Step one of a count: the returned StockCheck supplies the check id that the item updates and
    /// the confirm call below need in their routes.
    /// </summary>
    public async Task<StockCheck?> CreateStockCheckAsync(string warehouseId, string notes, CancellationToken ct = default)
    {
        var r = await _api.PostAsync<StockCheckWrap>("/api/v1/warehouse/stock-checks", new { warehouse_id = warehouseId, notes }, ct);
        return r.StockCheck;
    }
    /// <summary>
    /// Sets the counted quantity for one product within one check, with both ids in the route. Call
    /// it once per product before confirming.
    /// </summary>
    public Task<OkWrap> UpdateStockCheckItemAsync(string checkId, string productId, double actualQty, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/warehouse/stock-checks/{checkId}/items/{productId}", new { actual_qty = actualQty }, ct);
    /// <summary>
    /// Empty-body confirm, posted after the item counts are entered.
    /// </summary>
    public Task<OkWrap> ConfirmStockCheckAsync(string checkId, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/warehouse/stock-checks/{checkId}/confirm", new { }, ct);

    // HR + Payroll
    public async Task<List<Employee>> EmployeesAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<EmployeesWrap>("/api/v1/hr/employees", ct); return r.Employees; }
    /// <summary>
    /// Creates an employee from a caller-built body.
    /// </summary>
    public Task<OkWrap> CreateEmployeeAsync(object body, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/hr/employees", body, ct);
    /// <summary>
    /// Updates an employee by id with a caller-built body.
    /// </summary>
    public Task<OkWrap> UpdateEmployeeAsync(string id, object body, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>($"/api/v1/hr/employees/{id}", body, ct);
    /// <summary>
    /// Deletes the employee by id.
    /// </summary>
    public Task<OkWrap> DeleteEmployeeAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/hr/employees/{id}", ct);

    /// <summary>
    /// Unwraps the Shifts list from the wrapper.
    /// </summary>
    public async Task<List<WorkShift>> ShiftsAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<ShiftsWrap>("/api/v1/hr/shifts", ct); return r.Shifts; }
    /// <summary>
    /// Start and end times are sent as the strings given, with no parsing or format check here.
    /// </summary>
    public Task<OkWrap> CreateShiftAsync(string name, string startTime, string endTime, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/hr/shifts", new { name, start_time = startTime, end_time = endTime }, ct);
    /// <summary>
    /// Deletes a shift by id.
    /// </summary>
    public Task<OkWrap> DeleteShiftAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync<OkWrap>($"/api/v1/hr/shifts/{id}", ct);

    /// <summary>
    /// Month and year are sent as plain integers in the query, so the range of valid values is
    /// whatever the caller passes.
    /// </summary>
    public async Task<List<ShiftAssignment>> ScheduleAsync(int month, int year, CancellationToken ct = default)
    { var r = await _api.GetAsync<AssignmentsWrap>($"/api/v1/hr/schedule?month={month}&year={year}", ct); return r.Assignments; }
    /// <summary>
    /// A PUT with no id in the route. The employee, shift and work date in the body are all the
    /// endpoint gets to place the assignment.
    /// </summary>
    public Task<OkWrap> UpsertAssignmentAsync(string employeeId, string shiftId, string workDate, CancellationToken ct = default)
        => _api.PutAsync<OkWrap>("/api/v1/hr/schedule", new { employee_id = employeeId, shift_id = shiftId, work_date = workDate }, ct);

    /// <summary>
    /// Unwraps the Periods list from the wrapper.
    /// </summary>
    public async Task<List<PayrollPeriod>> PayrollPeriodsAsync(CancellationToken ct = default)
    { var r = await _api.GetAsync<PayrollPeriodsWrap>("/api/v1/hr/payroll", ct); return r.Periods; }
    /// <summary>
    /// Creates a payroll period from month and year alone.
    /// </summary>
    public Task<OkWrap> CreatePayrollPeriodAsync(int month, int year, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>("/api/v1/hr/payroll", new { month, year }, ct);
    /// <summary>
    /// Items are read per period id, from the period's own route.
    /// </summary>
    public async Task<List<PayrollItem>> PayrollItemsAsync(string periodId, CancellationToken ct = default)
    { var r = await _api.GetAsync<PayrollItemsWrap>($"/api/v1/hr/payroll/{periodId}/items", ct); return r.Items; }
    /// <summary>
    /// Empty-body recalculation for one period. The reply is only the acknowledgement, so call
    /// PayrollItemsAsync again to see the new figures.
    /// </summary>
    public Task<OkWrap> RecalcPayrollAsync(string periodId, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/hr/payroll/{periodId}/recalc", new { }, ct);
    /// <summary>
    /// Empty-body confirm for the period, sent on its own route.
    /// </summary>
    public Task<OkWrap> ConfirmPayrollAsync(string periodId, CancellationToken ct = default)
        => _api.PostAsync<OkWrap>($"/api/v1/hr/payroll/{periodId}/confirm", new { }, ct);
}
