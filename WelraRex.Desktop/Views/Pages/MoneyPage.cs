/*
 * Builds the money page: balance tiles on top and five tabs for cash/bank accounts and warehouses,
 * customer debt collection, supplier debt payment, expenses and payment history. FetchAsync loads
 * reference data, expenses and the two payment histories into private fields, and Build draws
 * every tab from those fields. Each action opens a dialog whose submit callback checks the input
 * and calls the API, returning an error message or null. Only a confirmed dialog leads to
 * RefreshAsync(true) and a notice, so the shown totals follow the server after every change.
 */
using Avalonia.Controls;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Thu chi / Công nợ: sổ quỹ (tài khoản + kho), thu nợ khách, trả nợ nhà
/// cung cấp, chi phí và lịch sử thanh toán.
/// </summary>
public sealed class MoneyPage : PageBase
{
    /// <summary>
    /// Holds accounts, warehouses, customers and suppliers from the reference call. It starts as an
    /// empty object, so Build can run before any fetch and show zero totals and empty tables.
    /// </summary>
    private ReferenceData _ref = new();
    /// <summary>
    /// Expense slips and the two payment histories start as empty lists. FetchAsync replaces them,
    /// falling back to new empty lists when a call fails.
    /// </summary>
    private List<ExpenseRow> _expenses = new();
    private List<PaymentHistoryRow> _collectHistory = new();
    private List<PaymentHistoryRow> _payHistory = new();

    public MoneyPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Thu chi / Công nợ";
    protected override string PageSubtitle => "Quỹ tiền, kho hàng, thu nợ khách, trả nợ nhà cung cấp và chi phí";
    protected override Control[] HeaderActions() => new[] { RefreshButton() };

    /// <summary>
    /// The four calls run one after another. The reference call is not wrapped, so its failure
    /// leaves FetchAsync with an exception. The other three are wrapped, so a failure there only
    /// leaves that list empty.
    /// </summary>
    protected override async Task FetchAsync(CancellationToken ct)
    {
        _ref = await Api.ReferenceAsync(ct);
        _expenses = await SafeAsync(() => Api.ListExpensesAsync(ct), new List<ExpenseRow>());
        _collectHistory = await SafeAsync(() => Api.ReceivableHistoryAsync(ct), new List<PaymentHistoryRow>());
        _payHistory = await SafeAsync(() => Api.PayableHistoryAsync(ct), new List<PaymentHistoryRow>());
    }

