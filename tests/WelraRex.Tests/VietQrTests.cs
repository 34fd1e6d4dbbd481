/*
 * VietQR payloads (EMVCo TLV fields, CRC-16/CCITT-FALSE) and the QR drawn as PNG, with the same
 * sample transfer the desktop SelfTest uses.
 */
using WelraRex.Core.Services;

namespace WelraRex.Tests;

public class VietQrTests
{
    private static readonly string Sample = VietQr.BuildPayload("970436", "0071001234567", 150000, "HD-2026-0001");

    [Fact]
    public void Payload_holds_the_transfer_fields()
    {
        Assert.StartsWith("000201010212", Sample);
        foreach (var part in new[] { "A000000727", "0006970436", "0071001234567", "QRIBFTTA", "5303704", "5406150000", "5802VN" })
            Assert.Contains(part, Sample);
    }

    [Fact]
    public void Payload_is_whole_tlv_ending_in_its_crc()
    {
        int i = 0;
        while (i + 4 <= Sample.Length) i += 4 + int.Parse(Sample.AsSpan(i + 2, 2));
        Assert.Equal(Sample.Length, i);

        ushort crc = 0xFFFF;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(Sample[..^4]))
        {
            crc ^= (ushort)(b << 8);
            for (int k = 0; k < 8; k++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        Assert.Equal("6304" + crc.ToString("X4"), Sample[^8..]);
    }

    [Theory]
    [InlineData("97043", "0071001234567")]
    [InlineData("970436", "")]
    public void Payload_is_empty_without_a_valid_bin_and_account(string bin, string account)
    {
        Assert.Equal("", VietQr.BuildPayload(bin, account, 150000, "HD"));
    }

    [Fact]
    public void Png_and_data_uri_are_drawn_or_empty()
    {
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, VietQr.RenderPng(Sample, 4)[..8]);
        var lookup = VietQr.BuildInvoiceLookup("Quán thử", "HD-1", 50000, DateTimeOffset.Now);
        Assert.Contains("HD-1", lookup);
        Assert.StartsWith("data:image/png;base64,", VietQr.RenderDataUri(lookup, 6));
        Assert.Empty(VietQr.RenderPng("", 4));
        Assert.Equal("", VietQr.RenderDataUri("", 6));
    }
}
