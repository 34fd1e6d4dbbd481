/*
 * Static helpers that render money, quantities, dates, durations and server codes as Vietnamese
 * display text with the vi-VN culture, where "." groups thousands and "," marks decimals.
 * Normalize and Match give accent-insensitive search, and NewCode builds short time-based codes.
 * Unknown codes in the label lookups fall through to the raw value.
 */
using System.Globalization;
using System.Text;

namespace WelraRex.Core.Services;

/// <summary>Định dạng tiền, số lượng, ngày giờ theo tiếng Việt.</summary>
public static class Fmt
{
    public static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Values are rounded to whole units with banker's rounding before formatting: 12345.5 gives
    /// "12.346 đ" and 0.5 gives "0 đ".
    /// </summary>
    public static string Money(double value) => Math.Round(value).ToString("#,##0", Vi) + " đ";

    public static string Number(double value) => Math.Round(value).ToString("#,##0", Vi);

    /// <summary>Tiền kiểu ngắn dùng trên thẻ báo cáo, tránh bị cắt: 1.250.000 → 1,3 tr.</summary>
    public static string Compact(double value)
    {
        // The sign is split off so the thresholds apply to the magnitude, and one decimal place is
        // kept: -2,400,000 gives "-2,4 tr" and 999 gives "999".
        var sign = value < 0 ? "-" : "";
        var v = Math.Abs(value);
        if (v >= 1_000_000_000) return sign + (v / 1_000_000_000).ToString("#,##0.#", Vi) + " tỷ";
        if (v >= 1_000_000) return sign + (v / 1_000_000).ToString("#,##0.#", Vi) + " tr";
        if (v >= 1_000) return sign + (v / 1_000).ToString("#,##0.#", Vi) + " ng";
        return sign + v.ToString("#,##0", Vi);
    }

    public static string Qty(double value) => value.ToString("#,##0.##", Vi);

    public static string Percent(double rate) => rate.ToString("0.##", Vi) + "%";

    /// <summary>
    /// Date, DateTime and Time first convert to the machine's local time zone, so a UTC timestamp
    /// prints in local time.
    /// </summary>
    public static string Date(DateTimeOffset d) => d.ToLocalTime().ToString("dd/MM/yyyy", Vi);

    public static string DateTime(DateTimeOffset d) => d.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Vi);

    public static string Time(DateTimeOffset d) => d.ToLocalTime().ToString("HH:mm", Vi);

    /// <summary>Thời lượng theo phút thành "2h 15ph".</summary>
    public static string Duration(int minutes)
    {
        // Negative input is clamped to zero; 135 gives "2h 15ph" and 45 gives "45ph".
        if (minutes < 0) minutes = 0;
        int h = minutes / 60, m = minutes % 60;
        return h > 0 ? $"{h}h {m}ph" : $"{m}ph";
    }

    /// <summary>Bỏ dấu + chữ thường, dùng tìm kiếm không phân biệt dấu. "Trà sữa" khớp "tra sua".</summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // FormD splits accented letters into a base letter plus combining marks, which are then
        // dropped. đ and Đ do not decompose, so they are mapped to d by hand: "Trà sữa" becomes
        // "tra sua".
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(ch switch { 'đ' => 'd', 'Đ' => 'D', _ => ch });
        }
        return sb.ToString().ToLowerInvariant().Trim();
    }

    /// <summary>Chuỗi có chứa từ khoá, đã normalize cả hai phía.</summary>
    public static bool Match(string? haystack, string? query)
    {
        // A blank query matches everything. The second test strips spaces on both sides, so
        // "trasua" also finds "Trà sữa".
        if (string.IsNullOrWhiteSpace(query)) return true;
        var h = Normalize(haystack);
        var q = Normalize(query);
        return h.Contains(q, StringComparison.Ordinal) || h.Replace(" ", "").Contains(q.Replace(" ", ""), StringComparison.Ordinal);
    }

    /// <summary>Mã trạng thái máy chủ sang nhãn tiếng Việt.</summary>
    public static string StatusLabel(string? status) => status switch
    {
        "paid" => "Đã thanh toán",
        "partial" => "Trả một phần",
        "unpaid" => "Chưa thanh toán",
        "debt" => "Ghi nợ",
        "draft" => "Nháp",
        "confirmed" => "Đã xác nhận",
        "cancelled" or "canceled" => "Đã huỷ",
        "returned" => "Đã trả hàng",
        "active" => "Đang hoạt động",
        "closed" => "Đã đóng",
        "completed" => "Hoàn tất",
        "pending" => "Chờ xử lý",
        "preparing" => "Đang chế biến",
        "ready" => "Sẵn sàng",
        "served" => "Đã phục vụ",
        "empty" or "available" => "Trống",
        "occupied" => "Đang dùng",
        "ordering" => "Đang gọi món",
        "billing" or "waiting_payment" => "Chờ thanh toán",
        "maintenance" => "Đang bảo trì",
        _ => string.IsNullOrEmpty(status) ? "" : status!,
    };

    /// <summary>Mã gửi kèm phiếu để máy chủ chống ghi trùng: tiền tố, "-", rồi 6 ký tự cuối của thời điểm hiện tại (ms) viết ở hệ 36.</summary>
    public static string NewCode(string prefix)
    {
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        // Unix milliseconds are written in base 36 and only the last 6 digits are kept, so the
        // suffix repeats every 36^6 ms, about 25 days.
        var n = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var s = "";
        for (; n > 0; n /= 36) s = chars[(int)(n % 36)] + s;
        return $"{prefix}-{s[^Math.Min(6, s.Length)..]}";
    }

    /// <summary>Nhãn phương thức thanh toán sang mã gửi máy chủ.</summary>
    public static string MethodCode(string label) => label switch
    {
        "Chuyển khoản" => "bank_transfer",
        "Thẻ" => "card",
        "Ví điện tử" => "ewallet",
        _ => "cash",
    };

    /// <summary>
    /// Several server spellings map to each label. An unknown code is shown as is, and null shows
    /// as empty. MethodCode maps the other way and turns any unknown label into cash.
    /// </summary>
    public static string MethodLabel(string? method) => method switch
    {
        "cash" => "Tiền mặt",
        "bank" or "transfer" or "bank_transfer" => "Chuyển khoản",
        "card" => "Thẻ",
        "momo" or "ewallet" => "Ví điện tử",
        "debt" => "Ghi nợ",
        _ => string.IsNullOrEmpty(method) ? "" : method!,
    };
}
