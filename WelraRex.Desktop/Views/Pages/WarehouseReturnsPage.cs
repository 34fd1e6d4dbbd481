/*
 * Lists supplier return slips, shows one slip's details, cancels a slip, and builds a new slip in
 * a dialog before sending it to the API. FetchAsync fills the slip list and reference data, and
 * Build draws the summary and grid from those two fields. CreateAsync keeps its draft lines in a
 * local list that button and text-box handlers edit in place, and each edit calls Rebuild to
 * redraw the rows and the total. The dialog's ValidateAsync callback sends the slip and returns
 * null on success or an error message otherwise; on success the page refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class WarehouseReturnsPage : PageBase
{
    /// <summary>
    /// Both fields are replaced as a whole by FetchAsync; until the first fetch, Build and
    /// CreateAsync see empty lists.
    /// </summary>
    private List<PurchaseReturn> _returns = new();
    private ReferenceData _ref = new();

    public WarehouseReturnsPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Trả hàng nhập";
    protected override string PageSubtitle => "Phiếu trả hàng về nhà cung cấp, giảm tồn kho và công nợ";
    protected override Control[] HeaderActions() =>
        new Control[] { UI.PrimaryButton("+ Lập phiếu trả", () => CreateAsync()), RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // The two requests run one after the other, and both must finish before the fields are
        // used.
        _ref = await Api.ReferenceAsync(ct);
        _returns = await Api.PurchaseReturnsAsync(ct);
    }

    protected override Control Build()
    {
        // Count and total cover every slip in the list, whatever its status.
        StackPanel summary = UI.Row(20,
            UI.StatTile("Số phiếu trả", Fmt.Number(_returns.Count)),
            UI.StatTile("Tổng giá trị trả", Fmt.Money(_returns.Sum(r => r.Total)), null, UI.Warning));
        // With no slips, an empty-state panel is shown under the summary instead of the grid.
        if (_returns.Count == 0)
            return UI.Scroll(UI.Col(16, summary,
                UI.Empty("Chưa có phiếu trả hàng", "Lập phiếu khi cần trả hàng hỏng hoặc sai quy cách về nhà cung cấp.", "undo")), 20);

        DataGrid table = UI.Table(_returns, new DataGridColumn[]
        {
            UI.Column("Số phiếu", "ReturnNumber", 150),
            UI.TemplateColumn<PurchaseReturn>("Ngày", r => UI.Text(Fmt.Date(r.CreatedAt), 12, FontWeight.Normal), 110),
            UI.Column("Nhà cung cấp", "SupplierName", 2, star: true),
            UI.Column("Kho", "WarehouseName", 150),
            UI.MoneyColumn<PurchaseReturn>("Giá trị trả", r => r.Total, 150, UI.Warning),
            UI.TemplateColumn<PurchaseReturn>("Trạng thái", r => UI.StatusBadge(r.Status), 130),
            UI.TemplateColumn<PurchaseReturn>("", r => UI.Row(4,
                UI.Button("Chi tiết", () => ViewAsync(r.Id), "link", compact: true),
                UI.ButtonIf(Session.CanManage && r.Status != "cancelled", "Huỷ", () => CancelAsync(r), "link")), 140),
        });
        table.MinHeight = 440;
        return UI.Scroll(UI.Col(16, summary, table), 20);
    }

    private async Task ViewAsync(string id)
    {
        try
        {
            // The slip is fetched again by id to get its item lines; any failure is shown in an
            // error dialog.
            PurchaseReturn d = await Api.PurchaseReturnAsync(id);
            StackPanel items = UI.Col();
            foreach (PurchaseReturnItem i in d.Items)
            {
                // The name column takes the spare width and the line total keeps its own size on
                // the right.
                Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                StackPanel name = UI.Col(1, UI.Text(i.ProductName, 12.5, FontWeight.SemiBold),
                    UI.Faint($"{Fmt.Qty(i.Quantity)} × {Fmt.Money(i.UnitCost)} · VAT {Fmt.Percent(i.TaxRate)}"));
                TextBlock total = UI.Text(Fmt.Money(i.LineTotal), 12.5, FontWeight.Bold);
                Grid.SetColumn(name, 0); Grid.SetColumn(total, 1);
                row.Children.Add(name); row.Children.Add(total);
                items.Children.Add(new Border { Child = row, Padding = new Avalonia.Thickness(0, 8), BorderBrush = UI.LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) });
            }
            await Dialog.FormAsync(Owner, "Phiếu trả " + d.ReturnNumber, UI.Col(12,
                SalesHistoryPage.Row("Nhà cung cấp", d.SupplierName ?? "—"),
                SalesHistoryPage.Row("Kho", d.WarehouseName),
                SalesHistoryPage.Row("Ngày lập", Fmt.DateTime(d.CreatedAt)),
                UI.Divider(), items, UI.Divider(),
                SalesHistoryPage.Row("Tổng giá trị", Fmt.Money(d.Total), UI.Warning)), "Đóng");
        }
        catch (Exception ex)
        {
            await Dialog.ErrorAsync(Owner, ex.Message);
        }
    }

    private async Task CancelAsync(PurchaseReturn r)
    {
        // Declining the confirmation leaves the slip untouched.
        if (!await Dialog.ConfirmAsync(Owner, "Huỷ phiếu trả", "Huỷ phiếu " + r.ReturnNumber + "? Tồn kho và công nợ sẽ được hoàn lại.", "Huỷ phiếu", "danger"))
            return;
        await RunAsync(() => Api.CancelPurchaseReturnAsync(r.Id), "Đã huỷ phiếu trả hàng.", true);
    }

    private async Task CreateAsync()
    {
        // Checked first because whCombo below falls back to Warehouses[0], which would throw on an
        // empty list.
        if (_ref.Warehouses.Count == 0)
        {
            await Dialog.ErrorAsync(Owner, "Chưa có kho hàng.");
            return;
        }
        // The draft lines live only for this call; the handlers and ValidateAsync all share this
        // list.
        List<PurchaseLineLite> lines = new();
        StackPanel linesPanel = UI.Col();
        TextBlock totalText = UI.Text("0 đ", 18, FontWeight.Black, UI.Warning);

        // Rebuild redraws every row from the current lines and recomputes the grand total, so
        // every edit ends by calling it.
        void Rebuild()
        {
            linesPanel.Children.Clear();
            if (lines.Count == 0)
                linesPanel.Children.Add(UI.Muted("Chưa có dòng hàng nào."));
            foreach (PurchaseLineLite l in lines.ToList())
            {
                TextBox qty = UI.MoneyBox(l.Quantity, 90);
                // Leaving the box parses the text back into the line and redraws; for example,
                // quantity 3 at cost 50000 gives a line total of 150000.
                qty.LostFocus += (_, _) => { l.Quantity = UI.ParseMoney(qty.Text); Rebuild(); };
                TextBox cost = UI.MoneyBox(l.UnitCost, 120);
                cost.LostFocus += (_, _) => { l.UnitCost = UI.ParseMoney(cost.Text); Rebuild(); };
                // The handler holds this exact line object, so only that line is removed.
                Button remove = UI.IconButton("close", () => { lines.Remove(l); Rebuild(); }, "Xoá dòng này", UI.Danger, 15);
                TextBlock lineTotal = UI.Text(Fmt.Money(l.Quantity * l.UnitCost), 12.5, FontWeight.Bold);
                lineTotal.HorizontalAlignment = HorizontalAlignment.Right;
                linesPanel.Children.Add(new Border
                {
                    Child = UI.Col(6, UI.Text(l.Name, 12.5, FontWeight.SemiBold),
                        UI.Row(6, UI.Muted("SL"), qty, UI.Muted("× Giá"), cost, UI.Spacer(), lineTotal, remove)),
                    Padding = new Avalonia.Thickness(0, 8),
                    BorderBrush = UI.LineSoft,
                    BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                });
            }
            // The sum is taken over all lines; for example, 2 × 10000 plus 1 × 5000 shows 25000.
            totalText.Text = Fmt.Money(lines.Sum(x => x.Quantity * x.UnitCost));
        }

        // Ingredients are offered when any exist; otherwise products are offered.
        List<ProductItem> items = _ref.Ingredients.Count > 0 ? _ref.Ingredients : _ref.Products;
        ComboBox picker = UI.Combo(items, items.FirstOrDefault(), 300);
        Button add = UI.PrimaryButton("+ Thêm", () =>
        {
            // An empty selection or a product that is already listed is ignored, so each product
            // id appears at most once.
            if (picker.SelectedItem is not ProductItem p || lines.Any(l => l.ProductId == p.Id))
                return;
            // The cost starts at the purchase price when it is positive, or the average cost
            // otherwise, with a quantity of 1.
            lines.Add(new PurchaseLineLite { ProductId = p.Id, Name = p.Name, UnitCost = p.PurchasePrice > 0 ? p.PurchasePrice : p.AverageCost, Quantity = 1 });
            Rebuild();
        });
        // The first draw shows the placeholder text before any line has been added.
        Rebuild();
        // The placeholder sits at index 0, so each supplier name is shifted one place from its
        // index in _ref.Suppliers.
        var suppliers = new List<string> { "— Không chọn —" };
        suppliers.AddRange(_ref.Suppliers.Select(s => s.Name));
        ComboBox supplierCombo = UI.Combo(suppliers, suppliers[0], 260);
        ComboBox whCombo = UI.Combo(_ref.Warehouses, _ref.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _ref.Warehouses[0], 220);
        TextBox note = UI.Input("Lý do trả hàng");

        async Task<string?> ValidateAsync()
        {
            // Lines with a quantity of zero or less are left out, and at least one positive line
            // is required.
            List<PurchaseLineLite> valid = lines.Where(l => l.Quantity > 0).ToList();
            if (valid.Count == 0)
                return "Phiếu trả phải có ít nhất một dòng hàng.";
            if (whCombo.SelectedItem is not WarehouseItem wh)
                return "Chọn kho xuất trả.";
            // The chosen entry is mapped back by its position, so suppliers that share a name stay
            // apart: index 2 gives Suppliers[1], and index 0 or -1 gives no supplier.
            int supplierIdx = supplierCombo.SelectedIndex;
            SupplierItem? supplier = supplierIdx <= 0 ? null : _ref.Suppliers.ElementAtOrDefault(supplierIdx - 1);
            try
            {
                // A null note becomes an empty string, and every line is sent with a tax_rate of
                // 0.0.
                await Api.CreatePurchaseReturnAsync(supplier?.Id, wh.Id, (note.Text ?? "").Trim(),
                    valid.Select(l => new { product_id = l.ProductId, quantity = l.Quantity, unit_cost = l.UnitCost, tax_rate = 0.0 }).ToList());
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        }

        bool ok = await Dialog.FormAsync(Owner, "Lập phiếu trả hàng nhập", UI.Col(12,
            UI.FormRow(UI.Field("Nhà cung cấp", supplierCombo), UI.Field("Kho xuất trả *", whCombo)),
            UI.Row(8, UI.Field("Chọn mặt hàng", picker), UI.Field(" ", add)),
            new ScrollViewer { Content = linesPanel, MaxHeight = 240, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            UI.Field("Lý do trả", note),
            UI.Divider(),
            UI.Row(10, UI.Muted("TỔNG GIÁ TRỊ TRẢ"), UI.Spacer(), totalText)),
            "Lưu phiếu", 720, ValidateAsync);
        // A dismissed dialog leaves the list as it was.
        if (!ok)
            return;
        await RefreshAsync(true);
        Notify("Đã tạo phiếu trả hàng.");
    }

    /// <summary>
    /// A mutable draft line; the handlers in CreateAsync change Quantity and UnitCost directly on
    /// the instance.
    /// </summary>
    internal sealed class PurchaseLineLite
    {
        public string ProductId = "";
        public string Name = "";
        public double Quantity = 1;
        public double UnitCost;
    }
}
