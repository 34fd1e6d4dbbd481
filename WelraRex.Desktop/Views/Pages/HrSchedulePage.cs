/*
 * Shows declared work shifts and one month's staff-to-shift assignments grouped by day, with month
 * and year pickers and manager actions to add or delete shifts and to assign staff. FetchAsync
 * loads employees, shifts and then the assignments for _month and _year. The pickers change those
 * fields and refetch, so Build draws the month last fetched. Every add, delete or assign goes to
 * the API and then refetches all three lists. AssignAsync relies on the loaded employee and shift
 * lists, since its pickers preselect the first of each.
 */
using System;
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

/// <summary>Lịch ca — khai báo ca làm việc và phân ca nhân viên theo ngày.</summary>
public sealed class HrSchedulePage : PageBase
{
    /// <summary>
    /// Lists as last fetched: employees and shifts feed the assignment pickers, and assignments
    /// feed the day list.
    /// </summary>
    private List<Employee> _employees = new();
    private List<WorkShift> _shifts = new();
    private List<ShiftAssignment> _assignments = new();
    /// <summary>
    /// Month and year of the schedule shown, starting at today's; FetchAsync passes both to
    /// ScheduleAsync.
    /// </summary>
    private int _month = DateTime.Today.Month;
    private int _year = DateTime.Today.Year;

    public HrSchedulePage(SessionService s) : base(s) { }

    protected override string PageTitle => "Lịch ca";
    protected override string PageSubtitle => "Phân ca làm việc theo ngày và theo nhân viên";

