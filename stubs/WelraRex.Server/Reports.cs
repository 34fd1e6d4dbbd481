/*
 * Server replacement (stub): the dashboard summary and the reports, as DashboardPage and
 * ReportsPage read them. Every figure is worked out on each call from what the other files
 * record in BizData: sales of every kind (Revenues), account movements (Moves), expense slips,
 * partner balances, stock and the activity feed. A period is day, week (Monday to Sunday),
 * month or year around the `date` asked (today when none), its end excluded. Revenue and
 * expense are counted before VAT; the VAT goes to the output and input tax figures.
 */
using System.Globalization;
using WelraRex.Core.Models;

namespace WelraRex.Server;

public static class ReportEndpoints
{
    /// <summary>What a stretch of time adds up to.</summary>
    private sealed record Figures(double Revenue, double Cogs, double Expense, double OutputTax, double InputTax, int Orders)
    {
        public double Profit => Revenue - Cogs - Expense;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/dashboard/summary", (Ctx c, string? period) =>
        {
            var d = c.Data;
            var (from, to) = Range(period, null);
            var f = Sum(d, from, to);
            var selling = d.Products.Where(p => !p.IsIngredient && p.Status != "inactive").ToList();
            return Api.Ok(new SummaryWrap
            {
                Summary = new DashboardSummary
                {
                    Metrics = new DashboardMetrics
                    {
                        Revenue = f.Revenue, Cogs = f.Cogs, Expense = f.Expense, Profit = f.Profit,
                        CashBalance = Active(d).Sum(a => a.CurrentBalance),
                        ReceivableDebt = d.Customers.Sum(x => x.ReceivableBalance),
                        PayableDebt = d.Suppliers.Sum(x => x.PayableBalance),
                        OutputTax = f.OutputTax, InputTax = f.InputTax, SalesOrders = f.Orders,
                        // A restaurant sells its menu: the dishes on sale.
                        Products = c.Business.BusinessType == "restaurant" ? d.RMenuItems.Count(m => m.IsAvailable) : selling.Count,
                        LowStockProducts = selling.Count(p => p.IsLowStock),
                    },
                    RecentActivities = d.Activities.AsEnumerable().Reverse().Take(20).ToList(),
                },
            });
        });

        api.MapGet("/reports/lifetime", (Ctx c) =>
        {
            var f = Sum(c.Data, DateTimeOffset.MinValue, DateTimeOffset.MaxValue);
            return Api.Ok(new StatsWrap
            {
                Stats = new LifetimeStats
                {
                    TotalRevenue = f.Revenue, TotalCogs = f.Cogs, TotalExpense = f.Expense, TotalProfit = f.Profit,
                    InventoryValue = c.Data.Products.Sum(p => p.StockOnHand * p.AverageCost), TotalOrders = f.Orders,
                },
            });
        });

        // The period cut into hours (day), days (week, month) or months (year): the points add up to the period.
        api.MapGet("/reports/revenue-series", (Ctx c, string? period, string? date) =>
        {
            var (from, to) = Range(period, date);
            var series = new List<SeriesPoint>();
            for (var t = from; t < to;)
            {
                var (next, label) = period switch
                {
                    "day" => (t.AddHours(1), t.ToString("HH'h'", Inv)),
                    "year" => (t.AddMonths(1), t.ToString("MM/yyyy", Inv)),
                    _ => (t.AddDays(1), t.ToString("dd/MM", Inv)),
                };
                var f = Sum(c.Data, t, next);
                series.Add(new SeriesPoint { Display = label, Revenue = f.Revenue, Cogs = f.Cogs, Expense = f.Expense, Profit = f.Profit });
                t = next;
            }
            return Api.Ok(new SeriesWrap { Series = series });
        });

