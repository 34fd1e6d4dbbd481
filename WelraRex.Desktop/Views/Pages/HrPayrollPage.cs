/*
 * Shows monthly payroll periods, with totals and a per-employee table for the selected one, and
 * lets managers create, recalculate and confirm periods. FetchAsync loads the periods and the
 * selected period's items into fields. Build then draws only from those fields. Each action calls
 * the API and then refreshes, which fetches and builds again. The selected period survives a
 * refresh because it is matched again by Id.
 */
using Avalonia.Controls;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class HrPayrollPage : PageBase
{
    List<PayrollPeriod> _periods = new();
    PayrollPeriod? _selected;
    List<PayrollItem> _items = new();

    public HrPayrollPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Bảng lương";
    protected override string PageSubtitle => "Kỳ lương, phụ cấp, hoa hồng và chốt lương nhân viên";

    protected override Control[] HeaderActions() => new Control[]
    {
        UI.ButtonIf(Session.CanManage, "+ Tạo kỳ lương", () => CreatePeriodAsync()),
        RefreshButton()
    };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        _periods = await Api.PayrollPeriodsAsync(ct);
        // Matches the old selection by Id in the new list. If it is gone, or nothing was selected,
        // it falls back to the first period; an empty list leaves it null.
        _selected = _periods.FirstOrDefault(p => p.Id == _selected?.Id) ?? _periods.FirstOrDefault();
        // With no selected period, the items are set to empty and no item request is made.
        _items = _selected == null ? new() : await Api.PayrollItemsAsync(_selected.Id, ct);
    }

    protected override Control Build()
    {
        if (_periods.Count == 0)
            return UI.Empty("Chưa có kỳ lương nào", "Tạo kỳ lương theo tháng để hệ thống tính lương từ dữ liệu chấm công.", "payroll");

        // Picking a period stores it and starts a refresh without awaiting it. FetchAsync then
        // loads that period's items.
        var period = UI.Combo(_periods, _selected, 220, v => { _selected = v; _ = RefreshAsync(false); });
        // Recalculate and confirm appear only for managers and only while the status is not
        // "confirmed", so a confirmed period offers no editing actions.
        var actions = UI.Row(8,
            UI.ButtonIf(Session.CanManage && _selected?.Status != "confirmed", "Tính lại lương",
                () => RunAsync(() => Api.RecalcPayrollAsync(_selected!.Id), "Đã tính lại bảng lương.", reload: true), "ghost"),
            UI.ButtonIf(Session.CanManage && _selected?.Status != "confirmed", "Chốt bảng lương", () => ConfirmPayrollAsync(), "success"));

        var top = UI.Card(UI.FormRow(UI.Field("Kỳ lương", period),
                                     UI.Field("Trạng thái", UI.StatusBadge(_selected?.Status)),
                                     UI.Spacer(), actions), 14);

        // The totals are summed over the loaded items only. An empty list shows zero employees and
        // zero amounts.
        var stats = UI.Row(20,
            UI.StatTile("Số nhân viên", Fmt.Number(_items.Count)),
            UI.StatTile("Tổng lương cơ bản", Fmt.Money(_items.Sum(i => i.BaseAmount))),
            UI.StatTile("Tổng hoa hồng", Fmt.Money(_items.Sum(i => i.Commission))),
            UI.StatTile("Tổng thực lĩnh", Fmt.Money(_items.Sum(i => i.NetAmount)), accent: UI.Brand));

        Control table = _items.Count == 0
            ? UI.Empty("Kỳ lương chưa có dữ liệu", "Bấm “Tính lại lương” để hệ thống tổng hợp từ chấm công.", "payroll")
            : UI.Table(_items, UI.Column("Nhân viên", nameof(PayrollItem.EmployeeName), 2, true),
                UI.TemplateColumn<PayrollItem>("Ngày công", i => UI.Text(Fmt.Qty(i.WorkDays), 12), 100),
                UI.TemplateColumn<PayrollItem>("Giờ công", i => UI.Text(Fmt.Qty(i.WorkHours), 12), 100),
                UI.MoneyColumn<PayrollItem>("Lương cơ bản", i => i.BaseAmount, 140),
                UI.MoneyColumn<PayrollItem>("Phụ cấp", i => i.Allowance, 120),
                UI.MoneyColumn<PayrollItem>("Hoa hồng", i => i.Commission, 120),
                UI.MoneyColumn<PayrollItem>("Khấu trừ", i => i.Deduction, 120, UI.Danger),
                UI.MoneyColumn<PayrollItem>("Thực lĩnh", i => i.NetAmount, 150, UI.Brand));
        // The minimum height is set only when UI.Table returned a DataGrid. The empty placeholder
        // keeps its own size.
        if (table is DataGrid grid) grid.MinHeight = 420;

        return UI.Scroll(UI.Col(16, top, stats, table), 20);
    }

    async Task CreatePeriodAsync()
    {
        var month = UI.Combo(Enumerable.Range(1, 12).Select(m => $"Tháng {m}").ToList(), $"Tháng {DateTime.Today.Month}", 160);
        // Offers the previous, current and next year; if today is in year Y, the choices are Y-1,
        // Y and Y+1.
        var year = UI.Combo(Enumerable.Range(DateTime.Today.Year - 1, 3).Select(y => y.ToString()).ToList(), DateTime.Today.Year.ToString(), 130);
        if (!await Dialog.FormAsync(Owner, "Tạo kỳ lương",
            UI.Col(12,
                UI.FormRow(UI.Field("Tháng", month), UI.Field("Năm", year)),
                UI.Faint("Hệ thống sẽ tổng hợp ngày công, giờ công và doanh số của kỳ này.")),
            "Tạo kỳ", 420,
            async () =>
            {
                // Turns the label back into a number, so "Tháng 7" becomes 7. With nothing
                // selected it uses month 1.
                var m = int.Parse((month.SelectedItem as string ?? "Tháng 1").Replace("Tháng ", ""));
                var y = int.Parse((year.SelectedItem as string) ?? DateTime.Today.Year.ToString());
                // The callback returns null when creation succeeds and the API error message when
                // it fails. A false result from FormAsync skips the refresh and notification.
                try { await Api.CreatePayrollPeriodAsync(m, y); return null; }
                catch (ApiException ex) { return ex.Message; }
            })) return;
        await RefreshAsync(true); Notify("Đã tạo kỳ lương.");
    }

    async Task ConfirmPayrollAsync()
    {
        if (_selected == null) return;
        if (!await Dialog.ConfirmAsync(Owner, "Chốt bảng lương", $"Chốt bảng lương {_selected}? Sau khi chốt sẽ không sửa được nữa.", "Chốt lương", "success")) return;
        // The null check above lets the selected period be used with the null-forgiving operator
        // here.
        await RunAsync(() => Api.ConfirmPayrollAsync(_selected!.Id), "Đã chốt bảng lương.", reload: true);
    }
}
