/*
 * Shows either customers or suppliers as a searchable table with summary tiles, and lets the user
 * add, edit or delete them. FetchAsync loads both lists into Ref. Build lays out the tabs, search
 * box, debt filter, stats and Host, and Rebuild fills Host from Ref without calling the API again.
 * Switching tabs goes through RefreshAsync, while search and the debt filter only call Rebuild.
 * EditAsync and DeleteAsync send changes through Api and then reload. A subclass can pin the page
 * to one tab through ForcedTab.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

public class PartnersPage : PageBase
{
    /// <summary>
    /// Holds both partner lists from the last fetch and is replaced whole on each fetch; StatsRow
    /// and Rebuild read only from it, so filtering is purely local.
    /// </summary>
    protected ReferenceData Ref = new();
    private string _search = "";
    private bool _debtOnly;
    private int _tab; // base page: 0 customers, 1 suppliers. When forced, _tab == ForcedTab.

    public PartnersPage(SessionService s) : base(s) { }

    // Pins the page to one tab (-1 = no restriction, both tabs are shown).
    protected virtual int ForcedTab => -1;

    protected override string PageTitle => ForcedTab switch
    {
        0 => "Khách hàng",
        1 => "Nhà cung cấp",
        _ => "Khách hàng / Nhà cung cấp",
    };

    protected override string PageSubtitle => ForcedTab switch
    {
        0 => "Khách quen, hạn mức và công nợ phải thu",
        1 => "Danh sách nhà cung cấp và công nợ phải trả",
        _ => "Hồ sơ đối tác, hạn mức tín dụng và công nợ hai chiều",
    };

    /// <summary>
    /// The label is fixed when the header is built, but the lambda reads _tab at click time, so the
    /// kind of partner created always follows the tab shown then.
    /// </summary>
    protected override Control[] HeaderActions()
        => [PrimaryButton(_tab == 0 ? "+ Thêm khách hàng" : "+ Thêm nhà cung cấp",
            () => EditAsync(null, _tab == 1)), RefreshButton()];

    protected override async Task FetchAsync(CancellationToken ct)
    {
        Ref = await Api.ReferenceAsync(ct);
        // Applied after every fetch, so a pinned page shows its tab whatever _tab held before.
        if (ForcedTab >= 0) _tab = ForcedTab;
    }

    protected override Control Build()
    {
        // Each change stores the term and rebuilds only the table; Ref is not fetched again.
        var search = SearchBox("Tìm theo tên, mã hoặc số điện thoại…", v => { _search = v; Rebuild(); }, 300);
        var debtChk = new CheckBox
        {
            Content = "Chỉ hiện đối tác còn công nợ",
            IsChecked = _debtOnly,
        };
        // Like the search box, this rebuilds only Host, so the stat tiles always cover the whole
        // list and ignore both filters.
        debtChk.IsCheckedChanged += (_, _) => { _debtOnly = debtChk.IsChecked == true; Rebuild(); };
        var col = Col(16);
        // Tab buttons appear only when no tab is pinned; a pinned page cannot switch.
        if (ForcedTab < 0)
            col.Children.Add(Row(8, TabButton("Khách hàng", 0), TabButton("Nhà cung cấp", 1)));
        col.Children.Add(Card(Row(14, Field("Tìm kiếm", search), Field(" ", debtChk)), 14));
        col.Children.Add(StatsRow());
        col.Children.Add(Host);
        // Filling Host before returning means the table or empty state is present on first
        // display.
        Rebuild();
        return Scroll(col);
    }

    private Button TabButton(string label, int index)
        => Button(label, () => { _tab = index; RebuildAll(); }, _tab == index ? "primary" : "ghost", compact: true);

    /// <summary>
    /// The returned task is discarded, so the click handler returns before the refresh completes.
    /// </summary>
    private void RebuildAll() => _ = RefreshAsync();

    private Control StatsRow()
    {
        // Example: customer balances of 500,000, 0 and 200,000 give a total receivable of 700,000
        // and 2 customers in debt. A negative balance lowers the total but is not counted as a
        // debtor.
        if (_tab == 0)
        {
            var custs = Ref.Customers;
            return Row(20,
                StatTile("Số khách hàng", Fmt.Number(custs.Count)),
                StatTile("Tổng phải thu", Fmt.Money(custs.Sum(c => c.ReceivableBalance)), accent: Warning),
                StatTile("Khách đang nợ", Fmt.Number(custs.Count(c => c.ReceivableBalance > 0))));
        }
        else
        {
            var sups = Ref.Suppliers;
            return Row(20,
                StatTile("Số nhà cung cấp", Fmt.Number(sups.Count)),
                StatTile("Tổng phải trả", Fmt.Money(sups.Sum(s => s.PayableBalance)), accent: Danger),
                StatTile("NCC đang nợ", Fmt.Number(sups.Count(s => s.PayableBalance > 0))));
        }
    }

    private void Rebuild()
    {
        if (_tab == 0)
        {
            // Debt-only keeps strictly positive balances; the search term may match the name,
            // phone or code.
            var rows = Ref.Customers
                .Where(c => !_debtOnly || c.ReceivableBalance > 0)
                .Where(c => Fmt.Match(c.Name, _search) || Fmt.Match(c.Phone, _search) || Fmt.Match(c.Code, _search))
                .ToList();
            // The customer table has a credit-limit column, which the supplier table lacks.
            Host.Content = rows.Count == 0
                ? Empty("Chưa có khách hàng phù hợp", "Thêm khách hàng để theo dõi công nợ và lịch sử mua.", "user")
                : Table(rows,
                    TemplateColumn<CustomerItem>("Mã", c => Text(string.IsNullOrWhiteSpace(c.Code) ? "—" : c.Code, 12.5,
                        color: string.IsNullOrWhiteSpace(c.Code) ? InkFaint : Ink), 110),
                    Column("Tên khách hàng", "Name", 2, true, bold: true),
                    Column("Điện thoại", "Phone", 130),
                    Column("Địa chỉ", "Address", 1, true),
                    MoneyColumn<CustomerItem>("Hạn mức nợ", c => c.CreditLimit, 130),
                    MoneyColumn<CustomerItem>("Đang nợ", c => c.ReceivableBalance, 130, accent: Warning),
                    TemplateColumn<CustomerItem>("", c => Row(4,
                        Button("Sửa", () => EditAsync(c, false), "link", compact: true),
                        ButtonIf(Session.CanManage, "Xoá", () => DeleteAsync(c.Id, c.Name, false), "link")), 110));
        }
        else
        {
            var rows = Ref.Suppliers
                .Where(s => !_debtOnly || s.PayableBalance > 0)
                .Where(s => Fmt.Match(s.Name, _search) || Fmt.Match(s.Phone, _search) || Fmt.Match(s.Code, _search))
                .ToList();
            Host.Content = rows.Count == 0
                ? Empty("Chưa có nhà cung cấp phù hợp", "Thêm nhà cung cấp để lập phiếu nhập và theo dõi công nợ.", "store")
                : Table(rows,
                    TemplateColumn<SupplierItem>("Mã", s => Text(string.IsNullOrWhiteSpace(s.Code) ? "—" : s.Code, 12.5,
                        color: string.IsNullOrWhiteSpace(s.Code) ? InkFaint : Ink), 110),
                    Column("Tên nhà cung cấp", "Name", 2, true, bold: true),
                    Column("Điện thoại", "Phone", 130),
                    Column("Địa chỉ", "Address", 1, true),
                    MoneyColumn<SupplierItem>("Đang nợ họ", s => s.PayableBalance, 140, accent: Danger),
                    TemplateColumn<SupplierItem>("", s => Row(4,
                        Button("Sửa", () => EditAsync(s, true), "link", compact: true),
                        ButtonIf(Session.CanManage, "Xoá", () => DeleteAsync(s.Id, s.Name, true), "link")), 110));
        }
        // MinHeight is set only when Host holds a DataGrid; the empty-state view is left at its
        // own height.
        if (Host.Content is DataGrid g) g.MinHeight = 440;
    }

    /// <summary>
    /// A null entity means a new partner. The supplier flag, not the entity's type, decides which
    /// API is called, so an edit must pass the matching kind.
    /// </summary>
    private async Task EditAsync(object? entity, bool supplier)
    {
        var c = entity as CustomerItem;
        var s = entity as SupplierItem;
        bool isNew = entity is null;

        var name = Input("Tên đối tác", c?.Name ?? s?.Name ?? "");
        var code = Input("Mã (tuỳ chọn)", c?.Code ?? s?.Code ?? "");
        var phone = Input("Số điện thoại", c?.Phone ?? s?.Phone ?? "");
        var email = Input("Email", c?.Email ?? s?.Email ?? "");
        var address = Input("Địa chỉ", c?.Address ?? s?.Address ?? "");
        var taxCode = Input("Mã số thuế", c?.TaxCode ?? s?.TaxCode ?? "");
        var credit = MoneyBox(c?.CreditLimit ?? s?.CreditLimit ?? 0, width: 170);
        // The opening balance always starts at 0 and is shown only for new partners; an edit
        // always sends 0 for it.
        var opening = MoneyBox(0, width: 170);
        var note = Input("Ghi chú", c?.Note ?? s?.Note ?? "");

        var form = Col(12,
            Field("Tên *", name),
            FormRow(Field("Mã (để trống hệ thống tự sinh)", code), Field("Điện thoại", phone)),
            FormRow(Field("Email", email), Field("Mã số thuế", taxCode)),
            Field("Địa chỉ", address),
            FormRow(Field(supplier ? "Hạn mức nợ NCC" : "Hạn mức công nợ", credit),
                    isNew ? Field("Công nợ đầu kỳ", opening) : new Panel()),
            Field("Ghi chú", note),
            Faint(supplier ? "Hạn mức nợ giới hạn số tiền được nợ nhà cung cấp trước khi hệ thống cảnh báo."
                           : "Khi bán ghi nợ, hệ thống sẽ chặn nếu vượt hạn mức công nợ của khách."));

        // Returns null after a successful API call, or a message for Dialog.FormAsync. An empty
        // name is rejected before any call, and only ApiException is turned into a message; other
        // exceptions propagate.
        async Task<string?> Submit()
        {
            var nm = name.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(nm)) return "Vui lòng nhập tên.";
            var cd = code.Text?.Trim();
            object body = new
            {
                code = string.IsNullOrWhiteSpace(cd) ? Fmt.NewCode(supplier ? "NCC" : "KH") : cd,
                name = nm, phone = phone.Text?.Trim() ?? "", email = email.Text?.Trim() ?? "",
                address = address.Text?.Trim() ?? "", tax_code = taxCode.Text?.Trim() ?? "",
                credit_limit = ParseMoney(credit.Text), note = note.Text?.Trim() ?? "",
                opening_balance = isNew ? ParseMoney(opening.Text) : 0,
            };
            try
            {
                if (supplier)
                { if (isNew) await Api.CreateSupplierAsync(body); else await Api.UpdateSupplierAsync(s!.Id, body); }
                else
                { if (isNew) await Api.CreateCustomerAsync(body); else await Api.UpdateCustomerAsync(c!.Id, body); }
                return null;
            }
            catch (WelraRex.Core.Api.ApiException ex) { return ex.Message; }
        }

        var title = (isNew ? "Thêm " : "Sửa ") + (supplier ? "nhà cung cấp" : "khách hàng");
        // A false result from the dialog ends the method without reloading or notifying.
        if (!await Dialog.FormAsync(Owner, title, form, "Lưu", validate: Submit)) return;
        await RefreshAsync();
        var kind = supplier ? "nhà cung cấp" : "khách hàng";
        Notify(isNew ? $"Đã thêm {kind} mới." : $"Đã lưu thông tin {kind}.");
    }

    private async Task DeleteAsync(string id, string name, bool supplier)
    {
        if (!await Dialog.ConfirmDeleteAsync(Owner, (supplier ? "nhà cung cấp " : "khách hàng ") + "“" + name + "”")) return;
        // The delete call is wrapped in a lambda, so it is built only after the user confirms.
        await RunAsync(
            () => supplier ? Api.DeleteSupplierAsync(id) : Api.DeleteCustomerAsync(id),
            $"Đã xoá {(supplier ? "nhà cung cấp" : "khách hàng")} “{name}”.");
    }
}
