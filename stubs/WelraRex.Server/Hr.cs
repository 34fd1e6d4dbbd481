/*
 * Server replacement (stub): HR and payroll of the hr-staff, hr-schedule and hr-payroll pages.
 * Employees, shifts, the month's schedule (one shift per employee and day) and payroll periods
 * whose items are worked out from the schedule, each employee's pay terms and the sales made by
 * the staff account with the employee's phone or name; a confirmed period is not recalculated.
 */
using System.Globalization;
using System.Text.Json;
using WelraRex.Core.Models;

namespace WelraRex.Server;

public sealed record Assignment(string EmployeeId, string ShiftId, DateTime WorkDate);

public sealed partial class BizData
{
    public List<Employee> Employees { get; } = new();
    public List<WorkShift> Shifts { get; } = new();
    public List<Assignment> Assignments { get; } = new();
    public List<(PayrollPeriod Period, List<PayrollItem> Items)> Payrolls { get; } = new();
}

public static class HrEndpoints
{
    private static readonly string[] DateForms = { "yyyy-MM-dd", "d/M/yyyy", "d-M-yyyy", "d.M.yyyy" };

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/hr/employees", (Ctx c) => Api.Ok(new EmployeesWrap { Employees = c.Data.Employees }));
        api.MapPost("/hr/employees", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var e = new Employee { Id = Api.NewId(), Status = "active" };
            c.Data.Employees.Add(Fill(e, b));
            return Api.Ok(new { id = e.Id });
        });
        api.MapPut("/hr/employees/{id}", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            Fill(EmployeeOf(c, id), b);
            return Api.Ok();
        });
        api.MapDelete("/hr/employees/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            c.Data.Employees.Remove(EmployeeOf(c, id));
            c.Data.Assignments.RemoveAll(a => a.EmployeeId == id);
            return Api.Ok();
        });

        api.MapGet("/hr/shifts", (Ctx c) => Api.Ok(new ShiftsWrap { Shifts = c.Data.Shifts }));
        api.MapPost("/hr/shifts", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var s = new WorkShift { Id = Api.NewId(), Name = b.Str("name").Trim(), StartTime = b.Str("start_time").Trim(), EndTime = b.Str("end_time").Trim() };
            if (s.Name.Length == 0) throw Api.Invalid("Vui lòng nhập tên ca.");
            if (!TimeOnly.TryParse(s.StartTime, CultureInfo.InvariantCulture, out _) || !TimeOnly.TryParse(s.EndTime, CultureInfo.InvariantCulture, out _))
                throw Api.Invalid("Giờ bắt đầu và kết thúc phải theo dạng HH:mm.");
            c.Data.Shifts.Add(s);
            return Api.Ok(new { id = s.Id });
        });
        api.MapDelete("/hr/shifts/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            if (c.Data.Assignments.Any(a => a.ShiftId == id)) throw Api.Conflict("Ca làm đang được phân cho nhân viên, không xoá được.");
            if (c.Data.Shifts.RemoveAll(s => s.Id == id) == 0) throw Api.NotFound("Không tìm thấy ca làm.");
            return Api.Ok();
        });

        api.MapGet("/hr/schedule", (Ctx c, int month, int year) => Api.Ok(new AssignmentsWrap
        {
            Assignments = c.Data.Assignments.Where(a => a.WorkDate.Month == month && a.WorkDate.Year == year)
                .OrderBy(a => a.WorkDate)
                .Select(a => new ShiftAssignment
                {
                    WorkDate = a.WorkDate,
                    EmployeeName = c.Data.Employees.FirstOrDefault(e => e.Id == a.EmployeeId)?.FullName ?? "",
                    ShiftName = c.Data.Shifts.FirstOrDefault(s => s.Id == a.ShiftId)?.Name ?? "",
                }).ToList(),
        }));
        api.MapPut("/hr/schedule", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var employee = EmployeeOf(c, b.Str("employee_id"));
            var shift = c.Data.Shifts.FirstOrDefault(s => s.Id == b.Str("shift_id")) ?? throw Api.NotFound("Không tìm thấy ca làm.");
            if (!DateTime.TryParseExact(b.Str("work_date").Trim(), DateForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                throw Api.Invalid("Ngày không hợp lệ, nhập theo dạng yyyy-mm-dd.");
            c.Data.Assignments.RemoveAll(a => a.EmployeeId == employee.Id && a.WorkDate == day);
            c.Data.Assignments.Add(new Assignment(employee.Id, shift.Id, day));
            return Api.Ok();
        });

        api.MapGet("/hr/payroll", (Ctx c) => Api.Ok(new PayrollPeriodsWrap
        {
            Periods = c.Data.Payrolls.Select(p => p.Period).OrderByDescending(p => p.Year * 100 + p.Month).ToList(),
        }));
        api.MapPost("/hr/payroll", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var period = new PayrollPeriod { Id = Api.NewId(), Month = b.Int("month"), Year = b.Int("year"), Status = "draft" };
            if (period.Month is < 1 or > 12 || period.Year < 2000) throw Api.Invalid("Tháng hoặc năm không hợp lệ.");
            if (c.Data.Payrolls.Any(p => p.Period.Month == period.Month && p.Period.Year == period.Year))
                throw Api.Conflict($"Đã có kỳ lương tháng {period.Month}/{period.Year}.");
            c.Data.Payrolls.Add((period, Calculate(c.Data, period)));
            return Api.Ok(new { id = period.Id });
        });
        api.MapGet("/hr/payroll/{id}/items", (Ctx c, string id) => Api.Ok(new PayrollItemsWrap { Items = PayrollOf(c, id).Items }));
        api.MapPost("/hr/payroll/{id}/recalc", (Ctx c, string id) =>
        {
            var p = Draft(c, id);
            p.Items.Clear();
            p.Items.AddRange(Calculate(c.Data, p.Period));
            return Api.Ok();
        });
        api.MapPost("/hr/payroll/{id}/confirm", (Ctx c, string id) =>
        {
            Draft(c, id).Period.Status = "confirmed";
            return Api.Ok();
        });
    }

    private static Employee Fill(Employee e, JsonElement b)
    {
        e.FullName = b.Str("full_name").Trim();
        if (e.FullName.Length == 0) throw Api.Invalid("Vui lòng nhập họ tên.");
        e.Phone = b.Str("phone").Trim();
        e.Position = b.Str("position").Trim();
        e.SalaryType = b.Str("salary_type", "monthly");
        e.BaseSalary = b.Num("base_salary");
        e.HourlyRate = b.Num("hourly_rate");
        e.CommissionRate = b.Num("commission_rate");
        e.Note = b.Str("note").Trim();
        return e;
    }

    private static Employee EmployeeOf(Ctx c, string id)
        => c.Data.Employees.FirstOrDefault(e => e.Id == id) ?? throw Api.NotFound("Không tìm thấy nhân viên.");

    private static (PayrollPeriod Period, List<PayrollItem> Items) PayrollOf(Ctx c, string id)
        => c.Data.Payrolls.FirstOrDefault(p => p.Period.Id == id) is { Period: not null } p ? p : throw Api.NotFound("Không tìm thấy kỳ lương.");

    private static (PayrollPeriod Period, List<PayrollItem> Items) Draft(Ctx c, string id)
    {
        c.RequireManager();
        var p = PayrollOf(c, id);
        if (p.Period.Status == "confirmed") throw Api.Conflict("Bảng lương đã chốt, không tính lại hay chốt lại được.");
        return p;
    }

    /// <summary>Hours of a shift; one that ends before it starts runs past midnight.</summary>
    private static double Hours(WorkShift s)
    {
        var span = TimeOnly.Parse(s.EndTime, CultureInfo.InvariantCulture) - TimeOnly.Parse(s.StartTime, CultureInfo.InvariantCulture);
        return span.TotalHours;
    }

    /// <summary>
    /// One item per employee still working: days and hours from the month's schedule; base pay by
    /// salary type (monthly: the base salary; hourly and per shift: the hourly rate over the
    /// scheduled hours); commission as a percent of the month's sales made by the staff account
    /// with the employee's phone or full name.
    /// </summary>
    private static List<PayrollItem> Calculate(BizData d, PayrollPeriod period)
    {
        var items = new List<PayrollItem>();
        foreach (var e in d.Employees.Where(e => e.Status != "inactive"))
        {
            var worked = d.Assignments.Where(a => a.EmployeeId == e.Id && a.WorkDate.Month == period.Month && a.WorkDate.Year == period.Year)
                .Select(a => (a.WorkDate, Shift: d.Shifts.First(s => s.Id == a.ShiftId))).ToList();
            var hours = worked.Sum(w => Hours(w.Shift));
            var users = Store.Users.Where(u => (e.Phone.Length > 0 && u.Phone == e.Phone) || u.FullName == e.FullName).Select(u => u.Id).ToHashSet();
            var sales = d.Revenues.Where(r => users.Contains(r.StaffUserId) && r.At.Month == period.Month && r.At.Year == period.Year).Sum(r => r.Total);
            var item = new PayrollItem
            {
                EmployeeName = e.FullName,
                WorkDays = worked.Select(w => w.WorkDate).Distinct().Count(),
                WorkHours = hours,
                BaseAmount = e.SalaryType == "monthly" ? e.BaseSalary : Math.Round(e.HourlyRate * hours),
                Commission = Math.Round(sales * e.CommissionRate / 100),
            };
            item.NetAmount = item.BaseAmount + item.Allowance + item.Commission - item.Deduction;
            items.Add(item);
        }
        return items;
    }
}
