/*
 * Lists restaurant bills fetched from the API and lets staff collect payment or reprint a receipt.
 * FetchAsync fills _bills, and Build reads that list to draw the totals tiles and the grid, so the
 * fetch must run before Build. An unpaid row opens PayAsync, which checks the amount in a form
 * dialog, records the payment, reloads the list and offers the receipt. A paid row goes straight
 * to ReceiptAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class RestaurantBillsPage : PageBase
{
    /// <summary>
    /// Starts empty so Build can run before any fetch. Each FetchAsync replaces the whole list.
    /// </summary>
    private List<RestaurantBill> _bills = new();
    public RestaurantBillsPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Hoá đơn";
    protected override string PageSubtitle => "Bill đã xuất, thu tiền và in lại phiếu tính tiền";
    protected override Control[] HeaderActions() => new[] { RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct) => _bills = await Api.RBillsAsync(ct);

    protected override Control Build()
    {
        // Any status other than "paid", including null, counts as unpaid, so the two lists split
        // _bills with no overlap.
        var unpaid = _bills.Where(b => b.PaymentStatus != "paid").ToList();
        var paid = _bills.Where(b => b.PaymentStatus == "paid").ToList();
        var stats = UI.Row(20,
            UI.StatTile("Tổng hoá đơn", Fmt.Number(_bills.Count)),
            UI.StatTile("Chờ thanh toán", Fmt.Number(unpaid.Count), Fmt.Money(unpaid.Sum(b => b.Total)), UI.Warning),
            UI.StatTile("Đã thu", Fmt.Money(paid.Sum(b => b.Total)), $"{paid.Count} hoá đơn", UI.Success));

        // With no bills, the tiles still show zeros above an empty-state message instead of an
        // empty grid.
        if (_bills.Count == 0)
            return UI.Scroll(UI.Col(16, stats, UI.Empty("Chưa có hoá đơn nào", "Xuất bill từ màn hình Sơ đồ bàn.", "receipt")), 20);

        // The last column shows one action per row: paid bills get a reprint link, and all others
        // get a collect-payment button.
        var table = UI.Table(_bills,
            UI.Column("Số bill", "BillNumber", 150, false),
            UI.Column("Bàn", "TableName", 110, false),
            UI.TemplateColumn<RestaurantBill>("Thời gian", b => UI.Text(Fmt.DateTime(b.CreatedAt), 12), 150, false),
            UI.MoneyColumn<RestaurantBill>("Tiền món", b => b.Subtotal, 130),
            UI.MoneyColumn<RestaurantBill>("VAT", b => b.VatAmount, 110),
            UI.MoneyColumn<RestaurantBill>("Phí phục vụ", b => b.ServiceCharge, 120),
            UI.MoneyColumn<RestaurantBill>("Giảm giá", b => b.Discount, 110),
            UI.MoneyColumn<RestaurantBill>("Tổng cộng", b => b.Total, 140, UI.Brand),
            UI.TemplateColumn<RestaurantBill>("Trạng thái", b => UI.StatusBadge(b.PaymentStatus), 140, false),
            UI.TemplateColumn<RestaurantBill>("", b => UI.Row(4,
                b.PaymentStatus == "paid"
                    ? UI.Button("In lại", () => ReceiptAsync(b), "link", true)
                    : UI.Button("Thu tiền", () => PayAsync(b), "primary", true)), 120, false));
        table.MinHeight = 440;
        return UI.Scroll(UI.Col(16, stats, table), 20);
    }

    private async Task PayAsync(RestaurantBill b)
    {
        string[] methods = { "Tiền mặt", "Chuyển khoản", "Thẻ" };
        var method = UI.Combo(methods, methods[0], 200);
        var received = UI.MoneyBox(b.Total, 200);
        var changeText = UI.Muted("");
        // Change is the received amount minus the total. With a total of 250,000, typing 300,000
        // shows 50,000 change in the success colour, and typing 200,000 shows a shortfall of
        // 50,000 in the danger colour.
        void calc()
        {
            var change = UI.ParseMoney(received.Text) - b.Total;
            changeText.Text = change >= 0 ? "Tiền thối lại khách: " + Fmt.Money(change) : "⚠ Còn thiếu " + Fmt.Money(-change);
            changeText.Foreground = change >= 0 ? UI.Success : UI.Danger;
        }
        received.TextChanged += (_, _) => calc();
        // Runs once before any edit. The box starts at the bill total, so the dialog opens showing
        // zero change.
        calc();

        // Returns an error message, or null when payment is accepted. Underpayment is rejected
        // before any API call, and only ApiException is turned into a message.
        async Task<string?> Submit()
        {
            var paid = UI.ParseMoney(received.Text);
            if (paid < b.Total) return "Số tiền khách đưa chưa đủ.";
            try { await Api.RPayBillAsync(b.Id, Fmt.MethodCode(method.SelectedItem as string), paid); return null; }
            catch (ApiException e) { return e.Message; }
        }

        // If FormAsync returns false, the method returns without reloading the list.
        if (!await Dialog.FormAsync(Owner, "Thu tiền hoá đơn " + b.BillNumber, UI.Col(
                12, SalesHistoryPage.Row("Bàn", b.TableName, null), SalesHistoryPage.Row("Tiền món", Fmt.Money(b.Subtotal), null),
                SalesHistoryPage.Row("VAT", Fmt.Money(b.VatAmount), null), SalesHistoryPage.Row("Phí phục vụ", Fmt.Money(b.ServiceCharge), null),
                SalesHistoryPage.Row("Giảm giá", Fmt.Money(b.Discount), null), UI.Divider(),
                SalesHistoryPage.Row("TỔNG PHẢI THU", Fmt.Money(b.Total), UI.Brand),
                UI.FormRow(UI.Field("Hình thức", method), UI.Field("Khách đưa", received)), changeText),
            "Xác nhận thu tiền", 520, Submit)) { return; }
        // The reload makes this row show as paid before the receipt prompt appears.
        await RefreshAsync(true);
        // With "Tự mở trang in" set, the receipt opens for printing at once, without the question.
        var printNow = Session.Settings.AutoPrintAfterPayment;
        if (printNow || await Dialog.ConfirmAsync(Owner, "Đã thu tiền", "Xem phiếu tính tiền để in?", "Xem phiếu", "primary"))
            await ReceiptAsync(b, printNow);
    }

    private async Task ReceiptAsync(RestaurantBill b, bool printNow = false)
    {
        try
        {
            // Any exception from fetching or showing the receipt is shown in an error dialog
            // rather than propagated.
            var raw = await Api.RReceiptAsync(b.Id);
            await ShowBackendBillAsync("Phiếu tính tiền " + b.BillNumber, raw, b.BillNumber, b.Total, b.CreatedAt, printNow);
        }
        catch (Exception e) { await Dialog.ErrorAsync(Owner, e.Message); }
    }
}
