/*
 * Builds modal windows on one shared frame: Shell makes a fixed-width window whose height follows
 * its content up to 760, and Layout fills it with a three-row grid of header, scrolling body and
 * footer buttons. InfoAsync, ConfirmAsync and FormAsync first build button handlers that close a
 * window captured in a nullable local, then create the window, await ShowDialog and return
 * whatever flag a handler set. FormAsync stretches the caller's inputs and can run an async
 * validator before closing. ShowBillAsync previews a plain-text rendering of the receipt HTML and
 * passes the original HTML to its print and save actions.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace WelraRex.Desktop.Controls;

// Centered modals with a header + scrolling body + a footer action row, so wide content stays
// readable instead of stretching edge-to-edge across the window.
public static class Dialog
{
    /// <summary>
    /// SizeToContent.Height lets the height follow the body while the width stays fixed, so text
    /// wraps inside it; past MaxHeight the scrolling middle row takes over. Windows start
    /// non-resizable.
    /// </summary>
    private static Window Shell(string title, Control body, double width = 460)
        => new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = UI.Canvas,
            ShowInTaskbar = false,
            Content = body,
        };

    private static Control Layout(string title, Control content, Control buttons)
    {
        // The Auto rows keep header and footer at natural height and the star row gives the
        // scroller the rest, so long content scrolls while the action row stays visible.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var header = new Border
        {
            Background = UI.Surface,
            BorderBrush = UI.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14),
            Child = UI.Text(title, 15, FontWeight.Bold),
        };
        // With horizontal scrolling disabled, content is measured at the dialog width and wraps
        // instead of widening.
        var scroll = new ScrollViewer
        {
            Content = new Border { Child = content, Padding = new Thickness(20, 16) },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        var footer = new Border
        {
            Background = UI.Surface,
            BorderBrush = UI.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 12),
            Child = buttons,
        };
        Grid.SetRow(header, 0); Grid.SetRow(scroll, 1); Grid.SetRow(footer, 2);
        grid.Children.Add(header); grid.Children.Add(scroll); grid.Children.Add(footer);
        return grid;
    }

    // Message card with a leading tone icon for info / success / failure.
    public static async Task InfoAsync(Window owner, string title, string message, string icon = "info")
    {
        // Any icon name other than alert or success gets the brand colours, but the name is still
        // passed to Icons.Get unchanged.
        var (soft, tone) = icon switch
        {
            "alert" => (UI.DangerSoft, UI.Danger),
            "success" => (UI.SuccessSoft, UI.Success),
            _ => (UI.BrandSoft, UI.Brand),
        };
        var badge = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(13), Background = soft,
            Child = Icons.Get(icon, 24, tone),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var msg = UI.Wrap(message, 13);
        msg.VerticalAlignment = VerticalAlignment.Center;
        msg.Margin = new Thickness(13, 0, 0, 0);
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(badge, 0); Grid.SetColumn(msg, 1);
        body.Children.Add(badge); body.Children.Add(msg);

        // The handler must refer to a window built only after the button row, so the lambda reads
        // win at click time, when it is already set.
        Window? win = null;
        var ok = UI.PrimaryButton("Đã hiểu", () => win!.Close());
        var buttons = UI.Row(8, UI.Spacer(), ok); buttons.HorizontalAlignment = HorizontalAlignment.Right;
        win = Shell(title, Layout(title, body, buttons));
        await win.ShowDialog(owner);
    }

    public static Task ErrorAsync(Window owner, string message) => InfoAsync(owner, "Không thực hiện được", message, "alert");
    public static Task SuccessAsync(Window owner, string message) => InfoAsync(owner, "Thành công", message, "success");

    public static async Task<bool> ConfirmAsync(Window owner, string title, string message, string confirmText = "Đồng ý", string variant = "primary")
    {
        Window? win = null;
        // Stays false unless the confirm button runs, so cancelling or closing the window from its
        // title bar both return false.
        var result = false;
        var msg = UI.Wrap(message, 13);
        var no = UI.GhostButton("Huỷ", () => win!.Close());
        var yes = UI.Button(confirmText, () => { result = true; win!.Close(); }, variant, true);
        var buttons = UI.Row(8, UI.Spacer(), no, yes); buttons.HorizontalAlignment = HorizontalAlignment.Right;
        win = Shell(title, Layout(title, msg, buttons));
        await win.ShowDialog(owner);
        return result;
    }

    public static Task<bool> ConfirmDeleteAsync(Window owner, string what)
        => ConfirmAsync(owner, "Xác nhận xoá", $"Bạn chắc chắn muốn xoá {what}? Thao tác này không thể hoàn tác.", "Xoá", "danger");

    // Form dialog: caller supplies a panel of inputs. Returns true if user pressed Save.
    public static async Task<bool> FormAsync(Window owner, string title, Control form, string submitText = "Lưu", double width = 520, Func<Task<string?>>? validate = null)
    {
        Window? win = null;
        var accepted = false;
        var error = new TextBlock { Foreground = UI.Danger, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 0, 0, 4) };

        StretchFormFields(form);

        var body = UI.Col(12, error, form);

        var cancel = UI.GhostButton("Huỷ", () => win!.Close());
        Button? submit = null;
        submit = UI.Button(submitText, async () =>
        {
            if (validate != null)
            {
                // Disabling submit while the validator is awaited stops repeated clicks from
                // starting overlapping validations; finally re-enables it whether validation
                // passes, fails or throws.
                submit!.IsEnabled = false;
                try
                {
                    var problem = await validate();
                    // A null or empty result means valid; any other text is shown and the early
                    // return keeps the dialog open with accepted still false.
                    if (!string.IsNullOrEmpty(problem)) { error.Text = problem; error.IsVisible = true; return; }
                }
                finally { submit!.IsEnabled = true; }
            }
            accepted = true;
            win!.Close();
        }, "primary", true);

        // Primary action last (right).
        var buttons = UI.Row(8, UI.Spacer(), cancel, submit); buttons.HorizontalAlignment = HorizontalAlignment.Right;
        win = Shell(title, Layout(title, body, buttons), width);
        await win.ShowDialog(owner);
        return accepted;
    }

    // Form inputs default to Auto width, so a stretched parent can't grow them and a field with
    // no label ends up a sliver. Fields inside horizontal rows are left to share the room;
    // all other fields, and their inputs, are stretched to fill their width. The form itself
    // counts as a field when it carries the "form-field" marker.
    internal static void StretchFormFields(Control form)
    {
        // Marked descendants are collected first and the root appended after, so a marked form is
        // treated like any other field.
        var fields = form.GetLogicalDescendants().OfType<Control>()
            .Where(c => c.Classes.Contains("form-field")).ToList();
        if (form.Classes.Contains("form-field"))
        {
            fields.Add(form);
        }

        foreach (var field in fields)
        {
            // A field whose logical parent is a horizontal StackPanel is skipped entirely, leaving
            // the row to share width among its children.
            if (field.GetLogicalParent() is StackPanel sp && sp.Orientation == Orientation.Horizontal)
            {
                continue;
            }

            field.HorizontalAlignment = HorizontalAlignment.Stretch;
            // All inputs under the field are reset, including ones inside nested marked fields, so
            // an input under a skipped field is still stretched when an outer marked field
            // contains it.
            foreach (var input in field.GetLogicalDescendants().OfType<Control>())
            {
                if (input is TextBox or ComboBox or CheckBox or NumericUpDown)
                {
                    input.Width = double.NaN; // Avalonia's "Auto" marker
                    input.HorizontalAlignment = HorizontalAlignment.Stretch;
                }
            }
        }
    }

    // Generic panel: shows arbitrary content and a single submit action.
    public static async Task<bool> PanelAsync(Window owner, string title, Control content, Func<Task<string?>>? onSubmit = null, string submitText = "Xác nhận", double width = 720)
        => await FormAsync(owner, title, content, submitText, width, onSubmit);

    // Bill preview + print. Renders the bill HTML plain (tags stripped, <td>/<th> = columns on
    // a 44-column grid) for reading, and hands the HTML to the bill printer for printing or saving.
    public static async Task ShowBillAsync(Window owner, string title, string html, string fileHint = "hoa-don")
    {
        // Computed once and used by both the preview and the copy action; print and save always
        // receive the original html.
        var text = ToPlainText(html);
        var box = new TextBox
        {
            Text = text, IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"),
            FontSize = 12, MinHeight = 360, BorderThickness = new Thickness(1),
        };
        var note = UI.Row(8, Icons.Get("printer", 16, UI.Brand),
            UI.Wrap("Bấm “In hoá đơn” để mở hộp thoại in của máy — chọn máy in nhiệt và khổ giấy tại đó.", 12, UI.InkMuted));

        Window? win = null;
        var print = UI.Button("In hoá đơn", async () =>
        {
            // A non-null result is treated as an error message and shown in a dialog owned by the
            // caller's window.
            var error = BillPrinter.Print(html, fileHint);
            if (error != null) await ErrorAsync(owner, error);
        }, "primary", true);
        var save = UI.GhostButton("Lưu tệp", async () =>
        {
            var error = await BillPrinter.SaveAsAsync(win!, html, fileHint);
            if (error != null) await ErrorAsync(owner, error);
        });
        var copy = UI.GhostButton("Sao chép", async () =>
        {
            // If the box has no top level or clipboard, copying does nothing.
            var cb = TopLevel.GetTopLevel(box)?.Clipboard;
            if (cb != null) await cb.SetTextAsync(text);
        });
        var close = UI.GhostButton("Đóng", () => win!.Close());
        var buttons = UI.Row(8, copy, save, UI.Spacer(), close, print);

        win = Shell(title, Layout(title, UI.Col(12, note, box), buttons), 580);
        // Shell creates non-resizable windows; this one is reopened to resizing so a long receipt
        // can be enlarged.
        win.CanResize = true;
        await win.ShowDialog(owner);
    }

    // Bills are HTML; the in-app view needs the readable form. Table rows split into side-by-side
    // columns (th/td boundaries → a separator) laid out on a 44-character line.
    private static string ToPlainText(string html)
    {
        const System.Text.RegularExpressions.RegexOptions opts =
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline;
        var lines = System.Net.WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(html ?? "",
                "<(script|style|head)[^>]*>.*?</\\1>", "", opts),
                "<br\\s*/?>", "\n", opts),
                "</(td|th|span)>", "\u0001", opts),
                "</(tr|div|p|h[1-6]|li|table)>", "\n", opts),
                "<[^>]+>", ""))
            .Split('\n');
        // Cells are trimmed and blanks dropped, and lines left with no cells disappear, so empty
        // cells and blank lines leave no gaps.
        var rows = lines
            .Select(l => l.Split("\u0001").Select(c => c.Trim()).Where(c => c.Length > 0).ToArray())
            .Where(cells => cells.Length > 0)
            .ToList();

        static string Layout(string[] cells)
        {
            // A lone cell, such as a heading, passes through with no padding.
            if (cells.Length == 1) return cells[0];
            const int width = 44; // 80mm receipt paper at small print
            var left = string.Join("  ", cells[..^1]);
            var right = cells[^1];
            // Example: cells Tra sua, 2, 30.000 give a left side of Tra sua  2 (10 chars) and a
            // right side of 6, so gap = 44 - 10 - 6 = 28 and the amount ends at column 44. When
            // gap is 1 or less, the sides are joined with two spaces, the line runs past 44, and
            // the preview box wraps it.
            var gap = width - left.Length - right.Length;
            return gap > 1 ? left + new string(' ', gap) + right : left + "  " + right;
        }
        return string.Join("\n", rows.Select(Layout));
    }
}