    protected override Control[] HeaderActions() => new Control[]
    {
        UI.ButtonIf(Session.CanManage, "+ Thêm ca làm", () => AddShiftAsync(), "ghost"),
        UI.ButtonIf(Session.CanManage, "+ Phân ca", () => AssignAsync(), "primary"),
        RefreshButton(),
    };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // The three calls run one after another, each awaited. The schedule uses the month and
        // year current when it is reached.
        _employees = await Api.EmployeesAsync(ct);
        _shifts = await Api.ShiftsAsync(ct);
        _assignments = await Api.ScheduleAsync(_month, _year, ct);
    }

    protected override Control Build()
    {
        // Bộ lọc tháng
        var months = Enumerable.Range(1, 12).Select(m => "Tháng " + m).ToList();
        // Labels are "Tháng " plus a number, so stripping the prefix gives the month: "Tháng 7"
        // becomes 7, and a null selection reads as month 1. The refetch is started without
        // awaiting.
        var month = UI.Combo(months, "Tháng " + _month, 140, v => { _month = int.Parse((v ?? "Tháng 1").Replace("Tháng ", "")); RefreshAsync(false); });
        // Offers five years centred on this year: year Y gives Y-2 through Y+2.
        var years = Enumerable.Range(DateTime.Today.Year - 2, 5).Select(y => y.ToString()).ToList();
        // A null selection keeps the current year.
        var year = UI.Combo(years, _year.ToString(), 110, v => { _year = int.Parse(v ?? _year.ToString()); RefreshAsync(false); });
        var filter = UI.Card(UI.FormRow(UI.Field("Tháng", month), UI.Field("Năm", year)), 14);

        // Danh sách ca làm
        Control shiftRow;
        // With no shifts, a hint replaces the badge row. Otherwise each shift gets a badge and,
        // for managers, a delete button.
        if (_shifts.Count == 0) shiftRow = UI.Muted("Chưa khai báo ca làm nào. Bấm “Thêm ca làm” để tạo ca sáng / chiều / tối.");
        else shiftRow = UI.Row(8, _shifts.Select(sh => (Control)UI.Row(4,
            UI.Badge(sh.ToString(), UI.BrandSoft, UI.Brand),
            UI.IconButtonIf(Session.CanManage, "close", () => DeleteShiftAsync(sh), "Xoá ca làm", UI.Danger))).ToArray());
        var shifts = UI.Card(UI.Col(10, UI.Heading("Ca làm việc"), shiftRow), 16);

        // Lịch phân ca theo ngày
        Control matrix;
        // When the month has no assignments, an empty-state panel replaces the day list.
        if (_assignments.Count == 0)
        {
            matrix = UI.Empty("Chưa phân ca cho tháng này", "Bấm “Phân ca” để xếp nhân viên vào ca làm.", "calendar");
        }
        else
        {
            // Groups by calendar date, dropping the time of day, and sorts days ascending. Days
            // with no assignment get no row.
            var byDate = _assignments.GroupBy(a => a.WorkDate.Date).OrderBy(g => g.Key).ToList();
            var list = UI.Col(0);
            foreach (var g in byDate)
            {
                var cells = UI.CardGrid();
                // Each assignment becomes one "employee · shift" badge, in the order the API
                // returned them.
                foreach (var a in g)
                    cells.Children.Add(UI.Badge(a.EmployeeName + " · " + a.ShiftName, UI.LineSoft, UI.Ink));

                // The date shows as day/month above the weekday name, which is formatted with the
                // Fmt.Vi culture.
                var dateCell = UI.Col(1,
                    UI.Text(g.Key.ToString("dd/MM"), 13, FontWeight.Bold),
                    UI.Faint(g.Key.ToString("dddd", Fmt.Vi)));

                // A fixed 120-wide column holds the date and the rest holds the badges. The bottom
                // border below draws a divider under each day.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*") };
                Grid.SetColumn(dateCell, 0);
                Grid.SetColumn(cells, 1);
                row.Children.Add(dateCell);
                row.Children.Add(cells);
                list.Children.Add(new Border
                {
                    Child = row,
                    Padding = new Avalonia.Thickness(0, 10),
                    BorderBrush = UI.LineSoft,
                    BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                });
            }
            matrix = UI.Card(UI.Col(12, UI.Heading("Lịch ca tháng " + _month + "/" + _year), list), 16);
        }

        return UI.Scroll(UI.Col(16, filter, shifts, matrix), 20);
    }

    /// <summary>
    /// Only the name is checked here; start and end go to the API as trimmed text, prefilled with
    /// 08:00 and 16:00.
    /// </summary>
    private async Task AddShiftAsync()
    {
        var name = UI.Input("Tên ca (Ca sáng, Ca chiều…)", "");
        var start = UI.Input("Giờ bắt đầu (HH:mm)", "08:00", 140);
        var end = UI.Input("Giờ kết thúc (HH:mm)", "16:00", 140);
        var ok = await Dialog.FormAsync(Owner, "Thêm ca làm việc", UI.Col(12,
            UI.Field("Tên ca *", name),
            UI.FormRow(UI.Field("Bắt đầu", start), UI.Field("Kết thúc", end))), "Lưu", 460, async () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return "Vui lòng nhập tên ca.";
            try
            {
                await Api.CreateShiftAsync((name.Text ?? "").Trim(), (start.Text ?? "").Trim(), (end.Text ?? "").Trim());
                return null;
            }
            catch (ApiException x) { return x.Message; }
        });
        // The refresh and the notice run only after a successful save.
        if (!ok) return;
        await RefreshAsync();
        Notify("Đã thêm ca làm việc.");
    }

    private async Task DeleteShiftAsync(WorkShift sh)
    {
        // Stops unless the user confirms; the prompt quotes the shift name.
        if (!await Dialog.ConfirmDeleteAsync(Owner, "ca làm “" + sh.Name + "”")) return;
        await RunAsync(() => Api.DeleteShiftAsync(sh.Id), "Đã xoá ca làm.");
    }

    /// <summary>
    /// Refuses to open the form when either list is empty, because the pickers preselect element 0
    /// of each.
    /// </summary>
    private async Task AssignAsync()
    {
        if (_employees.Count == 0) { await Dialog.ErrorAsync(Owner, "Chưa có nhân viên. Thêm nhân viên trước khi phân ca."); return; }
        if (_shifts.Count == 0) { await Dialog.ErrorAsync(Owner, "Chưa có ca làm. Bấm “Thêm ca làm” trước."); return; }

        // The combos hold the model objects themselves, so the callback reads SelectedItem back as
        // Employee and WorkShift.
        var emp = UI.Combo(_employees, _employees[0], 260);
        var shift = UI.Combo(_shifts, _shifts[0], 260);
        var date = UI.Input("Ngày làm (yyyy-mm-dd)", DateTime.Today.ToString("yyyy-MM-dd"), 200);

        var ok = await Dialog.FormAsync(Owner, "Phân ca làm việc", UI.Col(12,
            UI.Field("Nhân viên *", emp),
            UI.Field("Ca làm *", shift),
            UI.Field("Ngày *", date)), "Phân ca", 480, async () =>
        {
            if (emp.SelectedItem is not Employee e) return "Chọn nhân viên.";
            if (shift.SelectedItem is not WorkShift sh) return "Chọn ca làm.";
            var d = (date.Text ?? "").Trim();
            // TryParse reads the text day first, as the app shows dates (Fmt.Vi), or as
            // yyyy-mm-dd; the parsed day is what gets sent, as yyyy-MM-dd.
            if (!DateTime.TryParse(d, Fmt.Vi, out var day)) return "Ngày không hợp lệ, nhập theo dạng yyyy-mm-dd.";
            try
            {
                // Sends the employee id, the shift id and the date.
                await Api.UpsertAssignmentAsync(e.Id, sh.Id, day.ToString("yyyy-MM-dd"));
                return null;
            }
            catch (ApiException x) { return x.Message; }
        });
        if (!ok) return;
        // The refetch reloads the month chosen in the pickers, so an assignment dated in another
        // month does not appear.
        await RefreshAsync();
        Notify("Đã phân ca làm việc.");
    }
}
