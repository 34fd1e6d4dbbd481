/*
 * Draws two charts directly in Render with an Avalonia DrawingContext, sharing one palette and one
 * text helper from the static Charts class. BarChart copies its labels and series once at
 * construction. On each render it scales all values to a rounded axis range, draws grid lines with
 * compact tick labels, lays out one group of bars per category and thins the category names to
 * fit. DonutChart keeps only slices with a positive value, draws each as a ring segment sized by
 * its share of the total, and writes that total in the hole.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Controls;

/// <summary>Custom, dependency-free charts drawn with Avalonia's immediate-mode drawing context.</summary>
public sealed record ChartSeries(string Name, IBrush Color, IReadOnlyList<double> Values);

/// <summary>
/// Shared palette, legend builder and text factory used by both charts; it holds no state beyond
/// the brushes.
/// </summary>
public static class Charts
{
    /// <summary>Five restrained, colour-blind-distinguishable categorical hues.</summary>
    public static readonly IBrush[] Categorical =
        [UI.Brand, UI.Success, new SolidColorBrush(Color.Parse("#7C3AED")), UI.Warning, new SolidColorBrush(Color.Parse("#0891B2"))];
    /// <summary>
    /// Fallback brush for every index past the categorical palette, so the sixth slice onward all
    /// share it.
    /// </summary>
    public static readonly IBrush Other = UI.InkFaint;

    /// <summary>
    /// Maps a series or slice position to a brush: indices 0 to 4 get distinct hues, and anything
    /// higher returns Other.
    /// </summary>
    public static IBrush ColorAt(int index) => index < Categorical.Length ? Categorical[index] : Other;

    /// <summary>High-contrast legend row that wraps instead of crowding onto one unreadable line.</summary>
    public static Control Legend(IEnumerable<(string Name, IBrush Color)> items)
    {
        // Items go into one row spaced 16 apart; each item is itself a row of swatch and name
        // spaced 6 apart.
        var row = UI.Row(16);
        foreach (var (name, color) in items)
        {
            // Small rounded square swatch, centred vertically against its caption.
            var dot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = color, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            row.Children.Add(UI.Row(6, dot, UI.Text(name, 11.5, FontWeight.Medium, UI.InkMuted)));
        }
        row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        return row;
    }

    /// <summary>
    /// Builds left-to-right text in the Inter typeface using the current culture; both charts
    /// measure its Width and Height to place labels.
    /// </summary>
    internal static FormattedText Label(string text, double size, IBrush brush)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Inter"), size, brush);
}

/// <summary>Grouped vertical bar chart with a gridded y-axis, rounded bars and end labels.</summary>
public sealed class BarChart : Control
{
    private readonly List<string> _labels;
    private readonly List<ChartSeries> _series;

    public BarChart(IEnumerable<string> labels, IEnumerable<ChartSeries> series)
    {
        // Inputs are copied once, so later changes to the caller's sequences do not reach the
        // chart.
        _labels = labels.ToList();
        _series = series.ToList();
        MinHeight = 260;
    }

    public override void Render(DrawingContext ctx)
    {
        var width = Bounds.Width; var height = Bounds.Height;
        // Bounds that are too small, or no data, draw nothing.
        if (width < 80 || height < 80 || _labels.Count == 0 || _series.Count == 0) return;

        // The left pad leaves room for right-aligned tick labels, and the bottom pad for category
        // names.
        const double padLeft = 78, padRight = 8, padTop = 14, padBottom = 30;
        var plotW = width - padLeft - padRight;
        var plotH = height - padTop - padBottom;
        if (plotW <= 0 || plotH <= 0) return;

        // The range always includes zero: min is clamped to at most 0, and with no values both
        // ends are 0.
        double max = _series.SelectMany(s => s.Values).DefaultIfEmpty(0).Max();
        double min = Math.Min(0, _series.SelectMany(s => s.Values).DefaultIfEmpty(0).Min());
        // A flat range would divide by zero, so all-zero data, for example, becomes 0 to 1.
        if (Math.Abs(max - min) < 1e-9) max = min + 1;
        double niceMax = NiceCeil(max);
        // The negative end is rounded outward the same way, so a min of -340 gives -500.
        double niceMin = min < 0 ? -NiceCeil(-min) : 0;
        double span = niceMax - niceMin;
        if (span <= 0) span = 1;
        // Maps a value to a pixel row: niceMin lands on the plot bottom and niceMax on padTop.
        double Y(double v) => padTop + plotH - (v - niceMin) / span * plotH;

        var grid = new Pen(UI.LineSoft, 1);
        var axis = new Pen(UI.Line, 1);
        const int ticks = 4;
        // Draws five grid lines at evenly spaced values; for 0 to 5000 they fall at 0, 1250, 2500,
        // 3750 and 5000.
        for (int t = 0; t <= ticks; t++)
        {
            double value = niceMin + span * t / ticks;
            double y = Y(value);
            ctx.DrawLine(grid, new Point(padLeft, y), new Point(width - padRight, y));
            var label = Charts.Label(Fmt.Compact(value), 10.5, UI.InkFaint);
            ctx.DrawText(label, new Point(padLeft - 8 - label.Width, y - label.Height / 2));
        }
        // When negatives exist, the zero line sits inside the plot and gets the stronger axis pen.
        if (niceMin < 0) ctx.DrawLine(axis, new Point(padLeft, Y(0)), new Point(width - padRight, Y(0)));

        int categories = _labels.Count;
        double slot = plotW / categories;
        int seriesCount = _series.Count;
        // Bars share 62% of each category slot, with 2-pixel gaps between them. With a 100-wide
        // slot and two series, each bar is 31 - 1 = 30 wide, and never under 3.
        double barW = Math.Max(3, slot * 0.62 / seriesCount - (2 * (seriesCount - 1)) / (double)seriesCount);
        for (int i = 0; i < categories; i++)
        {
            double x = padLeft + i * slot;
            double groupW = barW * seriesCount + 2 * (seriesCount - 1);
            // Centres the bar group in its slot; in that example the group is 62 wide and starts
            // 19 in.
            double startX = x + (slot - groupW) / 2;

            for (int s = 0; s < seriesCount; s++)
            {
                // A series shorter than the labels counts as zero for the missing categories.
                double value = i < _series[s].Values.Count ? _series[s].Values[i] : 0;
                double bx = startX + s * (barW + 2);
                // Bars run from the zero line to the value, upward for positive values and
                // downward for negative ones.
                double barTop = Y(Math.Max(value, 0));
                double barBottom = Y(Math.Min(value, 0));
                double h = Math.Abs(barBottom - barTop);
                // Nonzero bars thinner than a pixel are raised to 1 so they stay visible; exact
                // zeros are skipped.
                if (h < 1) h = value == 0 ? 0 : 1;
                if (h <= 0) continue;
                var rect = new Rect(bx, barTop, barW, h);
                double radius = Math.Min(4, barW / 2);
                // Only the end away from zero is rounded, with the radius capped at half the bar
                // width.
                var corner = value >= 0 ? new CornerRadius(radius, radius, 0, 0) : new CornerRadius(0, 0, radius, radius);
                ctx.DrawRectangle(_series[s].Color, null, new RoundedRect(rect, corner));
            }

            // Thin the category labels when they would collide.
            int stride = Math.Max(1, (int)Math.Ceiling(categories / Math.Max(1.0, plotW / 64)));
            // Aims for about one label per 64 pixels; 24 categories over 640 pixels give stride 3,
            // so every third category is labelled.
            if (i % stride == 0)
            {
                var label = Charts.Label(_labels[i], 10.5, UI.InkMuted);
                // The name is centred on its slot and may overhang it when wider.
                double lx = x + (slot - label.Width) / 2;
                ctx.DrawText(label, new Point(lx, padTop + plotH + 8));
            }
        }

        // Baseline re-stroked last so bars sit flush on it.
        ctx.DrawLine(axis, new Point(padLeft, padTop + plotH), new Point(width - padRight, padTop + plotH));
    }

    /// <summary>
    /// Rounds a positive value up to 1, 2 or 5 times a power of ten. For 3700 the magnitude is 1000
    /// and the normalized value 3.7, so the result is 5000. Zero or negative input returns 0.
    /// </summary>
    private static double NiceCeil(double v)
    {
        if (v <= 0) return 0;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(v)));
        var normalized = v / magnitude;
        var nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return nice * magnitude;
    }
}

/// <summary>Donut chart with the total in the centre.</summary>
public sealed class DonutChart : Control
{
    private readonly List<ChartSlice> _slices;

    public DonutChart(IEnumerable<ChartSlice> slices)
    {
        // Non-positive slices are dropped here, so colour indices follow the filtered order.
        _slices = slices.Where(s => s.Value > 0).ToList();
        MinHeight = 230;
    }

    public override void Render(DrawingContext ctx)
    {
        var width = Bounds.Width; var height = Bounds.Height;
        if (width < 60 || height < 60 || _slices.Count == 0) return;

        double total = _slices.Sum(s => s.Value);
        if (total <= 0) return;

        // The diameter fits the shorter side with a 4-pixel margin; cx keeps the donut against the
        // left edge rather than centring it horizontally.
        double diameter = Math.Min(width, height) - 8;
        double cx = diameter / 2 + 4;
        double cy = height / 2;
        double outer = diameter / 2;
        // The hole radius is 60% of the outer radius.
        double inner = outer * 0.6;

        // Angles start at the top; since y points down, increasing angles run clockwise.
        double start = -Math.PI / 2;
        var sliceStroke = new Pen(UI.Surface, 2);
        for (int i = 0; i < _slices.Count; i++)
        {
            // Each sweep is the slice's share of 2π; a value of 25 out of 100 sweeps a quarter
            // turn.
            double sweep = _slices[i].Value / total * Math.PI * 2;
            double end = start + sweep;
            if (sweep >= Math.PI * 2)
            {
                // A slice of the whole turn is a full ring: its arc would start and end at one
                // point and draw nothing.
                ctx.DrawGeometry(Charts.ColorAt(i), null, new CombinedGeometry(GeometryCombineMode.Exclude,
                    new EllipseGeometry(new Rect(cx - outer, cy - outer, outer * 2, outer * 2)),
                    new EllipseGeometry(new Rect(cx - inner, cy - inner, inner * 2, inner * 2))));
                break;
            }

            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                var p1 = new Point(cx + outer * Math.Cos(start), cy + outer * Math.Sin(start));
                var p2 = new Point(cx + outer * Math.Cos(end), cy + outer * Math.Sin(end));
                var p3 = new Point(cx + inner * Math.Cos(end), cy + inner * Math.Sin(end));
                var p4 = new Point(cx + inner * Math.Cos(start), cy + inner * Math.Sin(start));
                // Slices over half a turn set the large-arc flag, so their arcs take the long way
                // round.
                bool large = sweep > Math.PI;
                gc.BeginFigure(p1, isFilled: true);
                gc.ArcTo(p2, new Size(outer, outer), 0, large, SweepDirection.Clockwise);
                gc.LineTo(p3);
                // The inner arc runs back counter-clockwise, closing the wedge as a ring segment.
                gc.ArcTo(p4, new Size(inner, inner), 0, large, SweepDirection.CounterClockwise);
                gc.EndFigure(isClosed: true);
            }
            // A 2-pixel Surface-coloured stroke separates adjacent slices.
            ctx.DrawGeometry(Charts.ColorAt(i), sliceStroke, geo);
            start = end;
        }

        var totalLabel = Charts.Label("TỔNG", 9.5, UI.InkFaint);
        var totalValue = Charts.Label(Fmt.Compact(total), 15, UI.Ink);
        // The caption sits just above the total value, and both are centred horizontally on cx
        // around cy.
        ctx.DrawText(totalLabel, new Point(cx - totalLabel.Width / 2, cy - totalValue.Height / 2 - totalLabel.Height + 2));
        ctx.DrawText(totalValue, new Point(cx - totalValue.Width / 2, cy - totalValue.Height / 2 + 4));
    }
}
