/*
 * Builds a reports page from five API results that FetchAsync loads into fields and Build then
 * turns into controls. Lifetime totals and the revenue series arrive typed. The cashflow,
 * revenue-mix and debt reports arrive as raw JsonElement and are read through Report, Num and Str,
 * which give 0 or an empty string for absent or wrongly typed properties. Each fetch goes through
 * Safe, so a failing call keeps its fallback and the later calls still run. Each card builder
 * returns null when its data is unusable, and Build shows the empty state only when no section at
 * all was added.
 */
using System.Text.Json;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static WelraRex.Desktop.Controls.UI;
using static WelraRex.Desktop.Controls.Charts;

namespace WelraRex.Desktop.Views.Pages;

public sealed class ReportsPage : PageBase
{
    private LifetimeStats? _lifetime;
    /// <summary>
    /// A default JsonElement has ValueKind Undefined, so Report passes it through and every card
    /// builder returns null for a report that was never loaded or whose fetch failed.
    /// </summary>
    private JsonElement _cashflow, _debts, _breakdown;
    /// <summary>
    /// Nothing in this class changes _date after construction; only _period is switched by the
    /// header combo.
    /// </summary>
    private string _period = "month", _date = DateTime.Today.ToString("yyyy-MM-dd");
    private List<SeriesPoint> _series = [];

    public ReportsPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Báo cáo";
    protected override string PageSubtitle => "Doanh thu, dòng tiền, công nợ và thuế theo kỳ";

    /// <summary>
    /// Maps between the Vietnamese labels and the API period keys in both directions; any unmatched
    /// key shows as "Tháng", and any unmatched label becomes "month", then the new period is
    /// reloaded through RefreshAsync(false).
    /// </summary>
    protected override Control[] HeaderActions() =>
    [
        Combo(new[] { "Ngày", "Tuần", "Tháng", "Năm" },
            _period == "day" ? "Ngày" : _period == "week" ? "Tuần" : _period == "year" ? "Năm" : "Tháng",
            120, v => { _period = v == "Ngày" ? "day" : v == "Tuần" ? "week" : v == "Năm" ? "year" : "month"; RefreshAsync(false); }),
        RefreshButton()
    ];

    /// <summary>
    /// The calls are awaited one after another, and each field is overwritten with its result or
    /// with the fallback, so no stale value from the previous period survives a failed call.
    /// </summary>
    protected override async Task FetchAsync(CancellationToken ct)
    {
        _series = await Safe(() => Api.RevenueSeriesAsync(_period, _date, ct), []);
        _lifetime = await Safe<LifetimeStats?>(async () => await Api.LifetimeStatsAsync(ct), null);
        _cashflow = await Safe(() => Api.CashflowAsync(_period, _date, ct), default);
        _debts = await Safe(() => Api.CustomerDebtReportAsync(ct), default);
        _breakdown = await Safe(() => Api.RevenueBreakdownAsync(_period, _date, ct), default);
    }

