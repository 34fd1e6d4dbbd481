/*
 * Turns report JSON into Avalonia cards and tables without knowing its shape ahead of time. Card
 * flattens any element into label–value rows through Flatten, which walks nested objects and
 * arrays and formats each leaf with Scalar. ArrayTable lays out an array of objects as a grid
 * whose columns are the keys found in its items, and falls back to Card when no item is an object.
 * Scalar, FormatMaybeDate and Pretty are shared by both layouts, so numbers, booleans, dates and
 * key names read the same everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Controls
{
    /// <summary>
    /// Chiếu JSON sang UI cho màn báo cáo — thay vì in raw JSON. Không giả định cấu trúc đầu ra:
    /// JSON có gì in ngần ấy thì UI không vỡ khi báo cáo thay đổi.
    /// </summary>
    public static class JsonView
    {
        /// <summary>
        /// Undefined and null count as empty, as do an array with no items and an object with no
        /// properties. Strings, numbers and booleans never count as empty, not even an empty
        /// string.
        /// </summary>
        public static bool IsEmpty(JsonElement el) =>
            el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            || (el.ValueKind == JsonValueKind.Array && el.GetArrayLength() == 0)
            || (el.ValueKind == JsonValueKind.Object && !el.EnumerateObject().Any());

        /// <summary>Một object (đã gộp phẳng khóa lồng nhau) thành danh sách nhãn – giá trị.</summary>
        public static Control Card(string heading, JsonElement el, int maxRows = 60)
        {
            var rows = new List<(string key, string value)>();
            // Flatten checks the count before each step and stops once it holds more than 120, so
            // rows.Count reaches at most 121.
            Flatten(el, "", rows, 0);
            if (rows.Count == 0) return UI.Card(UI.Col(10, UI.Heading(heading), UI.Muted("Chưa có dữ liệu.")), 16);

            var list = UI.Col(0);
            var take = rows.Take(maxRows).ToList();
            foreach (var (key, value) in take)
            {
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var k = UI.Muted(Pretty(key));
                var v = UI.Text(value, 12.5, FontWeight.SemiBold);
                v.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(k, 0);
                Grid.SetColumn(v, 1);
                line.Children.Add(k);
                line.Children.Add(v);
                list.Children.Add(new Border
                {
                    Child = line,
                    Padding = new Thickness(0, 6),
                    BorderBrush = UI.LineSoft,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                });
            }
            // With 150 leaves, Flatten stops at 121 rows and 60 are shown, so the note can only say
            // that at least 61 remain.
            if (rows.Count > maxRows) list.Children.Add(UI.Faint($"… và {(rows.Count > 120 ? "ít nhất " : "")}{rows.Count - maxRows} dòng nữa"));
            return UI.Card(UI.Col(10, UI.Heading(heading), list), 16);
        }

        /// <summary>Mảng object thành bảng, cột lấy từ các khóa của các object (tối đa 9 cột).</summary>
        public static Control ArrayTable(string heading, JsonElement array, int maxRows = 200)
        {
            if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() == 0)
                return UI.Card(UI.Col(10, UI.Heading(heading), UI.Muted("Chưa có dữ liệu.")), 16);

            var take = array.EnumerateArray().Take(maxRows).ToList();
            // Columns come from the keys of the shown items, in the order first seen with
            // duplicates removed, and only the first nine are kept. Keys that appear only in items
            // past maxRows never become columns.
            var cols = take.Where(i => i.ValueKind == JsonValueKind.Object)
                .SelectMany(i => i.EnumerateObject().Select(p => p.Name)).Distinct().Take(9).ToList();
            // An array of scalars has no keys, so it is shown as flattened label–value rows
            // labelled by position instead.
            if (cols.Count == 0) return Card(heading, array, maxRows);

            var body = UI.Col(0);
            var header = new Grid();
            foreach (var _ in cols)
                header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            for (int i = 0; i < cols.Count; i++)
            {
                var h = UI.Text(Pretty(cols[i]), 11, FontWeight.Bold, UI.InkMuted);
                Grid.SetColumn(h, i);
                header.Children.Add(h);
            }
            body.Children.Add(new Border
            {
                Child = header,
                Padding = new Thickness(0, 8),
                BorderBrush = UI.Line,
                BorderThickness = new Thickness(0, 0, 0, 1),
            });

            foreach (var item in take)
            {
                var row = new Grid();
                foreach (var _ in cols)
                    row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                for (int i = 0; i < cols.Count; i++)
                {
                    var v = UI.Text(
                        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(cols[i], out var cell) ? Scalar(cell) : "",
                        12);
                    v.TextTrimming = TextTrimming.CharacterEllipsis;
                    Grid.SetColumn(v, i);
                    row.Children.Add(v);
                }
                body.Children.Add(new Border
                {
                    Child = row,
                    Padding = new Thickness(0, 7),
                    BorderBrush = UI.LineSoft,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                });
            }

            return UI.Card(UI.Col(10,
                UI.Row(8, UI.Heading(heading), UI.Spacer(), UI.Badge(array.GetArrayLength() + " dòng", UI.LineSoft, UI.Ink)),
                new ScrollViewer { Content = body, MaxHeight = 460, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }), 16);
        }

        /// <summary>
        /// Numbers whose absolute value is 1000 or more go through Fmt.Money and smaller ones
        /// through Fmt.Qty, so 1500 and -2000 are formatted as money while 12.5 is formatted as a
        /// quantity.
        /// </summary>
        private static string Scalar(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Number => Math.Abs(v.GetDouble()) >= 1000 ? Fmt.Money(v.GetDouble()) : Fmt.Qty(v.GetDouble()),
            JsonValueKind.True => "Có",
            JsonValueKind.False => "Không",
            JsonValueKind.String => FormatMaybeDate(v.GetString() ?? ""),
            JsonValueKind.Null => "—",
            _ => v.ToString(),
        };

        private static string FormatMaybeDate(string s)
        {
            // Định dạng ngày ISO như 2026-05-19T10:00:00+07:00 cho dễ đọc; giữ nguyên nếu không phải ngày.
            if (!DateTimeOffset.TryParse(s, out var dt)) return s;
            // TryParse alone accepts strings that are not ISO dates, so a value also needs at
            // least ten characters and a dash before it is reformatted. Exactly ten characters
            // means a date with no time part, which uses Fmt.Date.
            if (s.Length < 10 || !s.Contains('-')) return s;
            return s.Length <= 10 ? Fmt.Date(dt) : Fmt.DateTime(dt);
        }

        private static void Flatten(JsonElement el, string prefix, List<(string, string)> rows, int depth)
        {
            // Depth grows by one for each object or array level, so leaves more than three levels
            // below the element passed in are dropped.
            if (depth > 3 || rows.Count > 120) return;
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var p in el.EnumerateObject())
                        Flatten(p.Value, string.IsNullOrEmpty(prefix) ? p.Name : prefix + " · " + p.Name, rows, depth + 1);
                    break;
                case JsonValueKind.Array:
                    // Chỉ duỗi tối đa 15 phần tử đầu của mảng.
                    int i = 0;
                    foreach (var item in el.EnumerateArray())
                    {
                        // i is incremented before the recursive call, so item labels start at [1],
                        // and the sixteenth item onward is skipped.
                        if (i++ >= 15) break;
                        Flatten(item, $"{prefix} [{i}]", rows, depth + 1);
                    }
                    break;
                default:
                    var s = Scalar(el);
                    // Scalar gives a dash for null rather than an empty string, so this drops only
                    // blank strings.
                    if (!string.IsNullOrWhiteSpace(s)) rows.Add((prefix, s));
                    break;
            }
        }

        // "emp_id" -> "emp id" – dễ đọc hơn hẳn.
        public static string Pretty(string raw) => raw.Replace("_", " ");
    }
}
