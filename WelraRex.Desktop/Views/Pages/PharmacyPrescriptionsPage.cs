/*
 * Shows recorded prescriptions as raw JSON from PPrescriptionsAsync, accepting either a bare array
 * or an object that has a "prescriptions" property. A failed fetch resets _data to default and
 * passes its error on, so it is not shown as the empty state.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Pharmacy: sổ đơn thuốc kê đơn — xem danh sách, chi tiết đơn, bệnh nhân, bác sĩ.
/// </summary>
public sealed class PharmacyPrescriptionsPage : PageBase
{
    private JsonElement _data;

    public PharmacyPrescriptionsPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Đơn kê đơn";
    protected override string PageSubtitle => "Danh sách đơn thuốc kê đơn kèm thông tin bệnh nhân và bác sĩ";

    protected override Control[] HeaderActions() => new Control[] { RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        try { _data = await Api.PPrescriptionsAsync(ct); }
        catch { _data = default; throw; }
    }

    protected override Control Build()
    {
        if (JsonView.IsEmpty(_data))
            return Empty("Chưa có đơn kê đơn nào", "Đơn được lưu tự động khi bán thuốc kê đơn có nhập thông tin bệnh nhân.", "clipboard-list");

        // Unwraps the "prescriptions" property when the response is an object; if that property is
        // missing, the whole object is kept.
        var arr = _data.ValueKind == JsonValueKind.Array ? _data
            : _data.TryGetProperty("prescriptions", out var el) ? el : _data;

        // An array becomes a table, and anything else, such as an object without "prescriptions",
        // is shown as a single card.
        return Scroll(arr.ValueKind == JsonValueKind.Array
            ? JsonView.ArrayTable("Đơn kê đơn", arr, 200)
            : JsonView.Card("Đơn kê đơn", arr, 60));
    }
}