    /// <summary>
    /// The bare catch swallows every exception, cancellation included, and returns the fallback, so
    /// FetchAsync itself never throws from these calls.
    /// </summary>
    private static async Task<T> Safe<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); } catch { return fallback; }
    }

    protected override Control Build()
    {
        var col = Col(16);

        // The lifetime row appears only when its fetch succeeded; profit turns Danger when below
        // zero.
        if (_lifetime is not null)
            col.Children.Add(Row(20,
                StatTile("Doanh thu luỹ kế", Fmt.Money(_lifetime.TotalRevenue), null, Brand),
                StatTile("Giá vốn luỹ kế", Fmt.Money(_lifetime.TotalCogs), null, null),
                StatTile("Chi phí luỹ kế", Fmt.Money(_lifetime.TotalExpense), null, null),
                StatTile("Lợi nhuận luỹ kế", Fmt.Money(_lifetime.TotalProfit), null,
                    _lifetime.TotalProfit >= 0 ? Success : Danger),
                StatTile("Tồn kho", Fmt.Money(_lifetime.InventoryValue), null, null)));

        // An empty list, including the [] fallback, skips the whole chart-and-table card.
        if (_series.Count > 0)
        {
            var g = Table(_series,
                TemplateColumn<SeriesPoint>("Kỳ",
                    p => Text(p.Display, 12.5, FontWeight.SemiBold, null),
                    160, false),
                MoneyColumn<SeriesPoint>("Doanh thu", p => p.Revenue, 150, Brand),
                MoneyColumn<SeriesPoint>("Giá vốn", p => p.Cogs, 150, null),
                MoneyColumn<SeriesPoint>("Chi phí", p => p.Expense, 150, null),
                TemplateColumn<SeriesPoint>("Lợi nhuận", p => new TextBlock
                {
                    Text = Fmt.Money(p.Profit),
                    FontWeight = FontWeight.Bold,
                    Foreground = p.Profit >= 0 ? Success : Danger,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                }, 150, false));
            g.MinHeight = 300;

            // Totals cover every point of the series; for example revenues 100 and 250 give "Doanh
            // thu 350".
            var footer = Row(24,
                Text("Cộng kỳ: ", 13, FontWeight.Bold, null),
                Text("Doanh thu " + Fmt.Money(_series.Sum(p => p.Revenue)), 13, FontWeight.SemiBold, Brand),
                Text("Lợi nhuận " + Fmt.Money(_series.Sum(p => p.Profit)), 13, FontWeight.SemiBold, Success));

            // Each series takes one value per point in the same order as the Display labels, and
            // the Categorical indices 0, 3 and 1 are repeated in the legend below so the colours
            // match.
            var chart = new BarChart(_series.Select(p => p.Display), new[]
            {
                new ChartSeries("Doanh thu", Categorical[0], _series.Select(p => p.Revenue).ToList()),
                new ChartSeries("Giá vốn", Categorical[3], _series.Select(p => p.Cogs).ToList()),
                new ChartSeries("Lợi nhuận", Categorical[1], _series.Select(p => p.Profit).ToList())
            }) { Height = 280 };
            var legend = Legend([("Doanh thu", Categorical[0]), ("Giá vốn", Categorical[3]), ("Lợi nhuận", Categorical[1])]);

            col.Children.Add(Card(Col(12,
                Heading("Doanh thu · giá vốn · lợi nhuận theo kỳ"),
                legend,
                chart,
                Divider(),
                g,
                footer), 16));
        }

        var cashflowCard = BuildCashflowCard();
        var breakdownCard = BuildBreakdownCard();
        // The grid is added when at least one side exists; a missing side becomes an empty Panel
        // so the present card still takes only its own half.
        if (cashflowCard is not null || breakdownCard is not null)
        {
            var two = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            var left = cashflowCard ?? new Panel();
            var right = breakdownCard ?? new Panel();
            left.Margin = new Thickness(0, 0, 8, 0);
            right.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            two.Children.Add(left);
            two.Children.Add(right);
            col.Children.Add(two);
        }

        var debtCard = BuildDebtCard();
        if (debtCard is not null) col.Children.Add(debtCard);

        // Empty state only when the lifetime row, series card, cashflow/breakdown grid and debt
        // card were all skipped.
        return col.Children.Count == 0
            ? Empty("Chưa có dữ liệu báo cáo", "Phát sinh giao dịch rồi quay lại đây.", "chart")
            : Scroll(col, 20);
    }

    /// <summary>
    /// Unwraps an optional "report" envelope: {"report":{…}} yields the inner object, while
    /// anything else, including non-objects, is returned as is.
    /// </summary>
    private static JsonElement Report(JsonElement el) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty("report", out var r) ? r : el;

    /// <summary>
    /// A missing property, a non-number such as "500" in quotes, or a non-object element all read
    /// as 0.
    /// </summary>
    private static double Num(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : 0;

    /// <summary>
    /// Gives "" for a missing property, a non-string value, a JSON null or a non-object element.
    /// </summary>
    private static string Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private Control? BuildCashflowCard()
    {
        var report = Report(_cashflow);
        if (report.ValueKind != JsonValueKind.Object) return null;

        double income = Num(report, "total_income"), expense = Num(report, "total_expense"),
               net = Num(report, "net_cashflow");

        var body = Col(12,
            Heading("Dòng tiền kỳ " + (Str(report, "period") is { Length: > 0 } pd ? pd : PeriodLabel())),
            Row(12,
                StatTile("Tiền vào", Fmt.Money(income), null, Success),
                StatTile("Tiền ra", Fmt.Money(expense), null, Danger),
                StatTile("Còn lại", Fmt.Money(net), null, net >= 0 ? Brand : Danger)));

        // The chart needs income or expense above zero; a non-zero net alone shows the "no
        // transactions" note instead.
        if (income > 0 || expense > 0)
        {
            var chart = new BarChart(new[] { "Tiền vào", "Tiền ra", "Còn lại" },
                new[] { new ChartSeries("Dòng tiền", Categorical[0], new[] { income, expense, net }) })
            { Height = 200 };
            body.Children.Add(chart);
        }
        else
        {
            body.Children.Add(Muted("Kỳ này chưa phát sinh thu chi."));
        }

        // TryGetProperty is safe here because report was checked to be an Object above.
        if (report.TryGetProperty("accounts", out var accs) && accs.ValueKind == JsonValueKind.Array)
        {
            var list = Col(0);
            // any stays false for an empty array, so no divider or heading is added without at
            // least one account.
            bool any = false;
            foreach (var a in accs.EnumerateArray())
            {
                any = true;
                double bal = Num(a, "balance");
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var nameT = Muted(Str(a, "name"));
                // Negative fund balances are drawn in Danger, zero and positive in Ink.
                var balT = Text(Fmt.Money(bal), 12.5, FontWeight.SemiBold,
                    bal < 0 ? Danger : Ink);
                balT.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(nameT, 0); Grid.SetColumn(balT, 1);
                grid.Children.Add(nameT); grid.Children.Add(balT);
                list.Children.Add(new Border
                {
                    Child = grid, Padding = new Thickness(0, 6),
                    BorderBrush = LineSoft, BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }
            if (any)
            {
                body.Children.Add(Col(8,
                    Divider(),
                    Muted("Số dư tài khoản quỹ"),
                    list));
            }
        }

        return Card(body, 16);
    }

    private Control? BuildBreakdownCard()
    {
        var report = Report(_breakdown);
        if (report.ValueKind != JsonValueKind.Object) return null;

        // Cơ cấu doanh thu — bán tại bàn bida tách theo khoản để biết bán nước hay tiền giờ chiếm bao nhiêu.
        var slices = new List<ChartSlice>
        {
            new("Tiền giờ bàn", Num(report, "bida_table_amount")),
            new("Đồ ăn, thức uống tại bàn", Num(report, "bida_order_amount")),
            new("Bán lẻ", Num(report, "retail_amount")),
            new("Doanh thu khác", Num(report, "other_sales_amount"))
        }.Where(s => s.Value > 0).ToList();

        // The total comes from total_revenue, not from the slices, so shares need not add to 100;
        // slices 300 and 200 with total 600 show 50% and 33.3%.
        double revenue = Num(report, "total_revenue");
        double cogs = Num(report, "cogs");
        double profit = Num(report, "gross_profit");

        var body = Col(12, Heading("Cơ cấu doanh thu"));

        if (slices.Count == 0)
        {
            body.Children.Add(Muted("Kỳ này chưa phát sinh doanh thu."));
        }
        else
        {
            var donut = new DonutChart(slices) { Height = 210 };
            var legend = Col(8);
            // ColorAt uses the index in the filtered list, so colours follow slice order after
            // zero-value items were dropped.
            for (int i = 0; i < slices.Count; i++)
            {
                // A zero or missing total gives 0% instead of dividing by zero.
                double pct = revenue > 0 ? slices[i].Value / revenue * 100 : 0;
                var swatch = new Border
                {
                    Width = 10, Height = 10, CornerRadius = new CornerRadius(3),
                    Background = ColorAt(i), VerticalAlignment = VerticalAlignment.Center
                };
                var line = Col(1,
                    Text(slices[i].Label, 12, FontWeight.SemiBold, null),
                    Faint(Fmt.Money(slices[i].Value) + " · " + Fmt.Percent(pct)));
                line.Margin = new Thickness(8, 0, 0, 0);
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                Grid.SetColumn(swatch, 0);
                Grid.SetColumn(line, 1);
                row.Children.Add(swatch);
                row.Children.Add(line);
                legend.Children.Add(row);
            }
            legend.VerticalAlignment = VerticalAlignment.Center;

            var split = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            donut.Width = 210;
            Grid.SetColumn(donut, 0);
            Grid.SetColumn(legend, 1);
            split.Children.Add(donut);
            split.Children.Add(legend);
            body.Children.Add(split);
        }

        // The totals are shown even when there are no slices, reading 0 for missing fields.
        body.Children.Add(Divider());
        body.Children.Add(SumRow("Tổng doanh thu", revenue, Brand));
        body.Children.Add(SumRow("Giá vốn hàng bán", cogs, null));
        body.Children.Add(SumRow("Lợi nhuận gộp", profit, profit >= 0 ? Success : Danger));

        double collected = Num(report, "debt_collected");
        // Debt collected is listed only when positive.
        if (collected > 0) body.Children.Add(SumRow("Thu hồi công nợ", collected, InkMuted));

        return Card(body, 16);
    }

    /// <summary>
    /// Label takes the star column and the amount sits right-aligned in the auto column, so amounts
    /// line up across rows.
    /// </summary>
    private static Control SumRow(string label, double value, IBrush? color)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var lbl = Muted(label);
        var val = Text(Fmt.Money(value), 13, FontWeight.Bold, color);
        val.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(lbl, 0); Grid.SetColumn(val, 1);
        grid.Children.Add(lbl); grid.Children.Add(val);
        return grid;
    }

    private Control? BuildDebtCard()
    {
        var report = Report(_debts);
        if (report.ValueKind != JsonValueKind.Object) return null;
        // A report without a "rows" array yields no card at all.
        if (!report.TryGetProperty("rows", out var rowsEl) || rowsEl.ValueKind != JsonValueKind.Array) return null;

        // When balance is 0 or missing the row falls back to receivable_balance; e.g. balance 0
        // and receivable_balance 120000 give 120000. Unnamed rows and non-positive balances are
        // dropped, and only the 15 largest debts are kept.
        var rows = rowsEl.EnumerateArray().Select(x => new DebtorRow(
            Str(x, "name"), Str(x, "phone"),
            Num(x, "balance") != 0 ? Num(x, "balance") : Num(x, "receivable_balance")))
            .Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.Balance > 0)
            .OrderByDescending(x => x.Balance).Take(15).ToList();
        if (rows.Count == 0) return null;

        var chart = new BarChart(rows.Select(x => x.Name),
            new[] { new ChartSeries("Đang nợ", Categorical[3], rows.Select(x => x.Balance).ToList()) })
        { Height = 240 };

        var table = Table(rows,
            Column("Khách hàng", "Name", 2, true, null),
            Column("Điện thoại", "Phone", 150, false, null),
            MoneyColumn<DebtorRow>("Đang nợ", x => x.Balance, 160, Danger));
        table.MinHeight = 220;

        return Card(Col(12,
            Heading("Công nợ khách hàng"),
            Muted($"Tổng phải thu {Fmt.Money(rows.Sum(x => x.Balance))} từ {rows.Count} khách."),
            chart,
            table), 16);
    }

    /// <summary>
    /// Any unrecognised period reads as "tháng", the same default the combo uses.
    /// </summary>
    private string PeriodLabel() => _period switch
    { "day" => "ngày", "week" => "tuần", "year" => "năm", _ => "tháng" };
}
