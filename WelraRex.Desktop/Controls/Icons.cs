/*
 * Builds small outline icons as Avalonia controls from simple shapes drawn on a 24×24 grid. Get
 * asks Build for the shape array that matches a key, adds those shapes to a fixed 24×24 Canvas,
 * and wraps the canvas in a Viewbox scaled to the requested size. The helpers Rct, Cir, Ln, Pl, Pg
 * and the others turn grid coordinates into positioned shapes, and all outlined shapes share the
 * Stroke thickness. ForRoute and ForVertical only map screen routes and business types to icon
 * keys, which callers then pass to Get. Unknown input never fails: Build falls back to a ring with
 * a dot, ForRoute to "dashboard", and ForVertical to "store".
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace WelraRex.Desktop.Controls;

public static class Icons
{
    private const double Stroke = 1.9;

    /// <summary>
    /// Every call builds brand-new shapes, canvas and Viewbox, so each returned control can be
    /// placed in exactly one spot in the visual tree. When color is null, UI.Ink is used for
    /// strokes and fills.
    /// </summary>
    public static Control Get(string key, double size = 20, IBrush? color = null)
    {
        var c = color ?? UI.Ink;
        // Every coordinate in Build assumes this 24×24 space. The transparent background lets the
        // whole square take part in hit testing, not only the thin strokes.
        var canvas = new Canvas { Width = 24, Height = 24, Background = Brushes.Transparent };
        // Shapes are added in array order, so a later shape in a Build arm paints over an earlier
        // one.
        foreach (var s in Build(key, c)) canvas.Children.Add(s);
        // Uniform stretch keeps the 24×24 proportions. Since Width and Height are both size, size
        // 20 scales every coordinate by 20/24.
        return new Viewbox { Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    }

    /// <summary>
    /// Outline-only rounded rectangle with its top-left corner at (x, y). Here r is the corner
    /// radius on both axes. With no Fill, the inside stays see-through, and the stroke extends half
    /// its thickness beyond w×h.
    /// </summary>
    static Shape Rct(double x, double y, double w, double h, double r, IBrush s)
    {
        var sh = new Rectangle { Width = w, Height = h, RadiusX = r, RadiusY = r, Stroke = s, StrokeThickness = Stroke, StrokeJoin = PenLineJoin.Round };
        Canvas.SetLeft(sh, x); Canvas.SetTop(sh, y);
        return sh;
    }
    /// <summary>Hình khối đặc (fill), xoay tùy chọn.</summary>
    static Shape Solid(double x, double y, double w, double h, double r, IBrush f, double rotate = 0)
    {
        // Filled with no stroke, so the drawn box is exactly w×h, unlike the Rct outline.
        var sh = new Rectangle { Width = w, Height = h, RadiusX = r, RadiusY = r, Fill = f };
        Canvas.SetLeft(sh, x); Canvas.SetTop(sh, y);
        // Rotation pivots on the shape's own center, while Canvas Left/Top still place the
        // unrotated box. A rotate of 0 leaves RenderTransform unset.
        if (rotate != 0) { sh.RenderTransform = new RotateTransform(rotate); sh.RenderTransformOrigin = Avalonia.RelativePoint.Center; }
        return sh;
    }
    /// <summary>Rectangle viền + quay.</summary>
    static Shape RctRot(double x, double y, double w, double h, double r, IBrush s, double rotate)
    {
        // Canvas position refers to the box before it turns. For "wrench", the 6.8×6.8 square at
        // (8.6, 2.6) turns 45° about its center (12, 6).
        var sh = Rct(x, y, w, h, r, s);
        sh.RenderTransform = new RotateTransform(rotate);
        sh.RenderTransformOrigin = Avalonia.RelativePoint.Center;
        return sh;
    }
    /// <summary>
    /// Converts center and radius to the bounding box Ellipse needs. Cir(12, 12, 9) becomes an
    /// 18×18 ellipse at left/top (3, 3).
    /// </summary>
    static Shape Cir(double cx, double cy, double r, IBrush s)
    {
        var sh = new Ellipse { Width = r * 2, Height = r * 2, Stroke = s, StrokeThickness = Stroke };
        Canvas.SetLeft(sh, cx - r); Canvas.SetTop(sh, cy - r);
        return sh;
    }
    /// <summary>Vành tròn + xoay (bounding box rx×ry quay quanh tâm).</summary>
    static Shape Ell(double cx, double cy, double rx, double ry, IBrush s, double rotate = 0)
    {
        // rx and ry are half-width and half-height. Rotation happens about the ellipse's center,
        // which is how "leaf" tilts its 12.8×7.6 outline by -45°.
        var sh = new Ellipse { Width = rx * 2, Height = ry * 2, Stroke = s, StrokeThickness = Stroke };
        Canvas.SetLeft(sh, cx - rx); Canvas.SetTop(sh, cy - ry);
        if (rotate != 0) { sh.RenderTransform = new RotateTransform(rotate); sh.RenderTransformOrigin = Avalonia.RelativePoint.Center; }
        return sh;
    }
    /// <summary>
    /// Filled disc with no stroke. r is the radius, so Dot(9, 19.4, 1.7, c) is a 3.4-unit disc
    /// spanning x 7.3 to 10.7.
    /// </summary>
    static Shape Dot(double cx, double cy, double r, IBrush f)
    {
        var sh = new Ellipse { Width = r * 2, Height = r * 2, Fill = f };
        Canvas.SetLeft(sh, cx - r); Canvas.SetTop(sh, cy - r);
        return sh;
    }
    /// <summary>
    /// Endpoints are absolute canvas points, so no Canvas.SetLeft/SetTop is needed. Round caps push
    /// each end 0.95 units past its endpoint.
    /// </summary>
    static Shape Ln(double x1, double y1, double x2, double y2, IBrush s)
        => new Line { StartPoint = new Avalonia.Point(x1, y1), EndPoint = new Avalonia.Point(x2, y2), Stroke = s, StrokeThickness = Stroke, StrokeLineCap = PenLineCap.Round };
    /// <summary>
    /// Open path through the points in order, with no closing segment back to the start.
    /// </summary>
    static Shape Pl(IBrush s, params double[] xy)
    {
        var pts = new List<Avalonia.Point>();
        // Reads xy as flat x,y pairs. An odd trailing value is skipped because the loop needs i +
        // 1 inside the array. For example, (2.6, 3.4, 5.2, 3.4) yields the points (2.6, 3.4) and
        // (5.2, 3.4).
        for (int i = 0; i + 1 < xy.Length; i += 2) pts.Add(new Avalonia.Point(xy[i], xy[i + 1]));
        return new Polyline { Points = pts, Stroke = s, StrokeThickness = Stroke, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
    }
    /// <summary>
    /// Same pairing as Pl, but Polygon closes the outline back to the first point, so the last edge
    /// is implicit and need not be listed.
    /// </summary>
    static Shape Pg(IBrush s, params double[] xy)
    {
        var pts = new List<Avalonia.Point>();
        for (int i = 0; i + 1 < xy.Length; i += 2) pts.Add(new Avalonia.Point(xy[i], xy[i + 1]));
        return new Polygon { Points = pts, Stroke = s, StrokeThickness = Stroke, StrokeJoin = PenLineJoin.Round };
    }

    /// <summary>
    /// Matches the exact, case-sensitive key and builds new shapes on every call. Any key with no
    /// arm, null included, reaches the discard arm and gets the ring with a center dot.
    /// </summary>
    static IEnumerable<Shape> Build(string key, IBrush c) => key switch
    {
        "dashboard" => new Shape[] { Rct(3, 3, 7.5, 7.5, 1.6, c), Rct(13.5, 3, 7.5, 4.5, 1.6, c), Rct(13.5, 10.5, 7.5, 10.5, 1.6, c), Rct(3, 13.5, 7.5, 7.5, 1.6, c) },
        "cart" => new Shape[] { Pl(c, 2.6, 3.4, 5.2, 3.4, 7.9, 15, 18.8, 15), Pl(c, 6.4, 6.8, 21, 6.8, 19.2, 12.6, 7.6, 12.6), Dot(9, 19.4, 1.7, c), Dot(17.4, 19.4, 1.7, c) },
        "receipt" => new Shape[] { Rct(4.8, 2.6, 14.4, 18.8, 1.6, c), Ln(8, 8, 16, 8, c), Ln(8, 12, 16, 12, c), Ln(8, 16, 13, 16, c) },
        "truck" => new Shape[] { Rct(1.6, 5.6, 12, 9.4, 1.5, c), Pl(c, 13.6, 8.6, 17.4, 8.6, 21, 12.2, 21, 15, 13.6, 15), Dot(6.4, 18, 1.8, c), Dot(17.2, 18, 1.8, c) },
        "box" => new Shape[] { Pg(c, 12, 2.6, 20.8, 7.2, 20.8, 16.8, 12, 21.4, 3.2, 16.8, 3.2, 7.2), Ln(3.2, 7.2, 12, 11.9, c), Ln(20.8, 7.2, 12, 11.9, c), Ln(12, 11.9, 12, 21.4, c) },
        "users" => new Shape[] { Cir(9.2, 8, 3.6, c), Pl(c, 2.6, 20.4, 2.6, 17.8, 5.2, 15.2, 13.2, 15.2, 15.8, 17.8, 15.8, 20.4), Cir(17.6, 8.6, 2.6, c), Pl(c, 18.4, 15.2, 19.6, 15.2, 21.6, 17.4, 21.6, 20.4) },
        "wallet" => new Shape[] { Rct(2.6, 5.4, 18.8, 13.2, 2.2, c), Ln(2.6, 10, 21.4, 10, c), Dot(17.4, 14.4, 1.5, c) },
        "chart" => new Shape[] { Ln(3, 20.6, 21, 20.6, c), Rct(5, 12, 3.6, 8.6, 0.8, c), Rct(10.2, 6.6, 3.6, 14, 0.8, c), Rct(15.4, 14.4, 3.6, 6.2, 0.8, c) },
        "sliders" => new Shape[] { Ln(3.4, 7, 20.6, 7, c), Ln(3.4, 12, 20.6, 12, c), Ln(3.4, 17, 20.6, 17, c), Cir(9, 7, 2.3, c), Cir(15.4, 12, 2.3, c), Cir(7, 17, 2.3, c) },
        "calendar" => new Shape[] { Rct(3, 5, 18, 16, 2, c), Ln(3, 10, 21, 10, c), Ln(8, 3, 8, 7, c), Ln(16, 3, 16, 7, c), Dot(8, 14, 1, c), Dot(12, 14, 1, c), Dot(16, 14, 1, c), Dot(8, 17.8, 1, c), Dot(12, 17.8, 1, c) },
        "payroll" => new Shape[] { Rct(2, 6, 20, 12, 2, c), Cir(12, 12, 3.2, c), Ln(5.4, 9.4, 5.4, 14.6, c), Ln(18.6, 9.4, 18.6, 14.6, c) },
        // ---- kho / admin / ngành ----
        "key" => new Shape[] { Cir(7.4, 12, 4.2, c), Ln(11.6, 12, 21, 12, c), Ln(17.6, 12, 17.6, 15.4, c), Ln(20.8, 12, 20.8, 16.2, c) },
        "undo" => new Shape[] { Pl(c, 8.8, 6.6, 3.6, 11.8, 8.8, 17), Pl(c, 3.6, 11.8, 14.4, 11.8, 18.2, 14.6, 18.2, 19.4) },
        "clipboard-check" => new Shape[] { Rct(4.6, 4, 14.8, 17.2, 1.8, c), Rct(8.8, 2, 6.4, 4, 1, c), Pl(c, 8.8, 13.4, 11.3, 15.9, 15.8, 10.6) },
        "clipboard-list" => new Shape[] { Rct(4.6, 4, 14.8, 17.2, 1.8, c), Rct(8.8, 2, 6.4, 4, 1, c), Ln(9.6, 11.4, 15.6, 11.4, c), Ln(9.6, 15.4, 15.6, 15.4, c), Dot(7.6, 11.4, 0.9, c), Dot(7.6, 15.4, 0.9, c) },
        "table" => new Shape[] { Ell(12, 9.6, 8.2, 3.4, c), Ln(12, 13, 12, 19.4, c), Ln(8.2, 20.4, 15.8, 20.4, c), Dot(3.4, 15.4, 1.5, c), Dot(20.6, 15.4, 1.5, c) },
        "chef" => new Shape[] { Cir(8.2, 8.4, 3.4, c), Cir(12, 7.2, 3.8, c), Cir(15.8, 8.4, 3.4, c), Pg(c, 6.2, 11.6, 17.8, 11.6, 17.8, 20.4, 6.2, 20.4), Ln(6.2, 16.6, 17.8, 16.6, c) },
        "book" => new Shape[] { Pg(c, 3, 4.2, 9.8, 4.2, 12, 6.4, 12, 20, 9.8, 17.8, 3, 17.8), Pg(c, 21, 4.2, 14.2, 4.2, 12, 6.4, 12, 20, 14.2, 17.8, 21, 17.8) },
        "leaf" => new Shape[] { Ell(14.2, 9.8, 6.4, 3.8, c, -45), Ln(3.6, 20.4, 11, 13, c) },
        "billiard" => new Shape[] { Cir(12, 12, 9, c), Cir(12, 12, 3.6, c) },
        "clock" => new Shape[] { Cir(12, 12, 8.8, c), Ln(12, 6.8, 12, 12, c), Ln(12, 12, 15.8, 14, c) },
        "eye" => new Shape[] { Ell(12, 12, 9.2, 5.4, c), Cir(12, 12, 2.7, c) },
        "wrench" => new Shape[] { RctRot(8.6, 2.6, 6.8, 6.8, 1.6, c, 45), Solid(10.7, 8.6, 2.6, 12.4, 1.3, c) },
        "store" => new Shape[] { Pl(c, 2.8, 9.2, 5, 3.8, 19, 3.8, 21.2, 9.2), Pg(c, 4, 9.2, 20, 9.2, 20, 20.4, 4, 20.4), Rct(9.4, 13.4, 5.2, 7, 0.6, c) },
        "pill" => new Shape[] { RctRot(6, 2.4, 12, 19.2, 6, c, 45), Ln(7.6, 16.4, 16.4, 7.6, c) },
        "files" => new Shape[] { Rct(3, 2.8, 12.6, 15.4, 1.6, c), Rct(8.4, 5.8, 12.6, 15.4, 1.6, c) },
        "register" => new Shape[] { Rct(2.6, 10, 18.8, 10.4, 1.8, c), Rct(6, 3.6, 10, 6.4, 1.2, c), Ln(6, 14.6, 10.6, 14.6, c), Dot(17.4, 14.6, 1.3, c) },
        "prescription" => new Shape[] { Rct(4, 2.6, 16, 18.8, 1.8, c), Ln(8.6, 11.4, 15.4, 11.4, c), Ln(12, 8, 12, 14.8, c), Ln(8.6, 17.6, 15.4, 17.6, c) },
        "medbag" => new Shape[] { Rct(2.6, 7, 18.8, 13.4, 2, c), Pl(c, 8.4, 7, 8.4, 3.8, 15.6, 3.8, 15.6, 7), Ln(12, 10.6, 12, 16.8, c), Ln(8.9, 13.7, 15.1, 13.7, c) },
        "tag" => new Shape[] { Pg(c, 21, 3, 21, 11.4, 11.4, 21, 3, 12.6, 12.6, 3), Dot(17.4, 6.6, 1.6, c) },
        "box-down" => new Shape[] { Rct(3, 9.6, 18, 11.4, 1.8, c), Ln(12, 2.4, 12, 8.4, c), Pl(c, 9, 5.6, 12, 8.6, 15, 5.6) },
        "clock-alert" => new Shape[] { Cir(10.6, 12.4, 8, c), Ln(10.6, 7.6, 10.6, 12.4, c), Ln(10.6, 12.4, 13.8, 14.2, c), Ln(20.8, 3.4, 20.8, 8.6, c), Dot(20.8, 11.4, 1.1, c) },
        "book-lock" => new Shape[] { Rct(4, 2.8, 16, 18.4, 1.8, c), Rct(9.2, 12, 5.6, 5.2, 0.9, c), Pl(c, 10.4, 12, 10.4, 10, 13.6, 10, 13.6, 12) },
        "link" => new Shape[] { RctRot(2.4, 9.2, 11.6, 5.6, 2.8, c, -35), RctRot(10, 9.2, 11.6, 5.6, 2.8, c, -35) },
        "refresh" => new Shape[] { RefreshRing(c), Pg(c, 18.4, 3.4, 21.6, 7.4, 16.6, 8) },
        "plus" => new Shape[] { Ln(12, 5, 12, 19, c), Ln(5, 12, 19, 12, c) },
        "close" => new Shape[] { Ln(6, 6, 18, 18, c), Ln(18, 6, 6, 18, c) },
        "search" => new Shape[] { Cir(10.4, 10.4, 6.6, c), Ln(15.4, 15.4, 20.2, 20.2, c) },
        "check" => new Shape[] { Pl(c, 5, 12.6, 9.8, 17.4, 19, 6.6) },
        "alert" => new Shape[] { Pg(c, 12, 3, 22, 20.4, 2, 20.4), Ln(12, 9.4, 12, 14.2, c), Dot(12, 17.2, 1.1, c) },
        "logout" => new Shape[] { Pl(c, 13.6, 3.8, 4, 3.8, 4, 20.2, 13.6, 20.2), Ln(9.6, 12, 20.8, 12, c), Pl(c, 17.4, 8.6, 20.8, 12, 17.4, 15.4) },
        "swap" => new Shape[] { Pl(c, 7.4, 4.2, 3.4, 8.2, 7.4, 12.2), Ln(3.4, 8.2, 15.6, 8.2, c), Pl(c, 16.6, 11.8, 20.6, 15.8, 16.6, 19.8), Ln(20.6, 15.8, 8.4, 15.8, c) },
        "trash" => new Shape[] { Ln(3.8, 6.2, 20.2, 6.2, c), Pg(c, 5.8, 6.2, 18.2, 6.2, 17, 21, 7, 21), Rct(9, 2.8, 6, 3.4, 0.9, c), Ln(10.2, 10.4, 10.2, 17, c), Ln(13.8, 10.4, 13.8, 17, c) },
        "pencil" => new Shape[] { Pg(c, 3.8, 20.2, 3.8, 16, 15.8, 4, 20, 8.2, 8, 20.2), Ln(13.8, 6, 18, 10.2, c) },
        "printer" => new Shape[] { Rct(6, 2.8, 12, 5.2, 1, c), Rct(2.8, 8, 18.4, 8.6, 1.8, c), Rct(6, 14, 12, 7.2, 1, c), Dot(18, 11.2, 1.1, c) },
        "building" => new Shape[] { Rct(4, 2.8, 16, 18.4, 1.8, c), Dot(9, 7.6, 1, c), Dot(15, 7.6, 1, c), Dot(9, 12, 1, c), Dot(15, 12, 1, c), Rct(10, 16.4, 4, 4.8, 0.6, c) },
        "user" => new Shape[] { Cir(12, 8, 4, c), Pl(c, 4.4, 20.4, 4.4, 17.6, 7.2, 14.8, 16.8, 14.8, 19.6, 17.6, 19.6, 20.4) },
        "empty" => new Shape[] { Pg(c, 12, 3.4, 20.4, 7.8, 20.4, 16.2, 12, 20.6, 3.6, 16.2, 3.6, 7.8), Ln(3.6, 7.8, 12, 12.2, c), Ln(20.4, 7.8, 12, 12.2, c) },
        "coffee" => new Shape[] { Pg(c, 3.4, 8.4, 16.4, 8.4, 15.2, 19.4, 4.6, 19.4), Pl(c, 16.4, 10.4, 19.6, 10.4, 20.8, 12.4, 19.6, 14.4, 16.1, 14.4), Ln(7.4, 2.6, 7.4, 5.8, c), Ln(11.4, 2.6, 11.4, 5.8, c) },
        "info" => new Shape[] { Cir(12, 12, 9, c), Ln(12, 11, 12, 16.6, c), Dot(12, 7.6, 1.15, c) },
        "success" => new Shape[] { Cir(12, 12, 9, c), Pl(c, 7.8, 12.2, 10.8, 15.2, 16.4, 8.8) },
        "shield" => new Shape[] { Pg(c, 12, 2.6, 20, 5.8, 20, 12, 12, 21.4, 4, 12, 4, 5.8), Pl(c, 8.6, 11.8, 11.2, 14.4, 15.6, 9.4) },
        "history" => new Shape[] { HistoryRing(c), Ln(12, 7.4, 12, 12, c), Ln(12, 12, 15.4, 13.8, c), Pl(c, 3.2, 5.2, 3.2, 9.6, 7.6, 9.6) },
        "gift" => new Shape[] { Rct(3.4, 10.4, 17.2, 10.2, 1.6, c), Ln(3.4, 14.2, 20.6, 14.2, c), Ln(12, 10.4, 12, 20.6, c), Pl(c, 12, 10.2, 9.2, 10.2, 7.9, 8.9, 7.9, 6.4, 9.2, 5.1, 10.6, 5.1, 12, 7.4), Pl(c, 12, 10.2, 14.8, 10.2, 16.1, 8.9, 16.1, 6.4, 14.8, 5.1, 13.4, 5.1, 12, 7.4) },
        _ => new Shape[] { Cir(12, 12, 8, c), Dot(12, 12, 2, c) }
    };

    /// <summary>
    /// Draws the open arc of the "refresh" icon. The Build arm adds the triangular arrowhead after
    /// this ring, so it sits on top.
    /// </summary>
    static Shape RefreshRing(IBrush c)
    {
        // Round caps round the ends of each dash, so the break in the ring has soft edges.
        var e = new Ellipse { Width = 16.4, Height = 16.4, Stroke = c, StrokeThickness = Stroke, StrokeLineCap = PenLineCap.Round };
        // The dash pattern and offset decide where the ring is broken. Changing either moves the
        // gap relative to the arrowhead polygon in the "refresh" arm.
        e.StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 20, 7.36842105263158 };
        e.StrokeDashOffset = 2.9473684210526314;
        // Centers the 16.4-wide ring on (12, 12): 3.8 + 16.4 / 2 = 12.
        Canvas.SetLeft(e, 3.8); Canvas.SetTop(e, 3.8);
        return e;
    }
    /// <summary>
    /// Draws the open ring for "history". That Build arm adds the clock hands and the arrow
    /// polyline near the break.
    /// </summary>
    static Shape HistoryRing(IBrush c)
    {
        var e = new Ellipse { Width = 17.6, Height = 17.6, Stroke = c, StrokeThickness = Stroke, StrokeLineCap = PenLineCap.Round };
        e.StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 22.105263157894736, 6.842105263157895 };
        // Together with the dash array, the offset sets where the gap falls. It must stay lined up
        // with the arrow polyline at (3.2, 5.2) to (7.6, 9.6) in the "history" arm.
        e.StrokeDashOffset = 12.631578947368421;
        // Centers the 17.6-wide ring on (12, 12): 3.2 + 17.6 / 2 = 12.
        Canvas.SetLeft(e, 3.2); Canvas.SetTop(e, 3.2);
        return e;
    }

    /// <summary>
    /// Returns only a key for Get, not a control. Several routes share one key: "sales" and
    /// "b-sale" both give "cart", and "sales-history" and "r-bills" both give "receipt". Any route
    /// not listed, null included, gets "dashboard".
    /// </summary>
    public static string ForRoute(string route) => route switch
    {
        "dashboard" => "dashboard", "sales" => "cart", "sales-history" => "receipt", "purchase" => "truck",
        "products" => "box", "partners" => "users", "money" => "wallet", "reports" => "chart", "settings" => "sliders",
        "hr-staff" => "users", "hr-schedule" => "calendar", "hr-payroll" => "payroll",
        "staff-accounts" => "key",
        "wh-returns" => "undo", "wh-check" => "clipboard-check",
        "r-floor" => "table", "r-kds" => "chef", "r-menu" => "book", "r-bills" => "receipt",
        "r-customers" => "user", "r-ingredients" => "leaf",
        "b-floor" => "billiard", "b-history" => "history", "b-activity" => "eye", "b-setup" => "wrench",
        "b-sale" => "cart", "b-customers" => "user", "b-suppliers" => "store", "b-guide" => "book",
        "p-pos" => "pill", "p-sales" => "files", "p-shift" => "register", "p-stocktake" => "clipboard-list",
        "p-prescriptions" => "prescription", "p-drugs" => "medbag", "p-batches" => "tag", "p-purchase" => "box-down",
        "p-expiry" => "clock-alert", "p-controlled" => "book-lock", "p-sync" => "link", "p-settings" => "sliders",
        _ => "dashboard"
    };

    /// <summary>
    /// Keys are matched exactly as written, including "bida". Every other value, null included,
    /// gets "store".
    /// </summary>
    public static string ForVertical(string businessType) => businessType switch
    {
        "restaurant" => "chef", "bida" => "billiard", "pharmacy" => "pill", _ => "store"
    };
}
