/*
 * Lists staff from the API in a searchable grid with stat tiles, and lets managers add, edit and
 * delete them. FetchAsync fills _employees. Build makes the search box and stat tiles and calls
 * Rebuild, which filters _employees by _search into Host's content, so typing redraws only the
 * grid. EditAsync and DeleteAsync send changes to the API and then refetch the whole list rather
 * than patching _employees. Add, edit and delete buttons exist only when Session.CanManage is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Nhân viên — hồ sơ, cách tính lương, hoa hồng.</summary>
public sealed class HrStaffPage : PageBase
{
    /// <summary>
    /// Last list fetched from the API; each fetch replaces it whole and nothing here edits it in
    /// place.
    /// </summary>
    private List<Employee> _employees = new();
    /// <summary>
    /// Search text, written by the search box callback and read by Rebuild's filter.
    /// </summary>
    private string _search = "";

    public HrStaffPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Nhân viên";
    protected override string PageSubtitle => "Hồ sơ nhân viên, hình thức trả lương và hoa hồng";

    protected override Control[] HeaderActions() => new Control[]
    {
        UI.ButtonIf(Session.CanManage, "+ Thêm nhân viên", () => EditAsync(null), "primary"),
        RefreshButton(),
    };

    protected override async Task FetchAsync(CancellationToken ct)
        => _employees = await Api.EmployeesAsync(ct);

    protected override Control Build()
    {
        // Each change stores the text and rebuilds only the grid, so the stat tiles keep the
        // values from when Build ran.
        var search = UI.SearchBox("Tìm theo tên hoặc số điện thoại…", v => { _search = v; Rebuild(); }, 300);

        // Stats cover the whole list, not the search result. An employee counts as working unless
        // Status is exactly "inactive". The pay total sums BaseSalary for everyone, inactive staff
        // included.
        var stats = UI.Row(20,
            UI.StatTile("Tổng nhân viên", Fmt.Number(_employees.Count)),
            UI.StatTile("Đang làm việc", Fmt.Number(_employees.Count(e => e.Status != "inactive")), null, UI.Success),
            UI.StatTile("Quỹ lương cơ bản", Fmt.Money(_employees.Sum(e => e.BaseSalary)), "Theo mức lương tháng"));

        // Fills Host with the grid or the empty state before Host is placed in the layout.
        Rebuild();
        return UI.Scroll(UI.Col(16,
            UI.Card(UI.Field("Tìm kiếm", search), 14), stats, Host), 20);
    }

    private void Rebuild()
    {
        // A row passes if either its name or its phone matches the search text.
        var q = _employees.Where(e => Fmt.Match(e.FullName, _search) || Fmt.Match(e.Phone, _search)).ToList();
        // With no rows, whether from an empty list or no match, an empty-state panel replaces the
        // grid. Unknown salary types are shown as their raw code. Inactive staff get the
        // "cancelled" badge style and everyone else gets "active".
        Host.Content = q.Count == 0
            ? UI.Empty("Chưa có nhân viên nào", "Thêm nhân viên để phân ca và tính lương.", "users")
            : UI.Table(q,
                UI.Column("Họ tên", "FullName", 2, true),
                UI.Column("Điện thoại", "Phone", 140),
                UI.Column("Vị trí", "Position", 150),
                UI.TemplateColumn<Employee>("Hình thức lương", e =>
                    UI.Text(e.SalaryType switch { "monthly" => "Theo tháng", "hourly" => "Theo giờ", "shift" => "Theo ca", _ => e.SalaryType }), 140, false),
                UI.MoneyColumn<Employee>("Lương cơ bản", e => e.BaseSalary, 140, UI.Brand),
                UI.MoneyColumn<Employee>("Lương giờ", e => e.HourlyRate, 120),
                UI.TemplateColumn<Employee>("Hoa hồng", e => UI.Text(Fmt.Percent(e.CommissionRate)), 100, false),
                UI.TemplateColumn<Employee>("Trạng thái", e => UI.StatusBadge(e.Status == "inactive" ? "cancelled" : "active"), 120, false),
                UI.TemplateColumn<Employee>("", e => UI.Row(4,
                    UI.ButtonIf(Session.CanManage, "Sửa", () => EditAsync(e), "link"),
                    UI.ButtonIf(Session.CanManage, "Xoá", () => DeleteAsync(e), "link")), 110, false));
        // The height applies only when Table produced a DataGrid, never to the empty-state panel.
        if (Host.Content is DataGrid dg) dg.MinHeight = 440;
    }

    /// <summary>
    /// A null e means add. Otherwise the form is prefilled from e and the save targets e.Id.
    /// </summary>
    private async Task EditAsync(Employee? e)
    {
        var isNew = e == null;
        var name = UI.Input("Họ và tên", e?.FullName ?? "");
        var phone = UI.Input("Số điện thoại", e?.Phone ?? "");
        var position = UI.Input("Vị trí công việc", e?.Position ?? "");
        // Maps the stored code to its label. A null or unknown code falls back to Theo tháng, so
        // saving without touching the combo writes monthly.
        var salaryType = UI.Combo(new[] { "Theo tháng", "Theo giờ", "Theo ca" },
            e?.SalaryType switch { "hourly" => "Theo giờ", "shift" => "Theo ca", _ => "Theo tháng" }, 180);
        var baseSalary = UI.MoneyBox(e?.BaseSalary ?? 0);
        var hourly = UI.MoneyBox(e?.HourlyRate ?? 0);
        var commission = UI.MoneyBox(e?.CommissionRate ?? 0);
        var note = UI.Input("Ghi chú", e?.Note ?? "");

        var form = UI.Col(12,
            UI.FormRow(UI.Field("Họ tên *", name), UI.Field("Điện thoại", phone)),
            UI.FormRow(UI.Field("Vị trí", position), UI.Field("Hình thức lương", salaryType)),
            UI.FormRow(UI.Field("Lương cơ bản / tháng", baseSalary), UI.Field("Lương theo giờ", hourly)),
            UI.Field("Tỷ lệ hoa hồng (%)", commission),
            UI.Field("Ghi chú", note));

        // The callback validates, builds the payload and calls the API. It returns an error text
        // for the dialog, or null once the save has succeeded.
        var ok = await Dialog.FormAsync(Owner, isNew ? "Thêm nhân viên" : "Sửa nhân viên", form, "Lưu", 580, async () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return "Vui lòng nhập họ tên.";
            // Labels map back to API codes: Theo giờ to hourly, Theo ca to shift, and anything
            // else, including no selection, to monthly. All three numeric fields go through
            // UI.ParseMoney.
            var payload = new
            {
                full_name = (name.Text ?? "").Trim(),
                phone = (phone.Text ?? "").Trim(),
                position = (position.Text ?? "").Trim(),
                salary_type = salaryType.SelectedItem as string == "Theo giờ" ? "hourly"
                           : salaryType.SelectedItem as string == "Theo ca" ? "shift" : "monthly",
                base_salary = UI.ParseMoney(baseSalary.Text),
                hourly_rate = UI.ParseMoney(hourly.Text),
                commission_rate = UI.ParseMoney(commission.Text),
                note = (note.Text ?? "").Trim(),
            };
            try
            {
                // When isNew is false, e was non-null, so e!.Id exists.
                if (isNew) await Api.CreateEmployeeAsync(payload);
                else await Api.UpdateEmployeeAsync(e!.Id, payload);
                return null;
            }
            catch (ApiException x) { return x.Message; }
        });
        // If FormAsync returns false, the refresh and the notice are both skipped.
        if (!ok) return;
        // Refetches so the grid shows the server's copy, including the new employee's Id.
        await RefreshAsync();
        Notify(isNew ? "Đã thêm nhân viên mới." : "Đã lưu thông tin nhân viên.");
    }

    private async Task DeleteAsync(Employee e)
    {
        // Stops unless the user confirms; the prompt quotes the employee's name.
        if (!await Dialog.ConfirmDeleteAsync(Owner, "nhân viên “" + e.FullName + "”")) return;
        // The delete call and its success text are handed to RunAsync.
        await RunAsync(() => Api.DeleteEmployeeAsync(e.Id), "Đã xoá nhân viên.");
    }
}
