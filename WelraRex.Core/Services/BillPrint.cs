/*
 * Turns a BillData snapshot into one self-contained HTML page for 58 mm or 80 mm thermal paper,
 * and patches HTML pages received from the server. Build writes CSS, shop header, info rows, item
 * table, totals, an optional QR image and an auto-print script in that order, escaping all text
 * through Esc. InjectQr and EnsureAutoPrint insert before the last </body> and return the input
 * untouched when their content is already present. No amount is recalculated; BillData figures are
 * printed as given.
 */
using System.Text;

namespace WelraRex.Core.Services;

/// <summary>Một dòng trên hoá đơn.</summary>
public sealed class BillLine
{
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    /// <summary>
    /// Build prints LineTotal as supplied; it is not computed from Quantity and UnitPrice, so the
    /// caller keeps them consistent.
    /// </summary>
    public double LineTotal { get; set; }
    public string? Note { get; set; }
}

/// <summary>Dữ liệu đủ để dựng hoá đơn mà không cần gọi mạng.</summary>
public sealed class BillData
{
    public string Title { get; set; } = "HOÁ ĐƠN BÁN HÀNG";
    public string ShopName { get; set; } = "";
    public string? ShopAddress { get; set; }
    public string? ShopPhone { get; set; }
    public string? ShopTaxCode { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.Now;
    public string CustomerName { get; set; } = "Khách lẻ";
    public string? CustomerPhone { get; set; }
    public string? CashierName { get; set; } = "";
    public List<BillLine> Lines { get; set; } = new();
    /// <summary>
    /// These totals are printed as given. Discount and Tax rows appear only when above zero, a
    /// change row only when Paid exceeds Total, and the debt row only when Debt is above zero.
    /// </summary>
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    public double Tax { get; set; }
    public double Total { get; set; }
    public double Paid { get; set; }
    public double Debt { get; set; }
    public string Method { get; set; } = "cash";
    public string? Note { get; set; }
    /// <summary>Chuỗi VietQR đã dựng. Rỗng là không in mã.</summary>
    public string QrPayload { get; set; } = "";
    public string QrCaption { get; set; } = "";
}

/// <summary>
/// Dựng hoá đơn thành một trang HTML tự chứa cho in nhiệt 58/80mm.
///
/// Điểm quan trọng: mã QR được nhúng thẳng vào đây dưới dạng <c>data:image/png;base64</c>,
/// nên khách cầm hoá đơn giấy vẫn chuyển khoản được phần thiếu hoặc tiền nợ.
/// </summary>
public static class BillHtml
{
    public const string Paper80 = "80mm";
    public const string Paper58 = "58mm";

    /// <param name="paper">"80mm" hoặc "58mm". Giá trị khác thì dùng 80mm.</param>
    public static string Build(BillData bill, string paper = Paper80)
    {
        // The match is exact and case-sensitive. Only "58mm" gives the narrow layout with an 11px
        // base font and a 108px QR. Any other value, "58MM" included, gives 80mm with 12px and
        // 132px.
        var narrow = paper == Paper58;
        var width = narrow ? "58mm" : "80mm";
        var fs = narrow ? 11 : 12;

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\">");
        sb.Append("<title>").Append(Esc(bill.Title)).Append(' ').Append(Esc(bill.InvoiceNo)).Append("</title>");
        sb.Append("<style>");
        sb.Append($"@page{{size:{width} auto;margin:3mm}}");
        sb.Append("*{box-sizing:border-box}");
        sb.Append($"body{{width:{width};margin:0 auto;padding:2mm;font-family:'Segoe UI',Roboto,'DejaVu Sans',Arial,sans-serif;");
        sb.Append($"font-size:{fs}px;line-height:1.45;color:#000;background:#fff}}");
        sb.Append(".c{text-align:center}.r{text-align:right}.b{font-weight:700}");
        // Other sizes derive from the base font: at 80mm the shop name is 12+5 = 17px, the title
        // 15px, the total 18px and the footer 10px.
        sb.Append(".shop{font-size:" + (fs + 5) + "px;font-weight:800;letter-spacing:.3px}");
        sb.Append(".sub{font-size:" + (fs - 1) + "px;color:#333}");
        sb.Append(".title{font-size:" + (fs + 3) + "px;font-weight:800;margin:6px 0 2px;letter-spacing:1px}");
        sb.Append(".hr{border-top:1px dashed #000;margin:6px 0}");
        sb.Append(".hr2{border-top:2px solid #000;margin:6px 0}");
        sb.Append("table{width:100%;border-collapse:collapse}");
        sb.Append("th{font-size:" + (fs - 1) + "px;text-align:left;padding:3px 0;border-bottom:1px solid #000}");
        sb.Append("td{padding:3px 0;vertical-align:top}");
        sb.Append(".row{display:flex;justify-content:space-between;gap:8px}");
        sb.Append(".total{font-size:" + (fs + 6) + "px;font-weight:900}");
        sb.Append(".qr{margin-top:8px}");
        sb.Append(".qr img{width:" + (narrow ? 108 : 132) + "px;height:auto;image-rendering:pixelated}");
        sb.Append(".foot{font-size:" + (fs - 2) + "px;color:#333;margin-top:8px}");
        // The print button sits in a no-print block that this print rule hides, so it shows on
        // screen but never on paper; body padding is also dropped for print.
        sb.Append("@media print{.no-print{display:none}body{padding:0}}");
        sb.Append(".no-print{margin:10px 0;text-align:center}");
        sb.Append(".no-print button{background:#2563eb;color:#fff;border:0;border-radius:8px;padding:9px 26px;");
        sb.Append("font-size:13px;font-weight:700;cursor:pointer}");
        sb.Append("</style></head><body>");

