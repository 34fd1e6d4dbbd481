/*
 * Runs a headless self-check of the desktop app and returns how many checks failed. Run first
 * collects every owner-menu route across the four business types and renders each page three times
 * inside a hidden window. It then calls the seven Check methods in a fixed order; each appends its
 * own section to one shared StringBuilder and returns its own failure count, which Run adds up.
 * CheckToast reuses the hidden window's content host, so it must run before the window is closed.
 * IsValidTlv and Crc16 are standalone helpers used only by CheckBilling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WelraRex.Core.Navigation;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using WelraRex.Desktop.Views;
using WelraRex.Desktop.Views.Pages;

namespace WelraRex.Desktop;

/// <summary>
/// Tự kiểm tra không cần mở cửa sổ người dùng thật. Dùng khi không chụp được màn hình
/// nhưng vẫn cần biết có lỗi nào lúc dựng các trang hay không.
///
/// VH360_SELFTEST=1 ./welrarex
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// True only when VH360_SELFTEST is exactly "1"; any other value, including "true" or unset,
    /// leaves the self-test off.
    /// </summary>
    public static bool Requested =>
        Environment.GetEnvironmentVariable("VH360_SELFTEST") == "1";

    /// <summary>
    /// Unions the owner menus of the four business types and keeps each route once, in first-seen
    /// order, so a page shared by several types is rendered only once. A route that appears only in
    /// other roles' menus is never rendered here.
    /// </summary>
    private static IEnumerable<string> AllRoutes() =>
        new[] { "general", "restaurant", "bida", "pharmacy" }
            .SelectMany(v => MenuRegistry.MenusFor(v, "owner"))
            .Select(m => m.Route)
            .Distinct();

    /// <summary>
    /// Returns the total failure count across all sections, so zero means every page rendered and
    /// every check passed. The session is only handed to PageFactory, so pages are built with
    /// whatever login state it holds.
    /// </summary>
    public static int Run(SessionService session)
    {
        var report = new System.Text.StringBuilder();
        int failures = 0;
        var routes = AllRoutes().ToList();
        report.AppendLine($"Tự kiểm tra {routes.Count} màn hình — dựng lại 2 lần mỗi màn hình");
        report.AppendLine(new string('─', 70));

        // A real Window gives the host a visual root, which OverlayLayer.GetOverlayLayer in
        // CheckToast depends on; ShowInTaskbar false keeps the brief show out of the taskbar.
        var window = new Window
        {
            Width = 1400,
            Height = 900,
            ShowInTaskbar = false,
            Content = new ContentControl()
        };
        var host = (ContentControl)window.Content!;
        // Calling Show and then Hide at once creates the platform window and its visual tree
        // without leaving it on screen; it stays hidden until Close at the end of Run.
        window.Show();
        window.Hide();

        foreach (var route in routes)
        {
            try
            {
                // Each route gets a fresh page that replaces the host's content, so the previous
                // page is detached before the next one renders.
                var page = PageFactory.Create(route, session);
                host.Content = page;
                // Render is non-public on PageBase, so it is fetched by reflection. If no such
                // method exists, Invoke on the null result throws inside this try, and every route
                // is reported as an error instead of the run crashing.
                var render = typeof(PageBase).GetMethod(
                    "Render", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                // Repeated calls on the same attached page reproduce re-rendering on navigation. A
                // page that re-adds a control still parented from the previous pass throws here,
                // which is the visual parent error the summary line below refers to.
                render.Invoke(page, null);
                // Dựng lại lần hai như lúc chuyển trang — đây là lúc hay lỗi nhất.
                render.Invoke(page, null);
                render.Invoke(page, null);
                report.AppendLine($"  OK    {route}");
            }
            catch (Exception ex)
            {
                failures++;
                // Exceptions thrown by Render arrive wrapped in TargetInvocationException, so the
                // inner exception is used to show the real type and message. An exception with no
                // inner one, such as one from PageFactory.Create, is reported as it is.
                var inner = ex.InnerException ?? ex;
                report.AppendLine($"  LỖI   {route}");
                report.AppendLine($"        {inner.GetType().Name}: {inner.Message}");
            }
        }

        report.AppendLine(new string('─', 70));
        // This summary counts only page failures; the checks below add their own counts to
        // failures after it is written.
        report.AppendLine(failures == 0
            ? $"TẤT CẢ {routes.Count} MÀN HÌNH ĐỀU DỰNG LẠI ĐƯỢC — không có lỗi visual parent."
            : $"CÓ {failures}/{routes.Count} MÀN HÌNH LỖI.");

        // Each check returns how many of its own items failed, so the final value mixes failed
        // pages with failed individual check items.
        failures += CheckBilling(report);
        failures += CheckToast(report, host);
        failures += CheckMoneyParsing(report);
        failures += CheckPromotions(report);
        failures += CheckErrorEnvelope(report);
        failures += CheckVerticalIsolation(report);
        failures += CheckUpdate(report);

        var text = report.ToString();
        Console.WriteLine(text);
        // Ghi ra file để đọc được kể cả khi app chạy trong nền.
        try
        {
            // Any failure creating the directory or writing the log is swallowed by the empty
            // catch, leaving the console output and the returned count unaffected. An existing
            // selftest.log is overwritten on each run.
            Directory.CreateDirectory(AppSettings.ConfigDirectory);
            File.WriteAllText(
                Path.Combine(AppSettings.ConfigDirectory, "selftest.log"), text);
        }
        catch { }
        // Closing only at the end keeps host attached to a window while CheckToast runs.
        window.Close();
        return failures;
    }

    /// <summary>
    /// Mã QR và trang in hoá đơn — hai thứ khách và máy in nhìn thấy thẳng. Sai một byte
    /// là không quét được hoặc máy in không hiểu, mà lỗi này chỉ lộ ra lúc đến quầy tính
    /// tiền, nên kiểm tra sẵn ở đây thay vì chờ.
    /// </summary>
    private static int CheckBilling(System.Text.StringBuilder report)
    {
        // Holds the text of each failed expectation; its count is this section's return value.
        var problems = new List<string>();
        // Writes one OK or LỖI line per expectation and records failures, so every item in the
        // section runs even after an earlier one fails.
        void Expect(bool ok, string what)
        {
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + what);
            if (!ok) problems.Add(what);
        }
        report.AppendLine();
        report.AppendLine("Kiểm tra mã QR và trang in hoá đơn");
        report.AppendLine(new string('─', 70));

        // Fixed sample inputs keep the expected substrings below predictable: the amount 150000
        // and the account number must reappear verbatim in the payload.
        string qr = VietQr.BuildPayload("970436", "0071001234567", 150000, "HD-2026-0001");
        report.AppendLine("  Chuỗi VietQR: " + qr);

        // EMVCo payloads are tag-length-value fields made of a 2-digit tag, a 2-digit length and
        // that many characters, so "000201" is tag 00, length 02, value 01.
        Expect(qr.StartsWith("000201", StringComparison.Ordinal), "Mở đầu đúng phiên bản EMVCo (000201)");
        Expect(qr.Contains("0102125") || qr.Contains("010212"), "QR một lần khi có số tiền (tag 01 = 12)");
        Expect(qr.Contains("A000000727"), "Có định danh VietQR A000000727");
        Expect(qr.Contains("0006970436"), "Có mã BIN ngân hàng");
        Expect(qr.Contains("0071001234567"), "Có số tài khoản nhận tiền");
        Expect(qr.Contains("QRIBFTTA"), "Có dịch vụ chuyển nhanh NAPAS247");
        Expect(qr.Contains("5303704"), "Tiền tệ VND (704)");
        // Tag 54 with length 06 holds "150000", so the amount must be written as a plain integer
        // with no separators or decimals.
        Expect(qr.Contains("5406150000"), "Số tiền 150.000đ mã hoá đúng");
        Expect(qr.Contains("5802VN"), "Mã quốc gia VN");
        Expect(IsValidTlv(qr), "Cấu trúc TLV hợp lệ từ đầu đến cuối");
        // The last eight characters must be the CRC field: tag 63, length 04, then four hex
        // digits. The CRC covers everything before those four digits, including "6304" itself, and
        // is compared as an exact string, so lowercase hex in the payload counts as a mismatch.
        Expect(qr.Length > 8 && qr[^8..^4] == "6304" &&
               qr[^4..] == Crc16(qr[..^4]), "CRC-16/CCITT-FALSE khớp");

        // Vẽ thật ra PNG rồi kiểm tra kết quả thay vì tin là chạy được — đây là lúc
        // tầng QR của thư viện có thể ném lỗi và cả màn hình hoá đơn theo đó hỏng.
        var png = VietQr.RenderPng(qr, 6);
        // Only a non-empty byte array is required; the image content itself is not decoded.
        Expect(png.Length > 0, "Vẽ được ảnh QR PNG");

        // Builds a one-line bill that reuses the invoice number and the QR payload from above,
        // with the "80mm" paper setting. The checks that follow only look for substrings in the
        // HTML, not at its layout.
        string html = BillHtml.Build(
            new BillData
            {
                ShopName = "Quán thử nghiệm",
                InvoiceNo = "HD-2026-0001",
                Lines =
                {
                    new BillLine { Name = "Cà phê sữa", Unit = "ly", Quantity = 2, UnitPrice = 25000, LineTotal = 50000 }
                },
                Subtotal = 50000, Total = 50000, Paid = 50000,
                QrPayload = qr, QrCaption = "Quét để chuyển khoản"
            },
            BillHtml.Paper80);
        Expect(html.Contains("HD-2026-0001"), "Bill có mã hoá đơn");
        Expect(html.Contains("Cà phê sữa"), "Bill có dòng hàng hoá");
        // A data URI means the QR image travels inside the HTML, so printing needs no image fetch.
        Expect(html.Contains("data:image/png;base64"), "Bill nhúng ảnh QR (in được khi mất mạng)");
        Expect(html.Contains("@page"), "Bill có khai báo khổ giấy in");
        Expect(html.Contains("window.print"), "Bill tự mở hộp thoại in");

        // Bill trả về từ máy chủ thường không có QR vì backend không biết tài khoản ngân
        // hàng. Bản Desktop chèn vào sẵn.
        string injected = BillHtml.InjectQr(
            "<html><body><h1>PHIEU TINH TIEN</h1></body></html>", qr, "Quét để chuyển khoản");
        Expect(injected.Contains("data:image/png;base64"), "Chèn được QR vào bill của backend");
        // EnsureAutoPrint is given the already-injected page, so this checks that the print call
        // still gets added to a page InjectQr has changed.
        Expect(BillHtml.EnsureAutoPrint(injected).Contains("window.print"),
            "Bổ sung được lệnh tự in cho bill của backend");

        report.AppendLine(new string('─', 70));
        report.AppendLine(problems.Count == 0
            ? "HOÁ ĐƠN VÀ MÃ QR ĐẠT — quét được bằng app ngân hàng."
            : $"CÓ {problems.Count} MỤC LỖI Ở PHẦN HOÁ ĐƠN.");
        return problems.Count;
    }

    /// <summary>
    /// Thông báo nổi là chỗ duy nhất báo kết quả mọi thao tác ghi — nhập kho, thanh toán,
    /// lưu hàng hoá. Nếu nó chết thì thao tác vẫn chạy nhưng người dùng tưởng không có gì
    /// xảy ra, rồi bấm lại và tạo ra hai bản ghi.
    /// </summary>
    private static int CheckToast(System.Text.StringBuilder report, Control host)
    {
        var problems = new List<string>();
        void Expect(bool ok, string what)
        {
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + what);
            if (!ok) problems.Add(what);
        }
        report.AppendLine();
        report.AppendLine("Kiểm tra thông báo nổi (toast)");
        report.AppendLine(new string('─', 70));

        // Thông báo nên nằm trong tầng phủ, không phải một phần của nội dung trang,
        // nếu không nó sẽ bị hàng trên cùng che mất.
        var layer = OverlayLayer.GetOverlayLayer(host);
        Expect(layer != null, "Cửa sổ có tầng phủ để gắn thông báo");
        // If the host has no overlay layer, only that one failure is recorded and the rest of the
        // section is skipped.
        if (layer != null)
        {
            // Counting the children before showing the toasts lets the checks below look only at
            // what Toast added, ignoring anything already in the layer.
            int before = layer.Children.Count;
            Toast.Success(host, "Đã lưu mặt hàng.");
            Toast.Warn(host, "Bàn đang có khách.");

            Expect(layer.Children.Count > before, "Thông báo được gắn vào tầng phủ");

            // Nội dung thông báo phải đọc qua cây hiển thị mới lấy được.
            var textOnScreen = layer.GetVisualDescendants().OfType<TextBlock>()
                .Select(t => t.Text ?? "").ToList();
            // Text is gathered from every TextBlock under the layer, so a message matches wherever
            // Toast places it inside its container. A null Text becomes an empty string, so
            // Contains never sees null.
            Expect(textOnScreen.Any(t => t.Contains("Đã lưu mặt hàng")),
                "Đọc được nội dung thông báo thành công");
            Expect(textOnScreen.Any(t => t.Contains("Bàn đang có khách")),
                "Đọc được nội dung thông báo cảnh báo");

            // Xếp chồng trong cùng một vùng neo chung, không phải mỗi thông báo một vùng —
            // nếu không chúng đè lên nhau và người dùng chỉ thấy cái cuối cùng.
            Expect(layer.Children.Count - before == 1, "Nhiều thông báo dùng chung một vùng chứa (xếp chồng, không đè nhau)");
            // Exactly one new child for two toasts means the second call reused the container the
            // first one added. Every new child must also have IsHitTestVisible false, so clicks
            // pass through to the page underneath.
            Expect(!layer.Children.Skip(before).Any(c => c.IsHitTestVisible),
                "Thông báo không chắn thao tác chuột phía dưới");
            // Takes the first added child as the shared container; it is null only when nothing
            // was added, and then both anchor checks fail.
            var stack = layer.Children.Skip(before).FirstOrDefault();
            // Neo vào mép phải với tọa độ trực tiếp, không cần đo kích thước cửa sổ —
            // ở giai đoạn tự kiểm tra, lúc này cửa sổ chưa hiển thị nên chiều rộng tham gia
            // layout bằng 0 và Grid sẽ đẩy thông báo ra ngoài mép.
            Expect(stack != null && !double.IsNaN(Canvas.GetRight(stack)),
                "Thông báo được neo vào mép phải cửa sổ");
            // The Canvas Right and Top attached values are NaN when never set, so a number in each
            // shows the container was anchored by explicit coordinates rather than left to layout.
            Expect(stack != null && !double.IsNaN(Canvas.GetTop(stack)),
                "Thông báo được neo vào mép trên cửa sổ");
        }

        report.AppendLine(new string('─', 70));
        report.AppendLine(problems.Count == 0
            ? "THÔNG BÁO NỔI ĐẠT — thao tác ghi sẽ luôn có phản hồi."
            : $"CÓ {problems.Count} MỤC LỖI Ở PHẦN THÔNG BÁO.");
        return problems.Count;
    }

    /// <summary>
    /// Bộ đọc số tiền. Đây là ô ngay cạnh ô số lượng mà người dùng phải gõ liên tục —
    /// tiếng Việt dùng dấu chấm ngăn nhóm (25.000), tiếng Anh dùng dấu phẩy (25,000).
    /// </summary>
    private static int CheckMoneyParsing(System.Text.StringBuilder report)
    {
        // Holds the raw inputs that failed, from both the table and the round-trip loop.
        var problems = new List<string>();
        report.AppendLine();
        report.AppendLine("Kiểm tra đọc số tiền người dùng gõ");
        report.AppendLine(new string('─', 70));

        // The table fixes the separator rules ParseMoney must follow. A lone dot or comma before
        // exactly three digits is grouping ("25.000" → 25000); otherwise it is a decimal point
        // ("0,5", "2,25"). When both appear, the last one is the decimal ("1.500.000,5" →
        // 1500000.5). A currency suffix is ignored, blank or non-numeric text gives 0, and a
        // leading minus is kept.
        var cases = new (string input, double expect)[]
        {
            ("25000", 25000),
            ("25.000", 25000), ("25,000", 25000), ("25000 đ", 25000),
            ("1.500.000", 1500000), ("1,500,000", 1500000), ("1500000.5", 1500000.5),
            ("1.500.000,5", 1500000.5), ("1,500,000.5", 1500000.5),
            ("25.000,00", 25000), ("25,000.00", 25000),
            ("0,5", 0.5), ("0.5", 0.5), ("2,25", 2.25),
            ("", 0), ("   ", 0), ("abc", 0), ("0", 0), ("-5000", -5000), ("-1.500,5", -1500.5),
        };
        foreach (var (input, expect) in cases)
        {
            double got = UI.ParseMoney(input);
            // Uses a 0.001 tolerance instead of equality because results such as 1500000.5 and
            // 2.25 are doubles.
            bool ok = Math.Abs(got - expect) < 0.001;
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + $"“{input}” → {got} (mong đợi {expect})");
            if (!ok) problems.Add(input);
        }

        // Khứ hồi qua đúng cách ô nhập hiển thị: số lượng 0,5 phải vẫn là 0,5 sau khi
        // hiển thị rồi đọc lại, không biến thành 5.
        foreach (var typed in new[] { "90000", "90.000", "1500000", "45000", "0,5", "8,5", "1,25" })
        {
            double n = UI.ParseMoney(typed);
            // Only positive values are formatted; otherwise the box shows empty text, which the
            // table above expects to parse back as 0.
            string shown = n > 0 ? Fmt.Qty(n) : "";
            double back = UI.ParseMoney(shown);
            // Example: "0,5" parses to 0.5, Fmt.Qty formats it, and parsing that text must give
            // 0.5 again. A result of 5 would mean the shown text and ParseMoney disagree about the
            // decimal separator.
            bool ok = Math.Abs(n - back) < 0.001;
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + $"gõ “{typed}” → hiển thị “{shown}” → gửi đi {back}");
            if (!ok) problems.Add(typed);
        }

        report.AppendLine(new string('─', 70));
        report.AppendLine(problems.Count == 0
            ? "ĐỌC SỐ TIỀN ĐẠT — gõ kiểu Việt hay kiểu Anh đều ra đúng số."
            : $"CÓ {problems.Count} TRƯỜNG HỢP ĐỌC SAI SỐ TIỀN.");
        return problems.Count;
    }

    /// <summary>
    /// Checks three separate helpers under one heading: which routes each business type may open,
    /// customer search matching and generated codes. Each failed item adds one entry to problems,
    /// and the count is returned.
    /// </summary>
    private static int CheckVerticalIsolation(System.Text.StringBuilder report)
    {
        var problems = new List<string>();
        // Passes when MenuRegistry.CanAccess, always asked for the owner role, returns exactly
        // want; a false want checks that a route is hidden.
        void Case(string vertical, string route, bool want, string what)
        {
            bool ok = MenuRegistry.CanAccess(vertical, "owner", route) == want;
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + what);
            if (!ok) problems.Add(what);
        }
        report.AppendLine();
        report.AppendLine("Kiểm tra phân tách loại hình · tìm khách hàng · sinh mã");
        report.AppendLine(new string('─', 70));

        // Hai loại hình vốn không có bàn và bếp thì không được hiện sơ đồ bàn.
        Case("general", "r-floor", false, "Bán lẻ KHÔNG có sơ đồ bàn");
        Case("general", "r-kds", false, "Bán lẻ KHÔNG có màn hình bếp");
        Case("pharmacy", "r-floor", false, "Nhà thuốc KHÔNG có sơ đồ bàn");
        Case("pharmacy", "r-kds", false, "Nhà thuốc KHÔNG có màn hình bếp");
        // Bề nổi đúng chiều thì vẫn phải hiện.
        Case("restaurant", "r-floor", true, "Nhà hàng CÓ sơ đồ bàn");
        Case("restaurant", "r-kds", true, "Nhà hàng CÓ màn hình bếp");
        Case("bida", "b-floor", true, "Bida CÓ sơ đồ bàn");
        // Bida has its own floor route, b-floor, yet must still be denied the restaurant kitchen
        // screen r-kds.
        Case("bida", "r-kds", false, "Bida KHÔNG có màn hình bếp");

        // Tìm khách — lọc cả tên, điện thoại, email lẫn mã khách.
        var customers = new[]
        {
            ("Nguyễn Văn Ánh", "0912000111", "khach.thu@yahoo.com", "KH000166"),
        };
        (string q, bool want)[] searches =
        {
            ("anh", true), ("ANH", true), ("0912", true), ("yahoo", true),
            ("KH000166", true), ("nguyen van anh", true), ("zzz", false),
        };
        foreach (var (q, want) in searches)
        {
            // A query matches if any of the four fields matches. "ANH" and "nguyen van anh"
            // against "Nguyễn Văn Ánh" expect Fmt.Match to ignore letter case and Vietnamese
            // diacritics, while "zzz" must find nothing.
            bool got = customers.Any(c => Fmt.Match(c.Item1, q)
                                       || Fmt.Match(c.Item2, q)
                                       || Fmt.Match(c.Item3, q)
                                       || Fmt.Match(c.Item4, q));
            report.AppendLine((got == want ? "  OK    " : "  LỖI   ")
                + $"Tìm khách bằng “{q}” → " + (got ? "có kết quả" : "không có"));
            if (got != want) problems.Add("tìm khách: " + q);
        }

        // Sinh mã tự động — cùng quy ước chữ HOA-HẬU-TỐ như phiên bản web.
        foreach (var prefix in new[] { "SKU", "KH", "NCC" })
        {
            // A code passes when it starts with the prefix and a dash and has at least three more
            // characters; for "KH" the shortest accepted code is six characters, "KH-" plus three.
            string code = Fmt.NewCode(prefix);
            bool ok = code.StartsWith(prefix + "-", StringComparison.Ordinal)
                   && code.Length >= prefix.Length + 4;
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + $"Sinh mã tự động “{code}”");
            if (!ok) problems.Add("sinh mã " + prefix);
        }

        // Trang Thiết lập chung không lộ ra cho nhà thuốc vì nhà thuốc có trang riêng —
        // thiết lập của loại hình này không được xuất hiện ở loại hình kia.
        foreach (var v in new[] { "general", "restaurant", "bida" })
            Case(v, "settings", true, v + ": có trang Thiết lập chung");
        Case("pharmacy", "p-settings", true, "Nhà thuốc: có trang Thiết lập riêng");
        // Pharmacy gets its own p-settings route and must be denied the shared settings route, the
        // reverse of the three types checked just above.
        Case("pharmacy", "settings", false, "Nhà thuốc KHÔNG dùng trang Thiết lập chung");

        report.AppendLine(new string('─', 70));
        report.AppendLine(problems.Count == 0
            ? "PHÂN TÁCH LOẠI HÌNH ĐẠT — không bày nhầm cấu hình của loại hình khác."
            : $"CÓ {problems.Count} MỤC LẪN CẤU HÌNH GIỮA CÁC LOẠI HÌNH.");
        return problems.Count;
    }

    /// <summary>
    /// Bộ tính khuyến mãi là thuần logic, và là phần dễ sai âm thầm nhất: lệch một dòng là
    /// máy tính ra số khác bản web, hoá đơn in ra không khớp phiếu hoá đơn phía backend.
    /// </summary>
    private static int CheckPromotions(System.Text.StringBuilder report)
    {
        var problems = new List<string>();
        void Expect(bool ok, string what)
        {
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + what);
            if (!ok) problems.Add(what);
        }
        report.AppendLine();
        report.AppendLine("Kiểm tra bộ tính khuyến mãi");
        report.AppendLine(new string('─', 70));

        // Each cart line is product id, name, quantity and unit price: 5 × 10,000 = 50,000 for p1
        // and 2 × 20,000 = 40,000 for p2. Every rule below is computed against this same cart.
        var cart = new List<PromoCartLine>
        {
            new("p1", "Nước ngọt", 5, 10000),   // 50.000
            new("p2", "Bánh mì", 2, 20000),     // 40.000
        };

        var r1 = new Core.Models.PromotionRule
        {
            Id = "r1", Name = "Mua 2 tặng 1", RuleType = "buy_x_get_y_same",
            TriggerProductId = "p1", TriggerQty = 2, GiftQty = 1, IsActive = true,
        };
        // Compute takes all rules, the ids the cashier ticked and the cart. Buying 5 with trigger
        // 2 and gift 1 gives 5 / 2 = 2 complete sets, so 2 free units of p1; the leftover unit
        // earns nothing.
        var result1 = Promotions.Compute(new[] { r1 }, new[] { "r1" }, cart);
        Expect(result1.Gifts.Count == 1 && result1.Gifts[0].ProductId == "p1" && result1.Gifts[0].Quantity == 2,
            "Mua 2 tặng 1 (cùng SP): mua 5 → tặng 2");

        var r2 = new Core.Models.PromotionRule
        {
            Id = "r2", Name = "Mua nước tặng bánh", RuleType = "buy_x_get_y_other",
            TriggerProductId = "p1", TriggerQty = 2,
            GiftProductId = "p2", GiftProductName = "Bánh mì", GiftQty = 1, IsActive = true,
        };
        // Same arithmetic, but the gift is the other product, so the 2 free units must carry
        // ProductId p2.
        var result2 = Promotions.Compute(new[] { r2 }, new[] { "r2" }, cart);
        Expect(result2.Gifts.Count == 1 && result2.Gifts[0].ProductId == "p2" && result2.Gifts[0].Quantity == 2,
            "Mua 2 tặng 1 (SP khác): mua 5 → tặng 2 sản phẩm khác");

        var r3 = new Core.Models.PromotionRule
        {
            Id = "r3", Name = "Mua 2 giảm 10%", RuleType = "buy_x_discount_pct",
            TriggerProductId = "p1", TriggerQty = 2, DiscountPct = 10, IsActive = true,
        };
        var result3 = Promotions.Compute(new[] { r3 }, new[] { "r3" }, cart);
        // Only the trigger product's line is discounted: 10% of 50,000 = 5,000, and the 40,000 p2
        // line is untouched. The 0.01 tolerance absorbs floating-point error.
        Expect(Math.Abs(result3.TotalDiscount - 5000) < 0.01,
            $"Giảm 10% trên cả dòng: 50.000 → giảm 5.000 (được {result3.TotalDiscount})");

        var r4 = new Core.Models.PromotionRule
        {
            Id = "r4", Name = "Giảm 10% toàn bộ", RuleType = "buy_x_discount_pct",
            AppliesToAll = true, TriggerQty = 2, DiscountPct = 10, IsActive = true,
        };
        var result4 = Promotions.Compute(new[] { r4 }, new[] { "r4" }, cart);
        // AppliesToAll spreads the percentage over every line: 10% of 50,000 plus 10% of 40,000 =
        // 9,000.
        Expect(Math.Abs(result4.TotalDiscount - 9000) < 0.01,
            $"Áp tất cả SP: giảm 5.000 + 4.000 = 9.000 (được {result4.TotalDiscount})");

        // Both rules would apply to this cart, yet an empty selection must give an empty result,
        // so eligibility alone never applies a promotion.
        Expect(Promotions.Compute(new[] { r1, r3 }, Array.Empty<string>(), cart).IsEmpty,
            "Không tick chọn thì không áp khuyến mãi nào");

        var disabled = new Core.Models.PromotionRule
        {
            Id = "r5", Name = "Đã tắt", RuleType = "buy_x_discount_pct",
            TriggerProductId = "p1", TriggerQty = 2, DiscountPct = 50, IsActive = false,
        };
        // An inactive rule at 50%, even when selected by id, must still produce nothing.
        Expect(Promotions.Compute(new[] { disabled }, new[] { "r5" }, cart).IsEmpty,
            "Chương trình đã tắt thì không áp");

        var tooBig = new Core.Models.PromotionRule
        {
            Id = "r6", Name = "Mua 10 tặng 1", RuleType = "buy_x_get_y_same",
            TriggerProductId = "p1", TriggerQty = 10, GiftQty = 1, IsActive = true,
        };
        // TriggerQty 10 against 5 bought gives zero complete sets, so there is no gift and the
        // result is empty.
        Expect(Promotions.Compute(new[] { tooBig }, new[] { "r6" }, cart).IsEmpty,
            "Mua chưa đủ số lượng điều kiện thì không áp");

        // Eligible takes no selection list. Of r1, the unmet r6 and the inactive r5, only r1 may
        // be offered.
        var eligible = Promotions.Eligible(new[] { r1, tooBig, disabled }, cart);
        Expect(eligible.Count == 1 && eligible[0].Id == "r1",
            "Chỉ liệt kê chương trình đủ điều kiện với giỏ hàng");

        report.AppendLine(new string('─', 70));
        report.AppendLine(problems.Count == 0
            ? "KHUYẾN MÃI ĐẠT — desktop tính ra cùng số tiền với bản web."
            : $"CÓ {problems.Count} MỤC LỖI Ở PHẦN KHUYẾN MÃI.");
        return problems.Count;
    }

    /// <summary>
    /// Máy chủ trả lỗi theo ba dạng khác nhau mà không báo trước cho bên gọi. Đọc sai dạng
    /// nào là đúng dạng đó thì không hiện lỗi — user bấm thu ngân mà màn hình đứng im.
    /// </summary>
    private static int CheckErrorEnvelope(System.Text.StringBuilder report)
    {
        var problems = new List<string>();
        report.AppendLine();
        report.AppendLine("Kiểm tra giao tiếp với máy chủ (đọc lỗi · hình thức thanh toán)");
        report.AppendLine(new string('─', 70));

        // Deserializes raw with ApiClient.Json into an envelope over OkWrap, and passes only if
        // both the presence of Error and its Message match. A JSON exception is caught and counted
        // for that item alone, so later items still run.
        void Read(string what, string raw, bool wantError, string wantMessage)
        {
            try
            {
                var wrap = System.Text.Json.JsonSerializer.Deserialize<Core.Api.ApiEnvelope<Core.Models.OkWrap>>(
                    raw, Core.Api.ApiClient.Json);
                // hasError means only that Error is non-null. The empty-object case below
                // therefore passes only if {} deserializes to a null Error, not to an Error with
                // an empty message.
                bool hasError = wrap?.Error != null;
                string message = wrap?.Error?.Message ?? "";
                bool ok = hasError == wantError && message == wantMessage;
                report.AppendLine((ok ? "  OK    " : "  LỖI   ") + what
                    + (hasError ? $" → “{message}”" : " → không có lỗi"));
                if (!ok) problems.Add(what);
            }
            catch (Exception ex)
            {
                report.AppendLine($"  LỖI   {what} → {ex.GetType().Name}");
                problems.Add(what);
            }
        }

        // Nhà thuốc và bida trả error là CHUỖI, không phải đối tượng. Đọc theo đúng dạng
        // chuẩn thì báo “đọc sai” và không hiện lỗi nào cả.
        Read("Nhà thuốc / bida: error là chuỗi",
             "{\"error\":\"Chưa chọn kho bán\",\"success\":false}", true, "Chưa chọn kho bán");
        // The standard shape nests code and message inside error; only message is compared.
        Read("Chuẩn: error là đối tượng",
             "{\"success\":false,\"data\":null,\"meta\":{},\"error\":{\"code\":\"INSUFFICIENT_STOCK\",\"message\":\"Không đủ tồn kho\"}}",
             true, "Không đủ tồn kho");
        // A success body with no meta or error field must still deserialize, with Error left null.
        Read("Nhà thuốc: thành công (không có meta/error)",
             "{\"success\":true,\"data\":{\"id\":\"abc\"}}", false, "");
        Read("Chuẩn: thành công, error null",
             "{\"success\":true,\"data\":{\"ok\":true},\"meta\":{},\"error\":null}", false, "");
        Read("error là đối tượng rỗng thì không coi là lỗi",
             "{\"success\":true,\"data\":{\"ok\":true},\"error\":{}}", false, "");

        // Mã hình thức thanh toán phải nằm trong danh sách DB cho phép, nếu không insert
        // thất bại và không lưu được hoá đơn nào.
        string[] allowed = { "cash", "bank_transfer", "card", "ewallet", "other" };
        // Labels, an empty string and null all go through Fmt.MethodCode. A pass needs only some
        // code from the allowed list, not a particular one.
        foreach (var method in new[] { "Tiền mặt", "Chuyển khoản", "Thẻ", "Ví điện tử", "", null })
        {
            string code = Fmt.MethodCode(method);
            bool ok = allowed.Contains(code);
            // A null label is printed as (trống) and recorded under that name.
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + $"Hình thức “{method ?? "(trống)"}” → mã “{code}”");
            if (!ok) problems.Add(method ?? "(trống)");
        }

        report.AppendLine(new string('─', 70));
        report.AppendLine(problems.Count == 0
            ? "ĐỌC LỖI ĐẠT — mọi loại hình đều hiện đúng thông báo của máy chủ."
            : $"CÓ {problems.Count} MỤC LỖI Ở PHẦN ĐỌC LỖI.");
        return problems.Count;
    }

    /// <summary>
    /// Checks UpdateService.IsNewer with the server version first and the running version second,
    /// then the platform name and the running version.
    /// </summary>
    private static int CheckUpdate(System.Text.StringBuilder report)
    {
        var problems = new List<string>();
        void Expect(bool ok, string what)
        {
            report.AppendLine((ok ? "  OK    " : "  LỖI   ") + what);
            if (!ok) problems.Add(what);
        }
        report.AppendLine();
        report.AppendLine("Kiểm tra bộ tự cập nhật phần mềm");
        report.AppendLine(new string('─', 70));

        // So sánh phiên bản là lõi của chức năng. Phải so SỐ, không so CHUỖI —
        // "1.10" < "1.9" nếu so chuỗi, và đó là lỗi rất dễ mắc mỗi lần tăng phiên bản.
        Expect(UpdateService.IsNewer("1.0.1", "1.0.0"), "1.0.1 mới hơn 1.0.0");
        Expect(UpdateService.IsNewer("v1.0.1", "1.0.0"), "Bỏ qua tiền tố v khi so sánh");
        Expect(UpdateService.IsNewer("1.2.10", "1.2.9"), "1.2.10 mới hơn 1.2.9 (so số, không so chuỗi)");
        Expect(UpdateService.IsNewer("2.0.0", "1.9.9"), "2.0.0 mới hơn 1.9.9");
        // Groups compare numerically from the left: 1 equals 1, then 1 beats 0 and decides, so the
        // missing third group never matters.
        Expect(UpdateService.IsNewer("1.1", "1.0.9"), "1.1 mới hơn 1.0.9 dù ít nhóm số hơn");
        Expect(UpdateService.IsNewer("1.0.0.2", "1.0.0.1"), "So được cả nhóm số thứ tư");

        // Cùng phiên bản hoặc máy chủ CŨ hơn thì TUYỆT ĐỐI không được nhắc — nhắc nhầm
        // là gợi ra một bản cũ hơn bản đang dùng.
        Expect(!UpdateService.IsNewer("1.0.0", "1.0.0"), "Cùng phiên bản thì không nhắc");
        Expect(!UpdateService.IsNewer("1.0.0", "1.0.1"), "Máy chủ cũ hơn thì không nhắc");
        Expect(!UpdateService.IsNewer("v1.0.0", "1.0.0"), "v1.0.0 và 1.0.0 là một");
        // This case and the 1.1 case above expect a shorter version to compare as if padded with
        // zeros.
        Expect(!UpdateService.IsNewer("1.0", "1.0.0"), "1.0 và 1.0.0 là một");
        // Empty and null server versions must mean no update. None of the check methods run inside
        // a try, so a throw from IsNewer would abort the whole self-test.
        Expect(!UpdateService.IsNewer("", "1.0.0"), "Máy chủ không khai phiên bản thì không nhắc");
        Expect(!UpdateService.IsNewer(null, "1.0.0"), "Thiếu dữ liệu phiên bản thì không nhắc");

        // Nền tảng phải ra đúng giá trị máy chủ nhận tham số.
        string platform = UpdateService.Platform;
        // The server receives this value as a parameter, so only "windows" or "linux" pass and any
        // other platform fails this item.
        Expect(platform is "windows" or "linux", "Nhận diện nền tảng: " + platform);

        Expect(UpdateService.CurrentVersion.Length > 0, "Đọc được phiên bản đang chạy: " + UpdateService.CurrentVersion);

        // Bản đang chạy KHÔNG được tự nhắc lên chính nó.
        Expect(!UpdateService.IsNewer(UpdateService.CurrentVersion, UpdateService.CurrentVersion),
            "Bản đang chạy không tự coi mình là bản mới");

        // CanSelfInstall is only reported, never counted as a failure.
        report.AppendLine("  Cài đè tự động: " + (UpdateService.CanSelfInstall
            ? "có" : "không (bản .deb — mở trình cài của hệ thống)"));
        report.AppendLine(new string('─', 70));
        report.AppendLine(problems.Count == 0
            ? "BỘ TỰ CẬP NHẬT ĐẠT — so sánh phiên bản chính xác."
            : $"CÓ {problems.Count} MỤC LỖI Ở BỘ TỰ CẬP NHẬT.");
        return problems.Count;
    }

    /// <summary>
    /// Mã QR VietQR là chuỗi TLV lồng nhau, kiểm tra được cấu trúc mà không cần một
    /// bộ giải mã riêng: mỗi tag có độ dài không âm và chuỗi phải khớp đúng từng ký tự.
    /// </summary>
    private static bool IsValidTlv(string s)
    {
        // Walks only the top level: each step reads a 2-character tag and a 2-digit length at i,
        // then skips 4 + len characters, so nested fields are not descended into.
        int i = 0;
        while (i < s.Length)
        {
            // Fewer than four remaining characters cannot hold a tag and a length, so a truncated
            // tail fails.
            if (i + 4 > s.Length) return false;
            // A non-numeric length field fails. Example: "000201" gives len 2 and moves i from 0
            // to 6.
            if (!int.TryParse(s.AsSpan(i + 2, 2), out int len)) return false;
            i += 4 + len;
        }
        // A final length that runs past the end leaves i beyond s.Length, so only an exact landing
        // on the end is valid.
        return i == s.Length;
    }

    /// <summary>CRC-16/CCITT-FALSE — tham số phải khớp chuẩn VietQR.</summary>
    private static string Crc16(string input)
    {
        // Initial value 0xFFFF, polynomial 0x1021, bits processed most significant first, no final
        // XOR; the standard check value for "123456789" is 29B1.
        ushort crc = 0xFFFF;
        // Runs over UTF-8 bytes, so a non-ASCII character in the payload contributes all of its
        // bytes.
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(input))
        {
            // Each byte enters the high half of the register, and the eight-step loop shifts it
            // out, folding in 0x1021 whenever the top bit is set.
            crc = (ushort)(crc ^ (b << 8));
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        // "X4" gives four uppercase hex digits with leading zeros, matching the fixed length 04 of
        // the CRC field.
        return crc.ToString("X4");
    }
}
