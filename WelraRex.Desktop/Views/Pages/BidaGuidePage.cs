/*
 * Fetches a business-rules guide as HTML from the API, reduces it to plain text and shows it in a
 * read-only, wrapping text box. When nothing usable comes back, it shows a built-in summary of the
 * calculation rules instead. FetchAsync stores its result in _text and Build reads only that
 * field, so Build reflects whatever the last fetch left there.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using System.Text.Json;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class BidaGuidePage : PageBase
{
    /// <summary>
    /// Cleaned guide text; an empty or whitespace value makes Build show the built-in summary.
    /// </summary>
    private string _text = "";

    public BidaGuidePage(SessionService s) : base(s) { }

    protected override string PageTitle => "Hướng dẫn nghiệp vụ";
    protected override string PageSubtitle => "Cách phần mềm tính doanh thu, giá vốn, lợi nhuận và công nợ quán bida";
    protected override Control[] HeaderActions() => new Control[] { RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // Any failure leaves _text empty, so the page falls back to the built-in summary rather
        // than showing an error. This includes a cancelled request and a response that is not a
        // JSON object, since TryGetProperty throws on non-objects.
        try
        {
            var json = await Api.BidaGuideAsync(ct);
            // If the response has no "html" property, the whole JSON text is stripped and shown. A
            // null "html" value becomes an empty string.
            string html = json.TryGetProperty("html", out var v) ? (v.GetString() ?? "") : json.ToString();
            _text = StripHtml(html);
        }
        catch { _text = ""; }
    }

    // Đổi HTML → chữ thuần để hiển thị
    private static string StripHtml(string html)
    {
        // Order matters here. Script, style and head blocks are removed with their content first,
        // and the \1 backreference requires the closing tag to match the opening one. Next, br and
        // block end tags become line breaks before all remaining tags are dropped. Entities are
        // decoded last, so a decoded "&lt;" is never taken for a tag.
        string t = System.Text.RegularExpressions.Regex.Replace(html, "<(script|style|head)[^>]*>.*?</\\1>", "", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        t = System.Text.RegularExpressions.Regex.Replace(t, @"<br\s*/?>", "\n");
        t = System.Text.RegularExpressions.Regex.Replace(t, @"</(p|div|li|h[1-6]|tr)>", "\n");
        t = System.Text.RegularExpressions.Regex.Replace(t, @"<li[^>]*>", "• ");
        t = System.Text.RegularExpressions.Regex.Replace(t, "<[^>]+>", "");
        t = System.Net.WebUtility.HtmlDecode(t);
        // Trims every line and drops blank ones, so "<li>A</li><li>B</li>" ends up as "• A\n• B".
        return string.Join("\n", t.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0));
    }

    protected override Control Build()
    {
        if (string.IsNullOrWhiteSpace(_text))
        {
            // Máy chủ chưa cung cấp hướng dẫn: hiển thị bản có sẵn
            return UI.Scroll(UI.Card(UI.Col(12, UI.Heading("Nguyên tắc tính toán của phần mềm"), Bullet("Doanh thu bida", "Tiền giờ (số phút chơi × giá giờ) cộng tiền đồ ăn, thức uống bán kèm, trừ giảm giá."), Bullet("Giá giờ áp dụng", "Nếu bàn có khung giá theo giờ và thời điểm mở bàn rơi vào khung nào thì dùng giá khung đó, ngược lại dùng giá cố định của bàn."), Bullet("Giá vốn", "Chỉ hàng hoá bán kèm mới có giá vốn (tính theo giá vốn bình quân khi nhập). Tiền giờ không có giá vốn."), Bullet("Lợi nhuận", "Doanh thu − giá vốn hàng bán − chi phí vận hành. Tiền nhập hàng không bị trừ trực tiếp vì đó là tồn kho."), Bullet("Công nợ", "Khi thanh toán mà khách trả thiếu và bạn tick “ghi nợ”, phần thiếu được cộng vào công nợ khách và thu lại ở mục Thu chi / Công nợ."), Bullet("Nhật ký nhân viên", "Mọi thao tác mở bàn, huỷ phiên, giảm giá đều được ghi lại kèm tên nhân viên để đối chiếu khi có chênh lệch quỹ."), UI.Divider(), UI.Faint("Máy chủ chưa cung cấp bản hướng dẫn riêng nên đang hiển thị bản tóm tắt tích hợp sẵn.")), 16), 20);
        }
        var box = new TextBox
        {
            Text = _text, IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Avalonia.Thickness(0), Background = Brushes.Transparent,
            FontSize = 13, MinHeight = 500
        };
        return UI.Scroll(UI.Card(box, 16), 20);
    }

    private static Control Bullet(string title, string body) =>
        UI.Col(3, UI.Text("• " + title, 13, FontWeight.Bold), UI.Wrap(body, 12.5, UI.InkMuted));
}