        // Cửa hàng
        sb.Append("<div class=\"c\">");
        sb.Append("<div class=\"shop\">").Append(Esc(bill.ShopName)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(bill.ShopAddress))
            sb.Append("<div class=\"sub\">").Append(Esc(bill.ShopAddress)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(bill.ShopPhone))
            sb.Append("<div class=\"sub\">ĐT: ").Append(Esc(bill.ShopPhone)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(bill.ShopTaxCode))
            sb.Append("<div class=\"sub\">MST: ").Append(Esc(bill.ShopTaxCode)).Append("</div>");
        sb.Append("<div class=\"title\">").Append(Esc(bill.Title)).Append("</div>");
        sb.Append("</div>");

        sb.Append("<div class=\"hr\"></div>");
        Row(sb, "Số HĐ", bill.InvoiceNo);
        Row(sb, "Thời gian", Fmt.DateTime(bill.IssuedAt));
        Row(sb, "Khách hàng", bill.CustomerName);
        // Phone and cashier rows are skipped when blank, and the preceding check already rules out
        // null for the ! operator.
        if (!string.IsNullOrWhiteSpace(bill.CustomerPhone)) Row(sb, "Điện thoại", bill.CustomerPhone!);
        if (!string.IsNullOrWhiteSpace(bill.CashierName)) Row(sb, "Thu ngân", bill.CashierName!);

        sb.Append("<div class=\"hr\"></div>");
        sb.Append("<table><thead><tr><th>Mặt hàng</th><th class=\"r\">SL</th><th class=\"r\">Đ.giá</th><th class=\"r\">T.tiền</th></tr></thead><tbody>");
        // Each item takes two table rows: the name spanning all four columns, then unit, quantity,
        // unit price and line total. A third row with an arrow follows only when the item has a
        // note.
        foreach (var ln in bill.Lines)
        {
            sb.Append("<tr><td colspan=\"4\" class=\"b\" style=\"padding-top:5px\">").Append(Esc(ln.Name)).Append("</td></tr>");
            sb.Append("<tr><td class=\"sub\">").Append(Esc(ln.Unit)).Append("</td>");
            sb.Append("<td class=\"r\">").Append(Fmt.Qty(ln.Quantity)).Append("</td>");
            sb.Append("<td class=\"r\">").Append(Money(ln.UnitPrice)).Append("</td>");
            sb.Append("<td class=\"r b\">").Append(Money(ln.LineTotal)).Append("</td></tr>");
            if (!string.IsNullOrWhiteSpace(ln.Note))
                sb.Append("<tr><td colspan=\"4\" class=\"sub\">↳ ").Append(Esc(ln.Note)).Append("</td></tr>");
        }
        sb.Append("</tbody></table>");

        sb.Append("<div class=\"hr\"></div>");
        Row(sb, "Tạm tính", Money(bill.Subtotal));
        if (bill.Discount > 0) Row(sb, "Giảm giá", "-" + Money(bill.Discount));
        if (bill.Tax > 0) Row(sb, "Thuế VAT", Money(bill.Tax));
        sb.Append("<div class=\"hr2\"></div>");
        sb.Append("<div class=\"row total\"><span>TỔNG CỘNG</span><span>").Append(Money(bill.Total)).Append("</span></div>");
        sb.Append("<div class=\"hr2\"></div>");
        Row(sb, "Khách trả", Money(bill.Paid));
        // Change is derived here: Total 95,000 and Paid 100,000 print a change row of 5.000đ. The
        // debt row uses the bold row style.
        if (bill.Paid > bill.Total) Row(sb, "Tiền thối", Money(bill.Paid - bill.Total));
        if (bill.Debt > 0) Row(sb, "CÒN NỢ", Money(bill.Debt), true);
        Row(sb, "Hình thức", Fmt.MethodLabel(bill.Method));

        if (!string.IsNullOrWhiteSpace(bill.Note))
        {
            sb.Append("<div class=\"hr\"></div>");
            sb.Append("<div class=\"sub\">Ghi chú: ").Append(Esc(bill.Note)).Append("</div>");
        }

