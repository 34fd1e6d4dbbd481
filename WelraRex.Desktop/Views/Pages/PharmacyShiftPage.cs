/*
 * Shows one day's shift closing report, rendered as a generic JSON card. The date in _date is
 * passed to PShiftReportAsync. Any failure resets _report to default and its error is shown; a day
 * with no data shows an empty message below the date filter. The Xem button stores the typed date
 * and requests a refresh.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Pharmacy: chốt ca & đối soát — xem báo cáo doanh thu / thu chi / quỹ cuối ca theo ngày.
/// </summary>
public sealed class PharmacyShiftPage : PageBase
{
    private JsonElement _report;
    private string _date = DateTime.Today.ToString("yyyy-MM-dd");

    public PharmacyShiftPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Chốt ca";
    protected override string PageSubtitle => "Đối soát doanh thu và quỹ tiền mặt cuối ca";

    protected override Control[] HeaderActions() => new Control[] { RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // A failed request clears the report and its error goes on to the page, so it is not
        // taken for a day without a report.
        try { _report = await Api.PShiftReportAsync(_date, ct); }
        catch { _report = default; throw; }
    }

    protected override Control Build()
    {
        var dateBox = Input("yyyy-mm-dd", _date, 160);
        var load = PrimaryButton("Xem", () =>
        {
            // The date is only trimmed, not validated, and it is also used as-is in the report
            // card's title.
            _date = (dateBox.Text ?? "").Trim();
            _ = RefreshAsync();
        });
        var filterCard = Card(Row(10, Field("Ngày chốt ca", dateBox), Field(" ", load)));

        if (JsonView.IsEmpty(_report))
            return Scroll(Col(16, filterCard,
                Empty("Chưa có dữ liệu chốt ca cho ngày này", "Bán hàng phát sinh trong ngày sẽ hiện ở đây.", "receipt")));

        return Scroll(Col(16, filterCard,
            JsonView.Card("Báo cáo chốt ca ngày " + _date, _report, 60)));
    }
}
