/*
 * Builds the overview screen. FetchAsync loads the summary and a revenue series for the selected
 * period, plus lifetime totals, into fields. Build turns those fields into stat tiles, a bar
 * chart, a recent-activity list and a lifetime card. Picking a period in the combo updates _period
 * and starts a refresh, so the next fetch uses it. Only the summary call may fail outward; the
 * series and lifetime calls fall back to an empty list and null, and Build then hides the chart or
 * the lifetime card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelraRex.Core.Models;
using WelraRex.Core.Navigation;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class DashboardPage : PageBase
{
    private DashboardSummary _summary = new();
    private List<SeriesPoint> _series = new();
    private LifetimeStats? _lifetime;
    /// <summary>
    /// API period key: "day", "week", "month" or "year". PeriodLabel shows any other value as
    /// "Tháng".
    /// </summary>
    private string _period = "month";

    public DashboardPage(SessionService s) : base(s) { }
    protected override string PageTitle => "Tổng quan";
    protected override string PageSubtitle =>
        $"{MenuRegistry.VerticalDisplayName(Session.BusinessType)} · {Session.Business?.Name} · số liệu " +
        _period switch { "day" => "hôm nay", "week" => "tuần này", "year" => "năm nay", _ => "tháng này" };
    protected override Control[] HeaderActions() => new Control[]
    {
        UI.Combo(new[] { "Ngày", "Tuần", "Tháng", "Năm" }, PeriodLabel(_period), 120, v =>
        {
            // Inverse of PeriodLabel, turning the Vietnamese combo label back into the API key;
            // unrecognised labels fall back to "month".
            _period = v switch { "Ngày" => "day", "Tuần" => "week", "Năm" => "year", _ => "month" };
            RefreshAsync(false);
        }),
        RefreshButton()
    };

    private static string PeriodLabel(string p) => p switch { "day" => "Ngày", "week" => "Tuần", "year" => "Năm", _ => "Tháng" };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // This call is not wrapped in try, so a failed summary request propagates out of
        // FetchAsync, unlike the two optional calls below.
        _summary = await Api.DashboardAsync(_period, ct);
        // The series is anchored at today's local date, formatted yyyy-MM-dd.
        try { _series = await Api.RevenueSeriesAsync(_period, DateTime.Today.ToString("yyyy-MM-dd"), ct); }
        catch { _series = new List<SeriesPoint>(); }
        try { _lifetime = await Api.LifetimeStatsAsync(ct); }
        catch { _lifetime = null; }
    }

    protected override Control Build()
    {
        var m = _summary.Metrics;
        var headline = UI.CardGrid(12);
        headline.Children.Add(UI.StatTile("Doanh thu", Fmt.Money(m.Revenue), "Đã ghi nhận trong kỳ", UI.Brand));
        headline.Children.Add(UI.StatTile("Giá vốn hàng bán", Fmt.Money(m.Cogs), "Trừ khỏi doanh thu", null));
        headline.Children.Add(UI.StatTile("Chi phí vận hành", Fmt.Money(m.Expense), "Không gồm tiền nhập hàng", null));
        // The profit tile uses the danger colour only when profit is negative; zero counts as
        // success.
        headline.Children.Add(UI.StatTile("Lợi nhuận", Fmt.Money(m.Profit), "Doanh thu − giá vốn − chi phí", m.Profit >= 0 ? UI.Success : UI.Danger));
        headline.Children.Add(UI.StatTile("Tồn quỹ", Fmt.Money(m.CashBalance), "Tổng số dư các tài khoản", null));
        headline.Children.Add(UI.StatTile("Phải thu", Fmt.Money(m.ReceivableDebt), "Khách còn nợ", UI.Warning));
        headline.Children.Add(UI.StatTile("Phải trả", Fmt.Money(m.PayableDebt), "Nợ nhà cung cấp", UI.Danger));
        headline.Children.Add(UI.StatTile("Đơn hàng", Fmt.Number(m.SalesOrders), $"{m.Products} sản phẩm đang bán", null));
        // The low-stock tile appears only when at least one product is under its minimum. The two
        // VAT tiles appear only when either tax amount is positive, so a business with no tax
        // figures sees neither.
        if (m.LowStockProducts > 0) headline.Children.Add(UI.StatTile("Sắp hết hàng", Fmt.Number(m.LowStockProducts), "Sản phẩm dưới tồn tối thiểu", UI.Danger));
        if (m.OutputTax > 0 || m.InputTax > 0)
        {
            headline.Children.Add(UI.StatTile("VAT đầu ra", Fmt.Money(m.OutputTax), "Thuế thu hộ từ khách", null));
            headline.Children.Add(UI.StatTile("VAT đầu vào", Fmt.Money(m.InputTax), "Thuế được khấu trừ", null));
        }

        var page = UI.Col(16, headline);
        // This guard matters because BuildChart calls Max, which throws on an empty series.
        if (_series.Count > 0)
            page.Children.Add(UI.Card(UI.Col(12, UI.Heading("Doanh thu theo thời gian"), BuildChart()), 16));

        // Activity takes the star column. The lifetime card, when present, sits in the Auto column
        // at a fixed 300 width; otherwise activity fills the row alone.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var activityCard = UI.Card(UI.Col(12, UI.Heading("Hoạt động gần đây"), BuildActivity()), 16);
        Grid.SetColumn(activityCard, 0);
        row.Children.Add(activityCard);

        if (_lifetime is not null)
        {
            var life = UI.Card(UI.Col(10,
                UI.Heading("Luỹ kế từ đầu"),
                LifetimeRow("Tổng doanh thu", Fmt.Money(_lifetime.TotalRevenue)),
                LifetimeRow("Tổng giá vốn", Fmt.Money(_lifetime.TotalCogs)),
                LifetimeRow("Tổng chi phí", Fmt.Money(_lifetime.TotalExpense)),
                UI.Divider(),
                LifetimeRow("Lợi nhuận luỹ kế", Fmt.Money(_lifetime.TotalProfit), _lifetime.TotalProfit >= 0 ? UI.Success : UI.Danger),
                LifetimeRow("Giá trị tồn kho", Fmt.Money(_lifetime.InventoryValue)),
                LifetimeRow("Tổng đơn hàng", Fmt.Number(_lifetime.TotalOrders))
            ), 16);
            life.Width = 300;
            Grid.SetColumn(life, 1);
            row.Children.Add(life);
        }
        page.Children.Add(row);
        return UI.Scroll(page, 20);
    }

    /// <summary>
    /// Muted label on the left; the value is bold and right-aligned in an Auto column, optionally
    /// coloured, as the lifetime profit row does.
    /// </summary>
    private static Control LifetimeRow(string label, string value, IBrush? color = null)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var l = UI.Muted(label);
        var v = UI.Text(value, 13, FontWeight.Bold, color); v.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(l, 0); Grid.SetColumn(v, 1);
        g.Children.Add(l); g.Children.Add(v);
        return g;
    }

    private Control BuildChart()
    {
        // Revenue and profit share one scale: max is the largest value of either, so the tallest
        // bar reaches the full 150-high plot.
        var max = _series.Max(p => Math.Max(p.Revenue, p.Profit));
        // If every revenue and profit value is zero or negative, there is no usable scale, so an
        // empty state is shown instead.
        if (max <= 0) return UI.Empty("Chưa có dữ liệu doanh thu trong kỳ", null, "chart");
        // Biểu đồ cột lai: doanh thu (nền) + lợi nhuận (đậm) trên cùng một trục
        var chart = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Height = 200, VerticalAlignment = VerticalAlignment.Bottom };
        // Only the last 24 points are drawn; earlier ones are not reachable by scrolling.
        foreach (var p in _series.TakeLast(24))
        {
            // Example with max 2,000,000: revenue 1,000,000 gives a height of 75 and profit
            // 400,000 gives 30. Revenue bars are at least 3 high so zero periods stay visible.
            // Profit is clamped between 0 and the revenue height, so a loss draws no profit bar.
            var revH = Math.Max(3, p.Revenue / max * 150);
            var proH = Math.Max(0, Math.Min(revH, p.Profit / max * 150));
            var bar = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom, Width = 46 };
            // Label is revenue divided by 1000 with a "k" suffix.
            bar.Children.Add(new TextBlock { Text = Fmt.Number(p.Revenue / 1000) + "k", FontSize = 9, Foreground = UI.InkFaint, HorizontalAlignment = HorizontalAlignment.Center });
            var stack = new Panel { Height = 150, VerticalAlignment = VerticalAlignment.Bottom };
            // Both borders are bottom-aligned in the same 150-high Panel, so the darker profit bar
            // overlays the lower part of the revenue bar.
            stack.Children.Add(new Border { Height = revH, Background = UI.BrandSoft, CornerRadius = new CornerRadius(5, 5, 0, 0), VerticalAlignment = VerticalAlignment.Bottom });
            if (proH > 0) stack.Children.Add(new Border { Height = proH, Background = UI.Brand, CornerRadius = new CornerRadius(5, 5, 0, 0), VerticalAlignment = VerticalAlignment.Bottom });
            bar.Children.Add(stack);
            bar.Children.Add(new TextBlock { Text = p.Display, FontSize = 9.5, Foreground = UI.InkMuted, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            chart.Children.Add(bar);
        }
        var legend = UI.Row(16,
            UI.Row(6, new Border { Width = 12, Height = 12, Background = UI.BrandSoft, CornerRadius = new CornerRadius(3) }, UI.Faint("Doanh thu")),
            UI.Row(6, new Border { Width = 12, Height = 12, Background = UI.Brand, CornerRadius = new CornerRadius(3) }, UI.Faint("Lợi nhuận")));
        return UI.Col(10, new ScrollViewer { Content = chart, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }, legend);
    }

    private Control BuildActivity()
    {
        if (_summary.RecentActivities.Count == 0) return UI.Empty("Chưa có hoạt động nào", "Các giao dịch bán hàng, nhập hàng, thu chi sẽ hiện ở đây.", "empty");
        var list = UI.Col(0);
        // Shows at most 14 activities, in the order the summary provides them.
        foreach (var a in _summary.RecentActivities.Take(14))
        {
            // Receivable and payable share the payroll icon and differ only in colour; unknown
            // types get a muted receipt icon.
            var (icon, color) = a.Type switch { "sale" => ("cart", UI.Brand), "purchase" => ("truck", UI.Warning), "expense" => ("wallet", UI.Danger), "receivable" => ("payroll", UI.Success), "payable" => ("payroll", UI.Danger), _ => ("receipt", UI.InkMuted) };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            var ic = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(10), Background = UI.LineSoft, Child = Icons.Get(icon, 18, color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 11, 0) };
            var info = UI.Col(2, UI.Text(a.Title, 12.5, FontWeight.SemiBold), UI.Faint(Fmt.DateTime(a.OccurredAt)));
            var val = UI.Col(2, UI.Text(Fmt.Money(a.Amount), 13, FontWeight.Bold, UI.Ink), UI.StatusBadge(a.Status));
            val.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(ic, 0); Grid.SetColumn(info, 1); Grid.SetColumn(val, 2);
            row.Children.Add(ic); row.Children.Add(info); row.Children.Add(val);
            // The bottom-only border draws a separator line under each row.
            list.Children.Add(new Border { Child = row, Padding = new Thickness(0, 9), BorderBrush = UI.LineSoft, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        return list;
    }
}
