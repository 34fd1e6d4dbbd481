/*
 * Loads past sales for a date range and search text, then shows them with filters, summary tiles
 * and a table. The range and search are kept in fields. FetchAsync passes them to the API and
 * stores the result in _sales, which Build reads to draw the page. The filter button and the
 * preset buttons update the fields and then call RefreshAsync from the base class. Each table row
 * keeps its invoice id: ShowDetailAsync loads that invoice into a dialog that can offer a full
 * return, and PrintBillAsync copies it into a bill for local display. Any exception in either
 * method is shown in an error dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Lịch sử hoá đơn, công nợ và hoàn trả.</summary>
public sealed class SalesHistoryPage : PageBase
{
    public SalesHistoryPage(SessionService s) : base(s) { }

    /// <summary>
    /// Starts empty, so the totals are zero and Build shows the empty state until a fetch returns
    /// rows.
    /// </summary>
    List<SaleRow> _sales = new();

    /// <summary>
    /// The default range runs from 30 days ago to today, as yyyy-MM-dd strings that go unchanged to
    /// ListSalesAsync.
    /// </summary>
    string _from = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd");
    string _to = DateTime.Today.ToString("yyyy-MM-dd");
    string _search = "";

    protected override string PageTitle => "Đơn hàng";
    protected override string PageSubtitle => "Lịch sử hoá đơn bán ra, công nợ và hoàn trả";

    protected override Control[] HeaderActions() => new Control[] { RefreshButton() };

    /// <summary>
    /// Replaces the whole list with the rows for the current _from, _to and _search values.
    /// </summary>
    protected override async Task FetchAsync(CancellationToken ct)
        => _sales = await Api.ListSalesAsync(_from, _to, _search, ct);

    protected override Control Build()
    {
        var fromBox = Input("Từ ngày (yyyy-mm-dd)", _from, 150);
        var toBox = Input("Đến ngày", _to, 150);
        var searchBox = Input("Số hoá đơn hoặc tên khách", _search, 240);

        // Input text is trimmed and null becomes an empty string. The dates are not checked here
        // and go to the API as typed.
        var applyBtn = PrimaryButton("Lọc", () =>
        {
            _from = (fromBox.Text ?? "").Trim();
            _to = (toBox.Text ?? "").Trim();
            _search = (searchBox.Text ?? "").Trim();
            RefreshAsync();
        });

        // Moves the start back the given number of days and ends today, so Preset(0) covers only
        // today. The text boxes are written back so they match the fields.
        void Preset(int days)
        {
            _from = DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd");
            _to = DateTime.Today.ToString("yyyy-MM-dd");
            fromBox.Text = _from;
            toBox.Text = _to;
            RefreshAsync();
        }

        var presetRow = UI.Row(6,
            GhostButton("Hôm nay", () => Preset(0)),
            GhostButton("7 ngày", () => Preset(7)),
            GhostButton("30 ngày", () => Preset(30)));

        var filters = Card(UI.Row(10,
            Field("Từ ngày", fromBox),
            Field("Đến ngày", toBox),
            Field("Tìm kiếm", searchBox),
            Field(" ", applyBtn),
            Field(" ", presetRow)), 14);

        // Sums only the loaded rows. For example, totals of 100 and 50 with 100 and 20 paid give
        // revenue 150 and collected 120.
        var totals = UI.Row(20,
            StatTile("Số hoá đơn", Fmt.Number(_sales.Count)),
            StatTile("Doanh thu", Fmt.Money(_sales.Sum(x => x.Total)), accent: Brand),
            StatTile("Đã thu", Fmt.Money(_sales.Sum(x => x.Paid)), accent: Success),
            StatTile("Còn nợ", Fmt.Money(_sales.Sum(x => x.Debt)), accent: Warning));

        // With no rows, the page returns early without a table but still shows the filters and
        // zero totals.
        if (_sales.Count == 0)
            return Scroll(Col(16, filters, totals,
                Empty("Không có hoá đơn trong khoảng thời gian này",
                    "Đổi bộ lọc hoặc tạo hoá đơn ở màn hình Bán hàng.", "receipt")), 20);

        var table = Table(_sales,
            Column("Số HĐ", nameof(SaleRow.InvoiceNo), 130, false),
            TemplateColumn<SaleRow>("Thời gian", x => Text(Fmt.DateTime(x.IssuedAt)), 140, false),
            Column("Khách hàng", nameof(SaleRow.CustomerName), 1, true),
            MoneyColumn<SaleRow>("Tổng tiền", x => x.Total, 130, Brand),
            MoneyColumn<SaleRow>("Đã thu", x => x.Paid, 120),
            MoneyColumn<SaleRow>("Còn nợ", x => x.Debt, 120, Warning),
            TemplateColumn<SaleRow>("Thanh toán", x => Text(Fmt.MethodLabel(x.Method)), 120, false),
            TemplateColumn<SaleRow>("Trạng thái", x => StatusBadge(x.Status), 130, false),
            TemplateColumn<SaleRow>("", x => UI.Row(4,
                Button("Chi tiết", () => ShowDetailAsync(x.Id), "link", compact: true),
                Button("In bill", () => PrintBillAsync(x.Id), "link", compact: true)), 150, false));
        table.MinHeight = 420;

        return Scroll(Col(16, filters, totals, table), 20);
    }

    async Task ShowDetailAsync(string id)
    {
        try
        {
            var d = await Api.SaleDetailAsync(id);

            // Each item becomes a three-column grid: name and quantity stretch, then VAT, left
            // blank when tax is zero, then the line total. A bottom border separates the items.
            var lines = Col(0);
            foreach (var i in d.Items)
            {
                var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                var left = Col(1, Text(i.ProductName, 12.5, FontWeight.SemiBold), Faint($"{Fmt.Qty(i.Quantity)} {i.UnitName} × {Fmt.Money(i.UnitPrice)}"));
                var tax = Muted(i.TaxAmount > 0 ? $"VAT {Fmt.Money(i.TaxAmount)}" : "");
                tax.Margin = new Thickness(10, 0);
                var amount = Text(Fmt.Money(i.LineTotal), 12.5, FontWeight.Bold);
                Grid.SetColumn(left, 0); Grid.SetColumn(tax, 1); Grid.SetColumn(amount, 2);
                g.Children.Add(left); g.Children.Add(tax); g.Children.Add(amount);
                lines.Children.Add(new Border { Child = g, Padding = new Thickness(0, 8), BorderBrush = LineSoft, BorderThickness = new Thickness(0, 0, 0, 1) });
            }

            var head = Col(6,
                Row("Số hoá đơn", d.InvoiceNo),
                Row("Khách hàng", d.CustomerName),
                Row("Thời gian", Fmt.DateTime(d.IssuedAt)),
                Row("Hình thức", Fmt.MethodLabel(d.Method)));

            var totalsBox = Col(6,
                Row("Tạm tính", Fmt.Money(d.Subtotal)),
                Row("Chiết khấu", Fmt.Money(d.Discount)),
                Row("Thuế VAT", Fmt.Money(d.TaxAmount)),
                Row("Tổng cộng", Fmt.Money(d.Total), color: Brand),
                Row("Đã thu", Fmt.Money(d.Paid), color: Success),
                Row("Còn nợ", Fmt.Money(d.Debt), color: d.Debt > 0 ? Warning : InkMuted));

            var body = Col(14, head, Divider(), lines, Divider(), totalsBox);

            // The return button needs both the invoice's CanReturn and the session's CanManage. A
            // returnable invoice seen by a user who cannot manage shows neither the button nor the
            // note.
            if (d.CanReturn && Session.CanManage)
            {
                var ret = DangerButton("Hoàn trả toàn bộ hoá đơn", async () =>
                {
                    // If the user cancels, the method returns before any API call is made.
                    if (!await Dialog.ConfirmAsync(Owner, "Hoàn trả hoá đơn",
                            $"Hoàn trả toàn bộ hoá đơn {d.InvoiceNo}? Hàng sẽ nhập lại kho và tiền được hoàn cho khách.",
                            "Hoàn trả", "danger"))
                        return;
                    await RunAsync(() => Api.ReturnSaleAsync(d.Id, new { reason = "Hoàn trả từ phần mềm desktop" }), "Đã hoàn trả hoá đơn.");
                });
                body.Children.Add(ret);
                if (d.ReturnDeadline.HasValue)
                    body.Children.Add(Faint("Hạn hoàn trả tới " + Fmt.Date(d.ReturnDeadline.Value)));
            }
            else if (!d.CanReturn)
            {
                body.Children.Add(Faint("Hoá đơn đã quá thời hạn hoàn trả theo thiết lập của cơ sở."));
            }

            await Dialog.FormAsync(Owner, "Chi tiết hoá đơn " + d.InvoiceNo, body, "Đóng", 620);
        }
        catch (Exception ex)
        {
            await Dialog.ErrorAsync(Owner, ex.Message);
        }
    }

    async Task PrintBillAsync(string id)
    {
        try
        {
            var d = await Api.SaleDetailAsync(id);
            var bill = Session.NewBill("HOÁ ĐƠN BÁN HÀNG", d.InvoiceNo, d.IssuedAt);
            // A blank or whitespace customer name is printed as "Khách lẻ".
            bill.CustomerName = string.IsNullOrWhiteSpace(d.CustomerName) ? "Khách lẻ" : d.CustomerName;
            bill.Note = d.Note;
            bill.Subtotal = d.Subtotal;
            bill.Discount = d.Discount;
            bill.Tax = d.TaxAmount;
            bill.Total = d.Total;
            bill.Paid = d.Paid;
            bill.Debt = d.Debt;
            bill.Method = d.Method;
            // Only the name, unit, quantity, price and total of each item are copied. Per-line tax
            // appears only in the bill's Tax total.
            bill.Lines = d.Items.Select(i => new BillLine
            {
                Name = i.ProductName,
                Unit = i.UnitName,
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                LineTotal = i.LineTotal
            }).ToList();

            await ShowLocalBillAsync("Hoá đơn " + d.InvoiceNo, bill);
        }
        catch (Exception ex)
        {
            await Dialog.ErrorAsync(Owner, ex.Message);
        }
    }

    /// <summary>
    /// Puts a muted label on the left and a bold value on the right, with an optional colour.
    /// Because this name hides the statically imported UI.Row, the layout rows in this class are
    /// written as UI.Row.
    /// </summary>
    internal static Control Row(string label, string value, IBrush? color = null)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var l = Muted(label);
        var v = Text(value, 12.5, FontWeight.Bold, color);
        v.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(l, 0); Grid.SetColumn(v, 1);
        g.Children.Add(l); g.Children.Add(v);
        return g;
    }

}