        api.MapGet("/reports/cashflow", (Ctx c, string? period, string? date) =>
        {
            var (from, to) = Range(period, date);
            // Netted per kind, so a reversed expense or a refunded sale cancels its own movement.
            var byKind = c.Data.Moves.Where(m => m.At >= from && m.At < to).GroupBy(m => m.Kind).Select(g => g.Sum(m => m.Amount)).ToList();
            double income = byKind.Where(x => x > 0).Sum(), expense = byKind.Where(x => x < 0).Sum(x => -x);
            return Api.Ok(new
            {
                period = Label(period, from, to), total_income = income, total_expense = expense, net_cashflow = income - expense,
                accounts = Active(c.Data).Select(a => new { name = a.Name, balance = a.CurrentBalance }),
            });
        });

        api.MapGet("/reports/revenue-breakdown", (Ctx c, string? period, string? date) =>
        {
            var (from, to) = Range(period, date);
            var rs = c.Data.Revenues.Where(r => r.At >= from && r.At < to).ToList();
            double Of(Func<string, bool> kind) => rs.Where(r => kind(r.Kind)).Sum(r => r.Total - r.Tax);
            var f = Sum(c.Data, from, to);
            return Api.Ok(new
            {
                bida_table_amount = Of(k => k == "bida_table"), bida_order_amount = Of(k => k == "bida_order"),
                retail_amount = Of(k => k == "retail"), other_sales_amount = Of(k => k is not ("bida_table" or "bida_order" or "retail")),
                total_revenue = f.Revenue, cogs = f.Cogs, gross_profit = f.Revenue - f.Cogs,
                debt_collected = c.Data.Collected.Where(h => h.When >= from && h.When < to).Sum(h => h.Amount),
            });
        });

        api.MapGet("/reports/customer-debts", (Ctx c) => Api.Ok(new
        {
            rows = c.Data.Customers.Where(x => x.ReceivableBalance > 0).OrderByDescending(x => x.ReceivableBalance)
                .Select(x => new { name = x.Name, phone = x.Phone, balance = x.ReceivableBalance }),
        }));
    }

    private static IEnumerable<AccountItem> Active(BizData d) => d.Accounts.Where(a => !d.RetiredAccounts.Contains(a.Id));

    private static Figures Sum(BizData d, DateTimeOffset from, DateTimeOffset to)
    {
        var rs = d.Revenues.Where(r => r.At >= from && r.At < to).ToList();
        var es = d.Expenses.Where(e => e.CreatedAt >= from && e.CreatedAt < to).ToList();
        return new Figures(rs.Sum(r => r.Total - r.Tax), rs.Sum(r => r.Cogs), es.Sum(e => e.Subtotal),
            rs.Sum(r => r.Tax), es.Sum(e => e.TaxAmount), rs.Where(r => r.Total > 0).Select(r => r.DocNo).Distinct().Count());
    }

    /// <summary>Start (included) and end (excluded) of the period around a yyyy-MM-dd date, local time.</summary>
    private static (DateTimeOffset From, DateTimeOffset To) Range(string? period, string? date)
    {
        var d = DateTime.TryParseExact(date, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var x) ? x : DateTime.Today;
        var (from, to) = period switch
        {
            "day" => (d, d.AddDays(1)),
            "week" => (d.AddDays(-(((int)d.DayOfWeek + 6) % 7)), d.AddDays(7 - (((int)d.DayOfWeek + 6) % 7))),
            "year" => (new DateTime(d.Year, 1, 1), new DateTime(d.Year + 1, 1, 1)),
            _ => (new DateTime(d.Year, d.Month, 1), new DateTime(d.Year, d.Month, 1).AddMonths(1)),
        };
        return (new DateTimeOffset(from), new DateTimeOffset(to));
    }

    /// <summary>The period as the cash-flow heading shows it after "Dòng tiền kỳ ".</summary>
    private static string Label(string? period, DateTimeOffset from, DateTimeOffset to) => period switch
    {
        "day" => from.ToString("'ngày' dd/MM/yyyy", Inv),
        "week" => "tuần " + from.ToString("dd/MM", Inv) + " – " + to.AddDays(-1).ToString("dd/MM/yyyy", Inv),
        "year" => from.ToString("'năm' yyyy", Inv),
        _ => from.ToString("'tháng' MM/yyyy", Inv),
    };
}