    /// <summary>
    /// Runs the call and turns any exception, cancellation included, into the given fallback value.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); } catch { return fallback; }
    }

    /// <summary>
    /// Reads only the fields FetchAsync fills and builds all five tabs at once, whichever tab the
    /// user opens.
    /// </summary>
    protected override Control Build()
    {
        // Tile totals add up every listed item. For example, account balances of 1,000,000 and
        // 500,000 show as 1,500,000 with a count of 2. The receivable and payable tiles add all
        // balances, while the debt tabs list only balances above zero.
        var stats = UI.Row(20, new Control[]
        {
            UI.StatTile("Tồn quỹ", Fmt.Money(_ref.Accounts.Sum(a => a.CurrentBalance)),
                $"{_ref.Accounts.Count} tài khoản", accent: UI.Brand),
            UI.StatTile("Phải thu khách", Fmt.Money(_ref.Customers.Sum(c => c.ReceivableBalance)), null, accent: UI.Warning),
            UI.StatTile("Phải trả NCC", Fmt.Money(_ref.Suppliers.Sum(s => s.PayableBalance)), null, accent: UI.Danger),
            UI.StatTile("Chi phí đã ghi", Fmt.Money(_expenses.Sum(e => e.Total)), $"{_expenses.Count} phiếu")
        });

        var tabs = new TabControl
        {
            Items =
            {
                new TabItem { Header = "Tài khoản & kho", Content = UI.Scroll(AccountsTab(), 16) },
                new TabItem { Header = "Thu nợ khách", Content = UI.Scroll(CollectTab(), 16) },
                new TabItem { Header = "Trả nợ NCC", Content = UI.Scroll(PayTab(), 16) },
                new TabItem { Header = "Chi phí", Content = UI.Scroll(ExpenseTab(), 16) },
                new TabItem { Header = "Lịch sử thanh toán", Content = UI.Scroll(HistoryTab(), 16) }
            }
        };

        tabs.MinHeight = 520;
        return UI.Scroll(UI.Col(16, stats, tabs), 20);
    }

    // ---------- Sổ quỹ: tài khoản & kho ----------
    private Control AccountsTab()
    {
        // An empty account list shows a placeholder in place of the grid. The type column maps the
        // codes cash, bank and ewallet to labels and shows any other code as it stands. The
        // deactivate button appears only when Session.CanManage is true, while Edit is always
        // shown.
        var accounts = _ref.Accounts.Count == 0
            ? UI.Empty("Chưa có tài khoản quỹ", "Tạo tài khoản tiền mặt hoặc ngân hàng để ghi nhận dòng tiền.", "wallet")
            : UI.Table(_ref.Accounts, new DataGridColumn[]
            {
                UI.Column("Tên tài khoản", "Name", 2, true),
                UI.TemplateColumn<AccountItem>("Loại", a => UI.Text(
                    a.Type switch { "cash" => "Tiền mặt", "bank" => "Ngân hàng", "ewallet" => "Ví điện tử", _ => a.Type }, 12), 130),
                UI.MoneyColumn<AccountItem>("Số dư", a => a.CurrentBalance, width: 160, accent: UI.Brand),
                UI.TemplateColumn<AccountItem>("", a => UI.Row(4,
                    UI.Button("Sửa", () => EditAccountAsync(a), "link"),
                    UI.ButtonIf(Session.CanManage, "Ngừng dùng", () => DeactivateAccountAsync(a), "link")), width: 150)
            });

        // Same pattern for warehouses: a placeholder when none exist, a badge only on the default
        // warehouse (an empty panel on the others), and Delete only for managers.
        var warehouses = _ref.Warehouses.Count == 0
            ? UI.Empty("Chưa có kho hàng", "Tạo kho để nhập và xuất hàng.", "box")
            : UI.Table(_ref.Warehouses, new DataGridColumn[]
            {
                UI.Column("Mã kho", "Code", width: 110),
                UI.Column("Tên kho", "Name", 2, true),
                UI.Column("Địa chỉ", "Address", 2, true),
                UI.TemplateColumn<WarehouseItem>("Mặc định", w => w.IsDefault
                    ? UI.Badge("Mặc định", UI.SuccessSoft, UI.Success) : new Panel(), 110),
                UI.TemplateColumn<WarehouseItem>("", w => UI.Row(4,
                    UI.Button("Sửa", () => EditWarehouseAsync(w), "link"),
                    UI.ButtonIf(Session.CanManage, "Xoá", () => DeleteWarehouseAsync(w), "link")), width: 110)
            });

        // The add buttons in both card headers also depend on Session.CanManage. They call the
        // edit dialogs with null, which puts those dialogs into create mode.
        return UI.Col(16,
            UI.Card(UI.Col(12,
                UI.Row(10, UI.Heading("Tài khoản quỹ"), UI.Spacer(),
                    UI.ButtonIf(Session.CanManage, "+ Thêm tài khoản", () => EditAccountAsync(null), "primary")),
                accounts), 16),
            UI.Card(UI.Col(12,
                UI.Row(10, UI.Heading("Kho hàng"), UI.Spacer(),
                    UI.ButtonIf(Session.CanManage, "+ Thêm kho", () => EditWarehouseAsync(null), "primary")),
                warehouses), 16));
    }

    /// <summary>
    /// Handles both create (a is null) and edit. The form controls are captured by the submit
    /// callback below, which reads their final values when the user confirms.
    /// </summary>
    private async Task EditAccountAsync(AccountItem? a)
    {
        bool isNew = a == null;
        TextBox name = UI.Input("Tên tài khoản", a?.Name ?? "");
        // Maps the stored type code to its label. Any other code, or a new account, starts on the
        // cash label.
        var type = UI.Combo(new[] { "Tiền mặt", "Ngân hàng", "Ví điện tử" },
            a?.Type switch { "bank" => "Ngân hàng", "ewallet" => "Ví điện tử", _ => "Tiền mặt" }, 200);
        TextBox opening = UI.MoneyBox(a?.OpeningBalance ?? 0, 180);
        TextBox bankName = UI.Input("Tên ngân hàng", a?.BankName ?? "");
        TextBox bankNo = UI.Input("Số tài khoản", a?.BankAccountNo ?? "");
        var isDefault = new CheckBox { Content = "Đặt làm tài khoản mặc định", IsChecked = a?.IsDefault ?? false };

        // The opening-balance field is shown only when creating. An edit shows an empty panel in
        // its place, so the opening balance cannot be changed there.
        StackPanel body = UI.Col(12,
            UI.Field("Tên tài khoản *", name),
            UI.FormRow(UI.Field("Loại", type), isNew ? UI.Field("Số dư đầu kỳ", opening) : new Panel()),
            UI.FormRow(UI.Field("Ngân hàng", bankName), UI.Field("Số tài khoản", bankNo)),
            isDefault);

        bool ok = await Dialog.FormAsync(Owner, isNew ? "Thêm tài khoản quỹ" : "Sửa tài khoản", body,
            "Lưu", 560, async () =>
            {
                // Returning a string rejects the entry with that message. Returning null means the
                // save succeeded.
                string n = (name.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(n)) return "Vui lòng nhập tên tài khoản.";
                // Turns the chosen label back into the API type code, with cash as the fallback
                // for no selection.
                string t = (type.SelectedItem as string) switch
                {
                    "Ngân hàng" => "bank", "Ví điện tử" => "ewallet", _ => "cash"
                };
                // An edit sends the account's existing opening balance unchanged, because the box
                // is hidden and its text is ignored.
                double openBal = isNew ? UI.ParseMoney(opening.Text) : a?.OpeningBalance ?? 0;
                var payload = new
                {
                    name = n, type = t, opening_balance = openBal,
                    bank_name = (bankName.Text ?? "").Trim(), bank_account_no = (bankNo.Text ?? "").Trim(),
                    is_default = isDefault.IsChecked ?? false
                };
                try
                {
                    // a! holds here because isNew is false only when a was given. An
                    // ApiException's message is returned as the error, and other exceptions are
                    // not caught.
                    if (isNew) await Api.CreateAccountAsync(payload);
                    else await Api.UpdateAccountAsync(a!.Id, payload);
                    return null;
                }
                catch (ApiException ex) { return ex.Message; }
            });
        // Refreshes and notifies only when the dialog reports success.
        if (!ok) return;
        await RefreshAsync(true);
        Notify(isNew ? "Đã thêm tài khoản quỹ." : "Đã lưu tài khoản quỹ.");
    }

    /// <summary>
    /// Asks for confirmation first and does nothing if the user declines. The call, success message
    /// and refresh flag are passed on to RunAsync.
    /// </summary>
    private async Task DeactivateAccountAsync(AccountItem a)
    {
        bool yes = await Dialog.ConfirmAsync(Owner, "Ngừng sử dụng tài khoản",
            $"Tài khoản “{a.Name}” sẽ không còn hiện trong các form thu chi. Lịch sử giao dịch vẫn được giữ.",
            "Ngừng dùng", "danger");
        if (!yes) return;
        await RunAsync(() => Api.DeactivateAccountAsync(a.Id), "Đã ngừng sử dụng tài khoản.", true);
    }

    /// <summary>
    /// Same flow as the account dialog. Only the name is required, and code and address are sent
    /// trimmed, possibly empty.
    /// </summary>
    private async Task EditWarehouseAsync(WarehouseItem? w)
    {
        bool isNew = w == null;
        TextBox code = UI.Input("Mã kho", w?.Code ?? "");
        TextBox name = UI.Input("Tên kho", w?.Name ?? "");
        TextBox address = UI.Input("Địa chỉ", w?.Address ?? "");
        var isDefault = new CheckBox { Content = "Đặt làm kho mặc định", IsChecked = w?.IsDefault ?? false };

        StackPanel body = UI.Col(12,
            UI.FormRow(UI.Field("Mã kho", code), UI.Field("Tên kho *", name)),
            UI.Field("Địa chỉ", address),
            isDefault);

        bool ok = await Dialog.FormAsync(Owner, isNew ? "Thêm kho hàng" : "Sửa kho hàng", body,
            "Lưu", 520, async () =>
            {
                string n = (name.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(n)) return "Vui lòng nhập tên kho.";
                var payload = new
                {
                    code = (code.Text ?? "").Trim(), name = n, address = (address.Text ?? "").Trim(),
                    is_default = isDefault.IsChecked ?? false
                };
                try
                {
                    // w! holds because an edit always has a warehouse.
                    if (isNew) await Api.CreateWarehouseAsync(payload);
                    else await Api.UpdateWarehouseAsync(w!.Id, payload);
                    return null;
                }
                catch (ApiException ex) { return ex.Message; }
            });
        if (!ok) return;
        await RefreshAsync(true);
        Notify(isNew ? "Đã thêm kho hàng." : "Đã lưu kho hàng.");
    }

    /// <summary>
    /// Confirms with the warehouse name before the delete call, and does nothing if the user
    /// declines.
    /// </summary>
    private async Task DeleteWarehouseAsync(WarehouseItem w)
    {
        bool yes = await Dialog.ConfirmDeleteAsync(Owner, $"kho “{w.Name}”");
        if (!yes) return;
        await RunAsync(() => Api.DeleteWarehouseAsync(w.Id), "Đã xoá kho.", true);
    }

    // ---------- Thu nợ khách ----------
    private Control CollectTab()
    {
        // Keeps only customers who owe more than zero, largest debt first. Debts of 300, 0 and 900
        // list as 900 then 300. If none remain, a placeholder card is shown and no grid is built.
        var rows = _ref.Customers.Where(c => c.ReceivableBalance > 0)
            .OrderByDescending(c => c.ReceivableBalance)
            .ToList();

        if (rows.Count == 0)
            return UI.Card(UI.Empty("Không có khách nào đang nợ",
                "Công nợ phát sinh khi bán hàng chưa thu đủ tiền.", "success"), 16);

        var grid = UI.Table(rows, new DataGridColumn[]
        {
            UI.Column("Khách hàng", "Name", 2, true),
            UI.Column("Điện thoại", "Phone", width: 140),
            UI.MoneyColumn<CustomerItem>("Hạn mức", c => c.CreditLimit, width: 140),
            UI.MoneyColumn<CustomerItem>("Đang nợ", c => c.ReceivableBalance, width: 150, accent: UI.Warning),
            UI.TemplateColumn<CustomerItem>("", c => UI.Button("Thu nợ", () => CollectAsync(c), "primary", compact: true),
                width: 110)
        });
        // The header total adds only these filtered rows, so it can differ from the top tile when
        // some balances are zero or negative.
        grid.MinHeight = 380;

        return UI.Card(UI.Col(12,
            UI.Row(10, UI.Heading("Khách hàng đang nợ"), UI.Spacer(),
                UI.Text("Tổng: " + Fmt.Money(rows.Sum(c => c.ReceivableBalance)), 13, Avalonia.Media.FontWeight.Bold, UI.Warning)),
            grid), 16);
    }

    private async Task CollectAsync(CustomerItem c)
    {
        // The amount starts at the full debt, so confirming without editing collects everything
        // owed.
        TextBox amount = UI.MoneyBox(c.ReceivableBalance, 200);
        // The default account is preselected, otherwise the first account. With no accounts,
        // nothing is selected and the check below stops the submit.
        ComboBox acc = UI.Combo(_ref.Accounts, _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault(), 240);
        ComboBox method = UI.Combo(new[] { "Tiền mặt", "Chuyển khoản" }, "Tiền mặt", 200);
        TextBox note = UI.Input("Ghi chú");

        StackPanel body = UI.Col(12,
            SalesHistoryPage.Row("Khách hàng", c.Name),
            SalesHistoryPage.Row("Đang nợ", Fmt.Money(c.ReceivableBalance), UI.Warning),
            UI.Divider(),
            UI.Field("Số tiền thu *", amount),
            UI.FormRow(UI.Field("Tài khoản nhận", acc), UI.Field("Hình thức", method)),
            UI.Field("Ghi chú", note));

        bool ok = await Dialog.FormAsync(Owner, "Thu nợ khách hàng", body, "Xác nhận thu", 520, async () =>
        {
            // With a debt of 2,000,000: 0 is rejected, 2,500,000 is rejected as above the debt,
            // and 1,500,000 passes. The check uses the balance loaded at fetch time.
            double v = UI.ParseMoney(amount.Text);
            if (v <= 0) return "Số tiền thu phải lớn hơn 0.";
            if (v > c.ReceivableBalance) return "Số tiền thu không được lớn hơn số đang nợ.";
            // The pattern match also covers an empty list or no selection, giving the prompt to
            // choose an account.
            if (acc.SelectedItem is not AccountItem account) return "Vui lòng chọn tài khoản nhận tiền.";
            try
            {
                // The method label is turned into its code by Fmt.MethodCode, and the note is
                // trimmed.
                await Api.CollectCustomerDebtAsync(c.Id, account.Id, v,
                    Fmt.MethodCode(method.SelectedItem as string), (note.Text ?? "").Trim());
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        });
        // The success path refreshes the data so the debt list and totals show the reduced
        // balance.
        if (ok) { await RefreshAsync(true); Notify("Đã ghi nhận khoản thu nợ."); }
    }

    // ---------- Trả nợ nhà cung cấp ----------
    private Control PayTab()
    {
        // Mirrors the customer tab for supplier payables: only positive balances, largest first,
        // with a placeholder when none remain.
        var rows = _ref.Suppliers.Where(s => s.PayableBalance > 0)
            .OrderByDescending(s => s.PayableBalance)
            .ToList();

        if (rows.Count == 0)
            return UI.Card(UI.Empty("Không nợ nhà cung cấp nào",
                "Công nợ phát sinh khi nhập hàng chưa trả đủ tiền.", "success"), 16);

        var grid = UI.Table(rows, new DataGridColumn[]
        {
            UI.Column("Nhà cung cấp", "Name", 2, true),
            UI.Column("Điện thoại", "Phone", width: 140),
            UI.MoneyColumn<SupplierItem>("Đang nợ họ", s => s.PayableBalance, width: 160, accent: UI.Danger),
            UI.TemplateColumn<SupplierItem>("", s => UI.Button("Trả nợ", () => PayAsync(s), "primary", compact: true),
                width: 110)
        });
        grid.MinHeight = 380;

        return UI.Card(UI.Col(12,
            UI.Row(10, UI.Heading("Nhà cung cấp đang chờ thanh toán"), UI.Spacer(),
                UI.Text("Tổng: " + Fmt.Money(rows.Sum(s => s.PayableBalance)), 13, Avalonia.Media.FontWeight.Bold, UI.Danger)),
            grid), 16);
    }

    private async Task PayAsync(SupplierItem s)
    {
        // Mirrors CollectAsync. The amount starts at the full payable, and the same
        // default-account choice is used for the paying account.
        TextBox amount = UI.MoneyBox(s.PayableBalance, 200);
        ComboBox acc = UI.Combo(_ref.Accounts, _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault(), 240);
        ComboBox method = UI.Combo(new[] { "Tiền mặt", "Chuyển khoản" }, "Tiền mặt", 200);
        TextBox note = UI.Input("Ghi chú");

        StackPanel body = UI.Col(12,
            SalesHistoryPage.Row("Nhà cung cấp", s.Name),
            SalesHistoryPage.Row("Đang nợ họ", Fmt.Money(s.PayableBalance), UI.Danger),
            UI.Divider(),
            UI.Field("Số tiền trả *", amount),
            UI.FormRow(UI.Field("Tài khoản chi", acc), UI.Field("Hình thức", method)),
            UI.Field("Ghi chú", note));

        bool ok = await Dialog.FormAsync(Owner, "Trả nợ nhà cung cấp", body, "Xác nhận trả", 520, async () =>
        {
            // A payment must be above zero and at most the payable loaded at fetch time. A paying
            // account must be selected.
            double v = UI.ParseMoney(amount.Text);
            if (v <= 0) return "Số tiền trả phải lớn hơn 0.";
            if (v > s.PayableBalance) return "Số tiền trả không được lớn hơn số đang nợ.";
            if (acc.SelectedItem is not AccountItem account) return "Vui lòng chọn tài khoản chi tiền.";
            try
            {
                await Api.PaySupplierDebtAsync(s.Id, account.Id, v,
                    Fmt.MethodCode(method.SelectedItem as string), (note.Text ?? "").Trim());
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        });
        if (ok) { await RefreshAsync(true); Notify("Đã ghi nhận khoản trả nợ."); }
    }

    // ---------- Chi phí ----------
    private Control ExpenseTab()
    {
        // The toolbar is built before the empty check, so the add button appears even when no
        // expenses exist. Unlike Delete, adding and editing are not limited to managers.
        var toolbar = UI.Row(10, UI.Heading("Chi phí vận hành"), UI.Spacer(),
            UI.Button("+ Ghi chi phí", () => EditExpenseAsync(null), "primary", compact: true));

        if (_expenses.Count == 0)
            return UI.Card(UI.Col(12, toolbar,
                UI.Empty("Chưa ghi nhận chi phí nào", "Tiền điện, nước, mặt bằng, lương… ghi ở đây để tính lợi nhuận đúng.", "receipt")), 16);

        var grid = UI.Table(_expenses, new DataGridColumn[]
        {
            UI.Column("Số phiếu", "ExpenseNo", width: 130),
            UI.TemplateColumn<ExpenseRow>("Ngày", e => UI.Text(Fmt.Date(e.CreatedAt), 12), width: 110),
            UI.Column("Nội dung", "Title", 2, true),
            UI.Column("Loại chi phí", "CategoryName", width: 150),
            UI.MoneyColumn<ExpenseRow>("Tổng tiền", e => e.Total, width: 130, accent: UI.Danger),
            UI.MoneyColumn<ExpenseRow>("Đã trả", e => e.Paid, width: 120),
            UI.TemplateColumn<ExpenseRow>("Trạng thái", e => UI.StatusBadge(e.Status), width: 120),
            UI.TemplateColumn<ExpenseRow>("", e => UI.Row(4,
                UI.Button("Sửa", () => EditExpenseAsync(e), "link"),
                UI.ButtonIf(Session.CanManage, "Xoá", () => DeleteExpenseAsync(e), "link")), width: 110)
        });
        grid.MinHeight = 380;

        return UI.Card(UI.Col(12, toolbar, grid), 16);
    }

    /// <summary>
    /// Handles both create and edit. The fields start from the expense, its account and method
    /// included; a new one starts on the default account and cash.
    /// </summary>
    private async Task EditExpenseAsync(ExpenseRow? e)
    {
        bool isNew = e == null;
        TextBox title = UI.Input("Nội dung chi", e?.Title ?? "");
        TextBox category = UI.Input("Loại chi phí (điện, nước, mặt bằng…)", e?.CategoryName ?? "");
        TextBox subtotal = UI.MoneyBox(e?.Subtotal ?? 0, 180);
        TextBox tax = UI.MoneyBox(e?.TaxAmount ?? 0, 180);
        TextBox paid = UI.MoneyBox(e?.Paid ?? 0, 180);
        ComboBox acc = UI.Combo(_ref.Accounts, _ref.Accounts.FirstOrDefault(a => a.Id == e?.AccountId)
            ?? _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault(), 240);
        ComboBox method = UI.Combo(new[] { "Tiền mặt", "Chuyển khoản" }, e?.Method == "bank_transfer" ? "Chuyển khoản" : "Tiền mặt", 200);
        TextBox note = UI.Input("Ghi chú", e?.Note ?? "");

        StackPanel body = UI.Col(12,
            UI.Field("Nội dung chi *", title),
            UI.Field("Loại chi phí", category),
            UI.FormRow(UI.Field("Số tiền trước thuế *", subtotal), UI.Field("Tiền thuế", tax)),
            UI.FormRow(UI.Field("Đã thanh toán", paid), UI.Field("Hình thức", method)),
            UI.Field("Tài khoản chi", acc),
            UI.Field("Ghi chú", note));

        bool ok = await Dialog.FormAsync(Owner, isNew ? "Ghi nhận chi phí" : "Sửa chi phí", body, "Lưu", 560,
            async () =>
            {
                string t = (title.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(t)) return "Vui lòng nhập nội dung chi.";
                double sub = UI.ParseMoney(subtotal.Text);
                // Only the title and a positive pre-tax amount are checked. Tax and paid amounts
                // are sent as parsed, without a range check.
                if (sub <= 0) return "Số tiền phải lớn hơn 0.";
                // Supplier fields are always sent as empty strings. account_id is an empty string
                // when no account is selected.
                var payload = new
                {
                    supplier_id = "", supplier_name = "", account_id = (acc.SelectedItem as AccountItem)?.Id ?? "",
                    category_name = (category.Text ?? "").Trim(), title = t, subtotal_amount = sub,
                    tax_amount = UI.ParseMoney(tax.Text), paid_amount = UI.ParseMoney(paid.Text),
                    method = Fmt.MethodCode(method.SelectedItem as string), note = (note.Text ?? "").Trim()
                };
                try
                {
                    // e! holds because an edit always has an expense. An ApiException message is
                    // shown as the form error.
                    if (isNew) await Api.CreateExpenseAsync(payload);
                    else await Api.UpdateExpenseAsync(e!.Id, payload);
                    return null;
                }
                catch (ApiException ex) { return ex.Message; }
            });
        if (!ok) return;
        await RefreshAsync(true);
        Notify(isNew ? "Đã ghi nhận chi phí." : "Đã lưu phiếu chi.");
    }

    /// <summary>
    /// Confirms with the expense title before the delete call, and does nothing if the user
    /// declines.
    /// </summary>
    private async Task DeleteExpenseAsync(ExpenseRow e)
    {
        bool yes = await Dialog.ConfirmDeleteAsync(Owner, $"phiếu chi “{e.Title}”");
        if (!yes) return;
        await RunAsync(() => Api.DeleteExpenseAsync(e.Id), "Đã xoá phiếu chi.", true);
    }

    // ---------- Lịch sử thanh toán ----------
    private Control HistoryTab()
    {
        // Builds one history card for either direction, with the color used for its amount column.
        Control Section(string heading, List<PaymentHistoryRow> rows, Avalonia.Media.IBrush color)
        {
            // An empty history gets a heading and a note in place of a grid.
            if (rows.Count == 0)
                return UI.Card(UI.Col(10, UI.Heading(heading), UI.Muted("Chưa có giao dịch nào.")), 16);

            // Sorts newest first and keeps at most 120 rows. With 150 rows, the 30 oldest are not
            // shown.
            var grid = UI.Table(rows.OrderByDescending(r => r.When).Take(120).ToList(), new DataGridColumn[]
            {
                UI.TemplateColumn<PaymentHistoryRow>("Thời gian", r => UI.Text(Fmt.DateTime(r.When), 12), width: 150),
                UI.TemplateColumn<PaymentHistoryRow>("Đối tác", r => UI.Text(r.Partner, 12.5, Avalonia.Media.FontWeight.SemiBold), 2, true),
                UI.Column("Tài khoản", "AccountName", width: 150),
                UI.MoneyColumn<PaymentHistoryRow>("Số tiền", r => r.Amount, width: 140, accent: color),
                UI.TemplateColumn<PaymentHistoryRow>("Hình thức", r => UI.Text(Fmt.MethodLabel(r.Method), 12), width: 130),
                UI.Column("Ghi chú", "Note", 1, true)
            });
            grid.MinHeight = 260;
            return UI.Card(UI.Col(10, UI.Heading(heading), grid), 16);
        }

        // Collections from customers come first in green, then supplier payments in red.
        return UI.Col(16,
            Section("Đã thu từ khách hàng", _collectHistory, UI.Success),
            Section("Đã trả nhà cung cấp", _payHistory, UI.Danger));
    }
}