        // Mã QR thanh toán: nhúng thẳng vào hoá đơn.
        var qr = VietQr.RenderDataUri(bill.QrPayload, 6);
        // When the returned data URI is empty, the whole QR block, caption included, is left out.
        if (qr.Length > 0)
        {
            sb.Append("<div class=\"hr\"></div><div class=\"c qr\">");
            sb.Append("<img src=\"").Append(qr).Append("\" alt=\"QR\">");
            if (!string.IsNullOrWhiteSpace(bill.QrCaption))
                sb.Append("<div class=\"sub b\">").Append(Esc(bill.QrCaption)).Append("</div>");
            sb.Append("</div>");
        }

        sb.Append("<div class=\"c foot\">Cảm ơn quý khách. Hẹn gặp lại!<br>Phần mềm Vận Hành 360</div>");
        sb.Append("<div class=\"no-print\"><button onclick=\"window.print()\">In hoá đơn</button></div>");
        // The page prints itself 250 ms after loading; the button lets the user print again if the
        // dialog was dismissed.
        sb.Append("<script>window.onload=function(){setTimeout(function(){window.print()},250)}</script>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Chèn mã QR VietQR vào hoá đơn do máy chủ trả về (xem / in hoá đơn do máy chủ dựng).
    ///
    /// Không gọi mạng: QR được dựng từ chuỗi thanh toán truyền vào, nên lên được cả khi
    /// in lại đơn cũ lẫn khi chưa có kết nối.
    /// </summary>
    public static string InjectQr(string? html, string? payload, string? caption)
    {
        // Blank html or payload returns the input unchanged. The page is also left alone when it
        // mentions vietqr anywhere or holds any inline base64 PNG, including images other than a
        // QR.
        if (string.IsNullOrWhiteSpace(html) || string.IsNullOrWhiteSpace(payload)) return html!;
        // Máy chủ đã có mã thì đừng chồng lên.
        if (html.Contains("vietqr", StringComparison.OrdinalIgnoreCase)
            || html.Contains("data:image/png;base64", StringComparison.OrdinalIgnoreCase))
            return html;

        var src = VietQr.RenderDataUri(payload, 6);
        if (src.Length == 0) return html;

        var qr = new StringBuilder();
        // Inline styles keep the block independent of any CSS in the host page; the 132px width
        // matches Build's 80mm QR.
        qr.Append("<div style=\"text-align:center;margin-top:10px;padding-top:8px;border-top:1px dashed #000\">");
        qr.Append("<img src=\"").Append(src).Append("\" style=\"width:132px;height:auto;image-rendering:pixelated\" alt=\"QR\">");
        if (!string.IsNullOrWhiteSpace(caption))
            qr.Append("<div style=\"font-size:11px;font-weight:700;margin-top:2px\">").Append(Esc(caption)).Append("</div>");
        qr.Append("</div>");

        // The search for the last </body> ignores case; a page without one gets the block appended
        // at the end.
        var i = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? html.Insert(i, qr.ToString()) : html + qr;
    }

    /// <summary>Hoá đơn do máy chủ dựng thường không có script tự in.</summary>
    public static string EnsureAutoPrint(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return html!;
        // Any occurrence of window.print, even in a button handler, counts as already printing.
        // Otherwise a script that prints 400 ms after load goes before the last </body>, or is
        // appended.
        if (html.Contains("window.print", StringComparison.OrdinalIgnoreCase)) return html;
        var script = "<script>window.onload=function(){setTimeout(function(){window.print()},400)}</script>";
        var i = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? html.Insert(i, script) : html + script;
    }

    /// <summary>
    /// Label and value are both escaped, and the value span is always bold; bold=true adds the b
    /// class to the whole row, used for the debt line.
    /// </summary>
    private static void Row(StringBuilder sb, string label, string value, bool bold = false)
        => sb.Append("<div class=\"row").Append(bold ? " b" : "").Append("\"><span>")
            .Append(Esc(label)).Append("</span><span class=\"b\">").Append(Esc(value))
            .Append("</span></div>");

    /// <summary>
    /// Bill amounts use this format, with no space before đ, unlike Fmt.Money. Math.Round uses
    /// banker's rounding, so 1,234,567.5 becomes 1.234.568đ and 2.5 becomes 2đ.
    /// </summary>
    private static string Money(double v)
        => Math.Round(v).ToString("#,##0", Fmt.Vi) + "đ";

    private static string Esc(string? s)
    {
        // Null or empty text becomes an empty string. The five replaced characters keep names,
        // notes and captions from opening tags or closing quoted attributes.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 8);
        foreach (var ch in s)
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&#39;"); break;
                default: sb.Append(ch); break;
            }
        return sb.ToString();
    }
}
