/*
 * Builds every reusable piece of the desktop screens in code: a fixed brush palette, text presets,
 * layout helpers, buttons, cards, form inputs, pickers, badges, stat tiles, table columns, and
 * empty, error and loading panels. Each helper returns a ready Avalonia control, and larger
 * helpers are assembled from smaller ones, such as Text into Title, Row into PageHeader, and
 * TemplateColumn into MoneyColumn. Money typed into MoneyBox is read back by ParseMoney and shown
 * with Fmt.Qty, while MoneyColumn shows values with Fmt.Money. Permission-gated helpers return a
 * hidden Panel, so callers always get a control to place. Controls hold no shared state beyond the
 * static brushes.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Controls;

/// <summary>
/// Helper giao diện viết hàng loạt — mọi màn hình dựng bằng những thứ này thay vì
/// lặp XML.
/// </summary>
public static class UI
{
    // ── Màu ──
    public static readonly IBrush Brand     = new SolidColorBrush(Color.Parse("#2563EB"));
    /// <summary>
    /// The brushes are created once as static readonly instances and shared by every control that
    /// uses them, so every screen draws with the same palette.
    /// </summary>
    public static readonly IBrush BrandDark = new SolidColorBrush(Color.Parse("#1D4ED8"));
    public static readonly IBrush BrandSoft = new SolidColorBrush(Color.Parse("#EFF6FF"));
    public static readonly IBrush Ink       = new SolidColorBrush(Color.Parse("#0F172A"));
    public static readonly IBrush InkMuted  = new SolidColorBrush(Color.Parse("#64748B"));
    public static readonly IBrush InkFaint  = new SolidColorBrush(Color.Parse("#94A3B8"));
    public static readonly IBrush Line      = new SolidColorBrush(Color.Parse("#E2E8F0"));
    public static readonly IBrush LineSoft  = new SolidColorBrush(Color.Parse("#F1F5F9"));
    public static readonly IBrush Surface   = Brushes.White;
    public static readonly IBrush Canvas    = new SolidColorBrush(Color.Parse("#F8FAFC"));
    public static readonly IBrush Success   = new SolidColorBrush(Color.Parse("#16A34A"));
    public static readonly IBrush SuccessSoft = new SolidColorBrush(Color.Parse("#DCFCE7"));
    public static readonly IBrush Danger    = new SolidColorBrush(Color.Parse("#DC2626"));
    public static readonly IBrush DangerSoft = new SolidColorBrush(Color.Parse("#FEE2E2"));
    public static readonly IBrush Warning   = new SolidColorBrush(Color.Parse("#D97706"));
    public static readonly IBrush WarningSoft = new SolidColorBrush(Color.Parse("#FEF3C7"));

    // ── Chữ ──
    public static TextBlock Text(string text, double size = 13, FontWeight weight = FontWeight.Normal,
        IBrush? color = null) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = color ?? Ink,
        VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap
    };

    /// <summary>
    /// The presets differ only in size, weight and colour. All of them inherit NoWrap and vertical
    /// centring from Text, so long strings stay on one line; use Wrap when text must break.
    /// </summary>
    public static TextBlock Title(string text) => Text(text, 20, FontWeight.Bold);
    public static TextBlock Heading(string text) => Text(text, 15, FontWeight.SemiBold);
    public static TextBlock Muted(string text) => Text(text, 12, FontWeight.Normal, InkMuted);
    public static TextBlock Faint(string text) => Text(text, 11, FontWeight.Normal, InkFaint);

    /// <summary>Chữ có xuống dòng — dùng cho lời báo lỗi, không tràn ngang cả cửa sổ.</summary>
    public static TextBlock Wrap(string text, double size = 13, IBrush? color = null) => new()
    {
        Text = text, FontSize = size, Foreground = color ?? Ink, TextWrapping = TextWrapping.Wrap
    };

    // ── Bố cục ──
    public static StackPanel Row(double spacing = 8, params Control[] children)
    {
        // Spacing is the first optional parameter ahead of the params array, so a caller must pass
        // it explicitly before listing children, for example Row(8, a, b).
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static StackPanel Col(double spacing = 8, params Control[] children)
    {
        // Children are added in argument order, which is also the top-to-bottom order on screen.
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// Returns an empty Panel that stretches horizontally and has no content of its own.
    /// </summary>
    public static Control Spacer() => new Panel { HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>Thẻ trắng viền mảnh, bo 12 — khung chuẩn của mọi trang.</summary>
    public static Border Card(Control content, double padding = 16) => new()
    {
        Child = content, Background = Surface, BorderBrush = Line,
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
        Padding = new Thickness(padding)
    };

    /// <summary>
    /// This is a 1-pixel-high filled Border with 6 units of space above and below it, not a stroke.
    /// </summary>
    public static Border Divider() => new()
    {
        Height = 1, Background = LineSoft, Margin = new Thickness(0, 6)
    };

    /// <summary>Dải đầu trang: tiêu đề + mô tả bên trái, nút thao tác bên phải.</summary>
    public static Border PageHeader(string title, string subtitle, params Control[] actions)
    {
        // Row is built first so it can be right-aligned. It goes into the Auto column, which sizes
        // to the buttons, while the star column takes the rest of the width for the title block.
        Control actionRow = Row(8, actions);
        actionRow.HorizontalAlignment = HorizontalAlignment.Right;

        // Tiêu đề bên trái, nút bên phải.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var left = Col(2, Text(title, 19, FontWeight.Bold), Muted(subtitle));
        Grid.SetColumn(left, 0);
        Grid.SetColumn(actionRow, 1);
        grid.Children.Add(left);
        grid.Children.Add(actionRow);

        // Only a bottom border is drawn, which separates the header strip from the page content
        // below it.
        return new Border
        {
            Child = grid,
            Background = Surface,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14)
        };
    }

    // ── Nút ──

    /// <summary>
    /// Nút chuẩn. `variant` là class style (primary/ghost/success/danger).
    /// </summary>
    public static Button Button(string text, Action? onClick = null, string variant = "ghost",
        bool enabled = true, bool compact = false)
    {
        // The variant string is added as a style class, so its look comes from styles that match
        // the class name. With no onClick, no Click handler is attached at all.
        var b = new Button
        {
            Content = text,
            IsEnabled = enabled,
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Classes.Add(variant);
        // Compact buttons (table rows, small toolbars) get a smaller padding and font.
        if (compact) { b.Padding = new Thickness(8, 3); b.FontSize = 12; b.MinHeight = 0; }
        if (onClick is not null) b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Nút icon vuông gọn (sửa/xoá trong bảng), thay cho cặp chữ "Sửa"/"Xoá" gây nhiễu
    /// thị giác. Màu icon đặt thẳng qua tham số.
    /// </summary>
    public static Button IconButton(string iconKey, Action onClick, string? tooltip = null,
        IBrush? color = null, double size = 15)
    {
        // The icon is fixed at 30×30 with MinHeight 0 and no padding, so a theme minimum height
        // cannot stretch it inside table rows. With no colour given, the icon uses InkMuted.
        var b = new Button
        {
            Content = Icons.Get(iconKey, size, color ?? InkMuted),
            Width = 30, Height = 30, MinHeight = 0,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The tooltip is attached only when the text is non-empty, so an empty string adds no tip.
        if (!string.IsNullOrEmpty(tooltip)) ToolTip.SetTip(b, tooltip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>IconButton chỉ hiện khi có quyền — cùng lý do ButtonIf: giao diện không
    /// vẽ ra thì người dùng không bấm thử rồi mới biết là không được phép.</summary>
    public static Control IconButtonIf(bool allowed, string iconKey, Action onClick,
        string? tooltip = null, IBrush? color = null)
        => allowed
            ? IconButton(iconKey, onClick, tooltip, color)
            : new Panel { IsVisible = false };

    // Rút gọn theo đúng ngữ nghĩa nút qua class style.
    public static Button PrimaryButton(string text, Action onClick) => Button(text, onClick, "primary");
    /// <summary>
    /// These wrappers differ only in the variant class they pass to Button. All of them leave the
    /// button enabled.
    /// </summary>
    public static Button GhostButton(string text, Action onClick) => Button(text, onClick, "ghost");
    public static Button SuccessButton(string text, Action onClick) => Button(text, onClick, "success");
    public static Button DangerButton(string text, Action onClick) => Button(text, onClick, "danger");

    /// <summary>
    /// Nút chỉ hiện khi có quyền. Khi không có quyền trả về một Panel ẩn:
    /// IsVisible=false thì không vẽ, không nhận pointer.
    /// </summary>
    public static Control ButtonIf(bool allowed, string text, Action onClick,
        string variant = "ghost")
        => allowed ? Button(text, onClick, variant) : new Panel { IsVisible = false };

    /// <summary>
    /// Thẻ bấm được: đổi nền/viền khi rê chuột, viền đậm màu chủ đạo khi đang chọn.
    /// Chỉ phản hồi chuột trái.
    /// </summary>
    public static Border CardButton(Control content, Action onClick, double width = double.NaN,
        bool selected = false, double padding = 10)
    {
        // The three brushes are chosen once from selected and captured by the handlers below. For
        // a selected card, hover keeps BrandSoft, so only the border changes while the pointer is
        // over it.
        var normalBg = selected ? BrandSoft : Surface;
        var hoverBg = selected ? BrandSoft : LineSoft;
        var normalBorder = selected ? Brand : Line;
        var card = new Border
        {
            Child = content, Padding = new Thickness(padding),
            Background = normalBg, BorderBrush = normalBorder,
            BorderThickness = new Thickness(selected ? 2 : 1), CornerRadius = new CornerRadius(12),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // NaN means no width is set, so the card sizes to its content. Any other value fixes the
        // width.
        if (!double.IsNaN(width)) card.Width = width;
        card.PointerEntered += (_, _) =>
        {
            // On hover, the border always turns Brand, even on an unselected card. PointerExited
            // restores the brushes captured at creation.
            card.Background = hoverBg;
            card.BorderBrush = Brand;
        };
        card.PointerExited += (_, _) =>
        {
            card.Background = normalBg;
            card.BorderBrush = normalBorder;
        };
        card.PointerPressed += (_, e) =>
        {
            // Presses from the right or middle button return early. A left press is marked handled
            // before onClick runs, so parent controls do not also react to the same press.
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            onClick();
        };
        return card;
    }

    // ── Nhập liệu ──
    /// <summary>Viền + focus ring xử lý ở style, không đặt qua BorderBrush cục bộ.</summary>
    public static TextBox Input(string watermark = "", string text = "", double width = double.NaN)
    {
        // A NaN width, the default, leaves the TextBox to size from its layout.
        var t = new TextBox { Watermark = watermark, Text = text };
        if (!double.IsNaN(width)) t.Width = width;
        return t;
    }

    /// <summary>
    /// Ô tìm kiếm. onChanged gọi SAU MỖI phím gõ: lọc trên dữ liệu đã tải ở client,
    /// không cần nút tìm riêng.
    /// </summary>
    public static TextBox SearchBox(string watermark, Action<string> onChanged, double width = 260)
    {
        // The callback receives an empty string rather than null when the box is cleared, so
        // filter code can call string methods directly.
        var box = Input(watermark, "", width);
        box.TextChanged += (_, _) => onChanged(box.Text ?? "");
        return box;
    }

    /// <summary>
    /// Ô nhập tiền, căn phải. Khi rời ô, chữ được đọc lại bằng ParseMoney và hiển thị
    /// theo định dạng số lượng; số không dương thì để trống.
    /// </summary>
    public static TextBox MoneyBox(double value = 0, double width = 150)
    {
        // The initial text is blank for zero or negative values, leaving the "0" watermark
        // visible. Text then holds formatted digits, so callers read the amount back through
        // ParseMoney, not double.Parse.
        var t = new TextBox
        {
            Text = value > 0 ? Fmt.Qty(value) : "",
            Width = width,
            Watermark = "0",
            TextAlignment = TextAlignment.Right
        };
        // Reformatting happens only on LostFocus, so typing is never rewritten mid-edit. For
        // example, typing "-5" becomes blank when focus leaves, because ParseMoney returns -5,
        // which is not positive.
        t.LostFocus += (_, _) =>
        {
            // Rounding of the displayed text depends on Fmt.Qty, but the parsed value used here is
            // the full double.
            var v = ParseMoney(t.Text);
            t.Text = v > 0 ? Fmt.Qty(v) : "";
        };
        return t;
    }

    /// <summary>
    /// Đọc số tiền người dùng gõ, chấp nhận cả dấu chấm lẫn dấu phẩy. Dấu cuối cùng được
    /// coi là dấu thập phân chỉ khi nó xuất hiện đúng một lần và theo sau không phải đúng
    /// 3 chữ số; ngược lại mọi dấu là dấu phân cách hàng nghìn. Lỗi thì trả về 0.
    /// </summary>
    public static double ParseMoney(string? raw)
    {
        // Null, empty or whitespace input yields 0, the same value as unparseable text, so callers
        // cannot tell the two apart.
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        // The sign is taken only from a leading '-' after whitespace. A '-' anywhere else is
        // dropped by the filter on the next line, so "5-" reads as 5.
        var negative = raw.TrimStart().StartsWith('-');
        // Every character except digits, ',' and '.' is discarded. For example, "1.500 đ" becomes
        // "1.500", and "abc" becomes empty and returns 0.
        var s = new string(raw.Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray());
        if (s.Length == 0) return 0;

        // The separator that appears last decides the candidate decimal mark. If neither '.' nor
        // ',' is present, both indexes are -1 and sep stays '\0', so the block below is skipped.
        var lastDot = s.LastIndexOf('.');
        var lastComma = s.LastIndexOf(',');
        var sep = lastDot > lastComma ? '.' : lastComma > lastDot ? ',' : '\0';
        if (sep != '\0')
        {
            // Decimals counts the digits after the last separator. For "1.234,56", pos is 5 and
            // decimals is 2, so ',' is the only comma and the result is "1234.56".
            var pos = Math.Max(lastDot, lastComma);
            var decimals = s.Length - pos - 1;
            // Exactly three trailing digits means a thousands group: "1,234" gives 1234, not
            // 1.234. A repeated separator also means grouping: "1.234.567" has two dots, so it
            // gives 1234567. A trailing separator, as in "5.", gives decimals 0 and becomes "5".
            var isDecimal = s.Count(c => c == sep) == 1 && decimals != 3 && decimals > 0;
            s = isDecimal
                ? s[..pos].Replace(",", "").Replace(".", "") + "." + s[(pos + 1)..]
                : s.Replace(",", "").Replace(".", "");
        }

        s = s.Replace(",", "").TrimEnd('.');
        // Input made only of separators ends here. For example, ".,," has ',' last with no digits
        // after it, so every separator is stripped and s is empty, which returns 0.
        if (s.Length == 0) return 0;
        // The rebuilt string is parsed with the invariant culture, so '.' is always the decimal
        // mark whatever the machine's locale. A parse failure returns 0.
        if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return 0;
        return negative ? -v : v;
    }

    /// <summary>
    /// ComboBox chọn từ danh sách; gọi onChanged mỗi lần chọn.
    /// </summary>
    public static ComboBox Combo<T>(IEnumerable<T> items, T? selected = default, double width = 200,
        Action<T?>? onChanged = null)
    {
        // Items are copied into a list, so later changes to the source enumerable do not reach the
        // ComboBox.
        var c = new ComboBox
        {
            ItemsSource = items.ToList(),
            Width = width,
        };
        // With no selected value, the first item is selected, but only when the list is not empty.
        // An empty list leaves nothing selected.
        if (selected is not null) c.SelectedItem = selected;
        else if (c.ItemCount > 0) c.SelectedIndex = 0;
        // The handler is attached after the initial selection, so setting the default does not
        // invoke onChanged. A selection that is not a T, or is cleared, arrives as default.
        if (onChanged is not null)
            c.SelectionChanged += (_, _) => onChanged(c.SelectedItem is T t ? t : default);
        return c;
    }

    /// <summary>
    /// Ô gõ để tìm rồi chọn — dùng cho CHỌN TỪ DANH SÁCH dài (khách hàng có hàng nghìn
    /// người). Không phải bộ lọc.
    ///
    /// Khớp qua Fmt.Match trên từng khóa của mục.
    /// <paramref name="keys"/> là các khóa tìm kiếm của một mục (tên, SĐT, mã thẻ); khóa
    /// đầu là tên, các khóa sau hiện nhạt dưới tên trong danh sách gợi ý.
    /// </summary>
    public static AutoCompleteBox SearchPicker<T>(IEnumerable<T> items, T? selected,
        Func<T, string> label, Func<T, IEnumerable<string>> keys,
        Action<T?> onChanged, string watermark = "Gõ để tìm…") where T : class
    {
        // A snapshot list is taken once. Items added to the source afterwards never appear as
        // suggestions.
        var source = items.ToList();
        // MinimumPrefixLength 0 together with a filter that accepts blank search lets the dropdown
        // offer the whole list before anything is typed. A non-blank search keeps an item if any
        // of its keys passes Fmt.Match.
        var box = new AutoCompleteBox
        {
            ItemsSource = source,
            Watermark = watermark,
            FilterMode = AutoCompleteFilterMode.Custom,
            MinimumPrefixLength = 0,
            MaxDropDownHeight = 320,
            HorizontalAlignment = HorizontalAlignment.Stretch,

            // Mỗi dòng gợi ý: tên đậm, các mã/SĐT nhạt bên dưới. Không tái dùng dòng đã dựng cho
            // mục khác, vì chữ trong dòng là của một mục.
            ItemSelector = (_, item) => item is T t ? label(t) : "",
            ItemFilter = (search, item) =>
                item is not T t ? false
                : string.IsNullOrWhiteSpace(search) ? true
                : keys(t).Any(k => Fmt.Match(k, search)),
            ItemTemplate = new FuncDataTemplate<T>((item, _) =>
                item is not { } t ? new TextBlock()
                : Col(1,
                    Text(label(t), 12.5, FontWeight.SemiBold),
                    string.Join(" · ",
                        keys(t).Skip(1).Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } code
                        ? Faint(code) : new TextBlock { IsVisible = false }), false),
        };

        // The initial selection is set before the handler is attached, so it does not fire
        // onChanged. Later selections pass null when the selected item is not a T.
        if (selected is not null) box.SelectedItem = selected;
        box.SelectionChanged += (_, _) => onChanged(box.SelectedItem as T);
        return box;
    }

    /// <summary>Nhãn nằm trên ô nhập.</summary>
    public static Control Field(string label, Control input)
    {
        // The form-field class lets styles target the label-and-input pair as one unit.
        var field = Col(4, Muted(label), input);
        field.Classes.Add("form-field");
        return field;
    }

    /// <summary>Hàng gồm nhiều ô nhập chia đều cột.</summary>
    public static Control FormRow(params Control[] fields)
    {
        // Each field gets an equal star column. Inner edges get 6 units of margin each, so
        // neighbours sit 12 apart while the outer edges stay flush. With three fields, the margins
        // are (0,0,6,0), (6,0,6,0) and (6,0,0,0). A single field gets none.
        var g = new Grid();
        var last = fields.Length - 1;
        for (var i = 0; i < fields.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            var f = fields[i];
            // The field's own HorizontalAlignment and Margin are overwritten, so any values a
            // caller set before passing it in are lost.
            f.HorizontalAlignment = HorizontalAlignment.Stretch;
            f.Margin = new Thickness(i == 0 ? 0 : 6, 0, i == last ? 0 : 6, 0);
            Grid.SetColumn(f, i);
            g.Children.Add(f);
        }
        return g;
    }

    // ── Huy hiệu / trạng thái ──
    public static Border Badge(string text, IBrush? bg = null, IBrush? fg = null) => new()
    {
        Child = new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = fg ?? InkMuted
        },
        Background = bg ?? LineSoft, CornerRadius = new CornerRadius(999),
        Padding = new Thickness(9, 3), HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The displayed text comes from Fmt.StatusLabel, while the colour is chosen from the raw
    /// status key. Both "cancelled" and "canceled" map to the danger style. Any unlisted key,
    /// including different casing, falls to the neutral badge.
    /// </summary>
    public static Border StatusBadge(string status)
    {
        // Matching is exact and case-sensitive on status, so "Paid" would take the default branch.
        var label = Fmt.StatusLabel(status);
        return status switch
        {
            "paid" or "completed" or "confirmed" or "available" or "served" or "empty" =>
                Badge(label, SuccessSoft, Success),
            "preparing" or "partial" or "pending" or "billing" or "waiting_payment" =>
                Badge(label, WarningSoft, Warning),
            "debt" or "cancelled" or "unpaid" or "canceled" or "returned" =>
                Badge(label, DangerSoft, Danger),
            "active" or "occupied" or "ordering" => Badge(label, BrandSoft, Brand),
            _ => Badge(label)
        };
    }

    // ── Ô thống kê ──
    public static Border StatTile(string label, string value, string? hint = null, IBrush? accent = null)
    {
        // The label is upper-cased with the invariant culture, so the result does not depend on
        // the machine's locale. The value line uses accent when given, otherwise Ink.
        var col = Col(3, Text(label.ToUpperInvariant(), 10.5, FontWeight.Bold, InkFaint),
            Text(value, 22, FontWeight.Bold, accent ?? Ink));
        // The hint line is added only for non-empty text, so tiles without hints are one line
        // shorter.
        if (!string.IsNullOrEmpty(hint)) col.Children.Add(Faint(hint));
        return new Border
        {
            Child = col, Background = Surface, BorderBrush = Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14), MinWidth = 175
        };
    }

    // ── Bảng ──
    /// <summary>
    /// Cột chữ (DataGridTextColumn) gắn với một binding, có thể kèm StringFormat.
    /// </summary>
    public static DataGridTextColumn Column(string header, string binding, double width = 0,
        bool star = false, string? format = null, bool bold = false) => new()
    {
        Header = header, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        Binding = new global::Avalonia.Data.Binding(binding) { StringFormat = format },
        Width = star
            ? new DataGridLength(width <= 0 ? 1 : width, DataGridLengthUnitType.Star)
            : width > 0 ? new DataGridLength(width) : DataGridLength.Auto
    };

    /// <summary>Cột tuỳ ý — ô là một Control bất kỳ (Badge trạng thái, nút thao tác...).</summary>
    public static DataGridTemplateColumn TemplateColumn<T>(string header, Func<T, Control> build,
        double width = 0, bool star = false) => new()
    {
        Header = header,
        CellTemplate = new FuncDataTemplate<T>((item, _) =>
        {
            // A null row yields an empty TextBlock and build is never called, so build can assume
            // a non-null item. Built cells are not recycled: their values and buttons belong to
            // one item, so a row reused for another item gets its cells built again.
            if (item is null) return new TextBlock();
            var content = build(item);
            // The 10-unit horizontal margin is set after build returns, so it replaces any margin
            // the built control set.
            content.Margin = new Thickness(10, 0);
            return content;
        }, false),
        Width = star
            ? new DataGridLength(width <= 0 ? 1 : width, DataGridLengthUnitType.Star)
            : width > 0 ? new DataGridLength(width) : DataGridLength.Auto
    };

    /// <summary>Cột tiền có định dạng VND.</summary>
    public static DataGridTemplateColumn MoneyColumn<T>(string header, Func<T, double> value,
        double width = 120, IBrush? accent = null) => TemplateColumn<T>(header,
            x =>
            {
                // The value is read once per cell. With no colour given, positive amounts use Ink
                // and zero or negative amounts use InkFaint. The column uses its fixed 120 width
                // rather than star sizing.
                var v = value(x);
                return new TextBlock
                {
                    Text = Fmt.Money(v), FontWeight = FontWeight.SemiBold,
                    Foreground = accent ?? (v > 0 ? Ink : InkFaint),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right
                };
            }, width);

    /// <summary>Runs a setup action on a control inside an initializer and returns it.</summary>
    public static T Apply<T>(this T item, Action<T> setup) { setup(item); return item; }

    public static DataGrid Table<T>(IEnumerable<T> items, params DataGridColumn[] columns)
    {
        // Rows are copied into a list at creation, so a later change to the source needs a new
        // ItemsSource or a new table. Columns are added in argument order.
        var g = new DataGrid { ItemsSource = items.ToList() };
        foreach (var c in columns) g.Columns.Add(c);
        return g;
    }

    // ── Trạng thái: trống / lỗi / đang tải ──
    /// <summary>
    /// Trạng thái trống khi dữ liệu LÀ rỗng — tách riêng với lỗi tải.
    /// </summary>
    public static Control Empty(string title, string? hint = null, string icon = "empty")
    {
        // The icon tile is built first, then the title, and the optional hint is appended below
        // them, so the hint stays under the title.
        var stack = Col(6,
            new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(18),
                Background = LineSoft, HorizontalAlignment = HorizontalAlignment.Center,
                Child = Icons.Get(icon, 30, InkFaint), Margin = new Thickness(0, 0, 0, 4)
            },
            new TextBlock
            {
                Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold,
                Foreground = InkMuted, HorizontalAlignment = HorizontalAlignment.Center
            });
        // The hint wraps and is capped at 420 wide, so a long explanation stays centred instead of
        // spanning the page.
        if (!string.IsNullOrEmpty(hint))
            stack.Children.Add(new TextBlock
            {
                Text = hint, FontSize = 12, Foreground = InkFaint,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420, TextAlignment = TextAlignment.Center
            });
        // Empty fills the available width, and its padding keeps the message well away from the
        // surrounding edges.
        return new Border
        {
            Child = stack,
            Padding = new Thickness(30, 46),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Trạng thái LỖI — tách khỏi trạng thái trống để người dùng phân biệt "chưa có dữ
    /// liệu" với "máy chủ trả lỗi". Có nút thử lại khi truyền retry.
    /// </summary>
    public static Control ErrorBox(string message, Action? retry = null)
    {
        // The message is capped at 520 wide and wrapped, so long server error text stays readable
        // and centred.
        var stack = Col(10,
            new Border
            {
                Width = 60, Height = 60, CornerRadius = new CornerRadius(17),
                Background = DangerSoft, HorizontalAlignment = HorizontalAlignment.Center,
                Child = Icons.Get("alert", 28, Danger)
            },
            new TextBlock
            {
                Text = message, FontSize = 13, Foreground = Danger,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 520, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        // The retry button appears only when a callback is passed. It reuses PrimaryButton and is
        // then centred under the message.
        if (retry is not null)
        {
            var btn = PrimaryButton("Thử lại", retry);
            btn.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(btn);
        }
        return new Border
        {
            Child = stack,
            Padding = new Thickness(30, 40),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The progress bar is indeterminate, so it shows activity without any percentage. Only the
    /// caption text can be changed.
    /// </summary>
    public static Control Loading(string message = "Đang tải dữ liệu…") => new Border
    {
        Child = Col(12,
            new ProgressBar { IsIndeterminate = true, Width = 200, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = message, Foreground = InkMuted, HorizontalAlignment = HorizontalAlignment.Center }),
        Padding = new Thickness(30, 50),
        VerticalAlignment = VerticalAlignment.Center
    };

    // ── Bố cục cuộn / nhiều cột ──
    public static ScrollViewer Scroll(Control content, double padding = 20) => new()
    {
        Content = new Border { Child = content, Padding = new Thickness(padding) },
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>Lưới nhiều cột cho POS/Hóa đơn — WrapPanel tự xuống dòng khi hẹp.</summary>
    public static WrapPanel CardGrid(double spacing = 12)
    {
        // Spacing comes from margins rather than from a spacing property. Right and bottom margins
        // are set on each child as it is added, so the last card in a row also carries a trailing
        // gap.
        var g = new WrapPanel { Orientation = Orientation.Horizontal };
        g.Children.CollectionChanged += (_, e) =>
        {
            // Only added items are handled. A removed child keeps its margin, and a child added
            // while not a Control is left as it is.
            if (e.NewItems is null) return;
            foreach (var item in e.NewItems)
                if (item is Control c) c.Margin = new Thickness(0, 0, spacing, spacing);
        };
        // Children must be added after this call for the margin handler to apply, which always
        // holds here because the panel starts empty.
        return g;
    }
}
