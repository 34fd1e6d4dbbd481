/*
 * Builds the text of the QR codes printed on bills and shown at the POS, and draws them as PNG.
 * BuildPayload writes a VietQR (NAPAS 247 transfer) string in the EMVCo tag-length-value form:
 * version, dynamic/static method, the merchant account under A000000727, currency VND, amount,
 * country VN, the transfer note, and a CRC-16/CCITT-FALSE over everything before it.
 * BuildInvoiceLookup is plain text any phone scanner shows. RenderPng draws with QRCoder's
 * PngByteQRCode; RenderDataUri wraps that PNG for inline HTML.
 */
using System.Text;
using QRCoder;

namespace WelraRex.Core.Services;

public static class VietQr
{
    /// <summary>
    /// VietQR chuyển khoản có sẵn số tiền và nội dung. Trả "" khi BIN không đủ 6 chữ số hoặc số
    /// tài khoản trống / có ký tự lạ.
    /// </summary>
    public static string BuildPayload(string bin, string account, double amount, string info)
    {
        bin = (bin ?? "").Trim();
        account = (account ?? "").Trim();
        if (bin.Length != 6 || !bin.All(char.IsAsciiDigit)) return "";
        if (account.Length is 0 or > 19 || !account.All(char.IsAsciiLetterOrDigit)) return "";

        var amountText = Math.Round(amount).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        // Transfer notes allow plain ASCII only: accents are dropped, other symbols become spaces.
        var note = new string(Fmt.Normalize(info).ToUpperInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : ' ').ToArray()).Trim();
        if (note.Length > 25) note = note[..25];

        var sb = new StringBuilder();
        sb.Append(Tlv("00", "01"));
        // 12 = one-off code with an amount, 11 = reusable code without one.
        sb.Append(Tlv("01", amount > 0 ? "12" : "11"));
        sb.Append(Tlv("38", Tlv("00", "A000000727") + Tlv("01", Tlv("00", bin) + Tlv("01", account)) + Tlv("02", "QRIBFTTA")));
        sb.Append(Tlv("53", "704"));
        if (amount > 0) sb.Append(Tlv("54", amountText));
        sb.Append(Tlv("58", "VN"));
        if (note.Length > 0) sb.Append(Tlv("62", Tlv("08", note)));
        sb.Append("6304");
        return sb.Append(Crc16(sb.ToString())).ToString();
    }

    /// <summary>Mã tra cứu hoá đơn khi cơ sở chưa khai tài khoản nhận tiền.</summary>
    public static string BuildInvoiceLookup(string shopName, string invoiceNo, double total, DateTimeOffset issuedAt) =>
        $"{shopName}\nHoá đơn: {invoiceNo}\nTổng tiền: {Fmt.Money(total)}\nNgày: {Fmt.DateTime(issuedAt)}";

    /// <summary>PNG của mã QR, scale điểm ảnh mỗi ô. Mảng rỗng khi không vẽ được.</summary>
    public static byte[] RenderPng(string payload, int scale)
    {
        if (string.IsNullOrEmpty(payload)) return [];
        try
        {
            using var data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(Math.Max(1, scale));
        }
        catch { return []; }
    }

    /// <summary>"data:image/png;base64,…" để nhúng thẳng vào trang in; "" khi không vẽ được.</summary>
    public static string RenderDataUri(string payload, int scale)
    {
        var png = RenderPng(payload, scale);
        return png.Length == 0 ? "" : "data:image/png;base64," + Convert.ToBase64String(png);
    }

    private static string Tlv(string tag, string value) => tag + value.Length.ToString("00") + value;

    /// <summary>CRC-16/CCITT-FALSE: init 0xFFFF, polynomial 0x1021, no final XOR, four uppercase hex digits.</summary>
    private static string Crc16(string input)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in Encoding.UTF8.GetBytes(input))
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc.ToString("X4");
    }
}
