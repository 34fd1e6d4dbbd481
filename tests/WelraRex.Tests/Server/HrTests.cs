/*
 * HR and payroll through ApiService against the server replacement.
 */
using WelraRex.Core.Api;

namespace WelraRex.Tests.Server;

/// <summary>
/// Shares the "server" collection and its fixture with the other server tests.
/// </summary>
[Collection("server")]
public sealed class HrTests(ServerFixture fx)
{
    [Fact]
    public async Task Payroll_follows_the_schedule_and_is_locked_once_confirmed()
    {
        var api = (await fx.OwnerAsync("restaurant")).Service;
        // A random year from 2030 upward keeps each run's March payroll period new. Creating the
        // same period twice is refused further down.
        var year = 2030 + Random.Shared.Next(1000);
        var name = "Lê Văn Cường " + year;
        await api.CreateEmployeeAsync(new { full_name = name, salary_type = "hourly", hourly_rate = 50000, base_salary = 0, commission_rate = 0 });
        var employee = (await api.EmployeesAsync()).Single(e => e.FullName == name);
        await api.CreateShiftAsync("Ca sáng " + year, "08:00", "12:00");
        await api.CreateShiftAsync("Ca đêm " + year, "22:00", "02:00");
        var shifts = await api.ShiftsAsync();
        var morning = shifts.Single(s => s.Name == "Ca sáng " + year);
        await api.UpsertAssignmentAsync(employee.Id, morning.Id, $"{year}-03-02");
        await api.UpsertAssignmentAsync(employee.Id, morning.Id, $"{year}-03-03");
        // The same day again replaces that day's shift: the night shift runs past midnight.
        await api.UpsertAssignmentAsync(employee.Id, shifts.Single(s => s.Name == "Ca đêm " + year).Id, $"{year}-03-03");
        // Three upserts leave two rows, one per day, because the second one for the same day
        // replaced the first.
        Assert.Equal(2, (await api.ScheduleAsync(3, year)).Count(a => a.EmployeeName == name));

        await api.CreatePayrollPeriodAsync(3, year);
        var period = (await api.PayrollPeriodsAsync()).Single(p => p.Year == year);
        var item = (await api.PayrollItemsAsync(period.Id)).Single(i => i.EmployeeName == name);
        // The morning shift is 4 hours and the night shift from 22:00 to 02:00 is another 4 across
        // midnight: 8 hours × 50000 = 400000 over 2 days.
        Assert.Equal((2, 8, 400000), (item.WorkDays, item.WorkHours, item.NetAmount));

        await Assert.ThrowsAsync<ApiException>(() => api.CreatePayrollPeriodAsync(3, year));
        await api.ConfirmPayrollAsync(period.Id);
        // A confirmed period is locked, so recalculation fails with Conflict. The shift it used
        // can no longer be deleted either.
        var e = await Assert.ThrowsAsync<ApiException>(() => api.RecalcPayrollAsync(period.Id));
        Assert.Equal(ApiErrorCodes.Conflict, e.Code);
        await Assert.ThrowsAsync<ApiException>(() => api.DeleteShiftAsync(morning.Id));
    }
}
