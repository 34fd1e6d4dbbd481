/*
 * Builds the goods-receipt page: FetchAsync loads reference data and recent receipts into two
 * fields, and Build reads them to draw summary tiles and a table, or an empty state. The header
 * button opens CreatePurchaseAsync, a modal form whose product lines live in a local list. Local
 * functions share that list and re-render it whenever a line changes. On save, the form checks the
 * lines and the payment, sends one stock-import request and, if the dialog succeeds, forces a
 * refresh so the table and totals show the new receipt.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages
{
    /// <summary>Một dòng hàng trên phiếu nhập.</summary>
    internal sealed class PurchaseLine
    {
        /// <summary>
        /// Set once when the line is created in AddLine, so in this page it is never null when the
        /// line is shown.
        /// </summary>
        public ProductItem Product { get; set; } = null!;
        public double Quantity { get; set; } = 1;
        public double UnitCost { get; set; }
        public double TaxRate { get; set; }
        public double LineSubtotal => Quantity * UnitCost;
        /// <summary>
        /// TaxRate is a percentage. For example, Quantity 10 at UnitCost 25000 gives a subtotal of
        /// 250000, and 8 percent tax adds 20000, for a LineTotal of 270000.
        /// </summary>
        public double LineTax => LineSubtotal * TaxRate / 100.0;
        public double LineTotal => LineSubtotal + LineTax;
    }

    /// <summary>Nhập hàng: phiếu nhập kho, thanh toán tức thì và ghi nợ nhà cung cấp.</summary>
    public sealed class PurchasePage : PageBase
    {
        /// <summary>
        /// Both fields start empty rather than null, so Build and the form can run before the first
        /// fetch has filled them.
        /// </summary>
        private ReferenceData _ref = new ReferenceData();
        private List<PurchaseRow> _purchases = new List<PurchaseRow>();

        public PurchasePage(SessionService session) : base(session) { }

        protected override string PageTitle => "Nhập hàng";
        protected override string PageSubtitle => "Phiếu nhập kho, thanh toán và công nợ nhà cung cấp";

        protected override Avalonia.Controls.Control[] HeaderActions() =>
            new[] { UI.PrimaryButton("+ Lập phiếu nhập", () => _ = CreatePurchaseAsync()), RefreshButton() };

        /// <summary>
        /// Replaces both fields with fresh data that Build then renders; reference data must be
        /// loaded before the form opens, because its combos are filled from it.
        /// </summary>
        protected override async Task FetchAsync(CancellationToken ct)
        {
            _ref = await Api.ReferenceAsync(ct);
            _purchases = await Api.ListPurchasesAsync(150, ct);
        }

        protected override Avalonia.Controls.Control Build()
        {
            // The totals are summed only over the receipts FetchAsync loaded, not over every
            // receipt that exists.
            var tiles = UI.Row(20, UI.StatTile("Số phiếu nhập", Fmt.Number(_purchases.Count)),
                UI.StatTile("Tổng giá trị nhập", Fmt.Money(_purchases.Sum(p => p.Total)), null, UI.Brand),
                UI.StatTile("Đã thanh toán", Fmt.Money(_purchases.Sum(p => p.Paid)), null, UI.Success),
                UI.StatTile("Còn nợ NCC", Fmt.Money(_purchases.Sum(p => p.Debt)), null, UI.Danger));

            // With no receipts the tiles still show, all at zero, above the empty-state message
            // instead of the table.
            if (_purchases.Count == 0)
                return UI.Scroll(UI.Col(16, tiles, UI.Empty("Chưa có phiếu nhập nào",
                    "Bấm “Lập phiếu nhập” để nhập hàng vào kho.", "box-down")));

            // Some columns bind by property-name strings, so renaming those PurchaseRow properties
            // would silently leave the columns blank.
            var table = UI.Table(_purchases,
                UI.Column("Số phiếu", "BillNo", 140),
                UI.TemplateColumn<PurchaseRow>("Ngày nhập", x => UI.Text(Fmt.Date(x.BillDate)), 110),
                UI.Column("Nhà cung cấp", "SupplierName", 1.0, true),
                UI.Column("Kho", "WarehouseName", 130),
                UI.TemplateColumn<PurchaseRow>("Số mặt hàng", x => UI.Text(x.ItemCount + " dòng"), 100),
                UI.MoneyColumn<PurchaseRow>("Tổng tiền", x => x.Total, 130, UI.Brand),
                UI.MoneyColumn<PurchaseRow>("Đã trả", x => x.Paid, 120, UI.Success),
                UI.MoneyColumn<PurchaseRow>("Còn nợ", x => x.Debt, 120, UI.Danger),
                UI.TemplateColumn<PurchaseRow>("Trạng thái", x => UI.StatusBadge(x.Status), 130));
            table.MinHeight = 460;
            return UI.Scroll(UI.Col(16, tiles, table));
        }

        private async Task CreatePurchaseAsync()
        {
            // At least one warehouse is required; this check also lets the warehouse combo below
            // fall back to index 0 without going out of range.
            if (_ref.Warehouses.Count == 0)
            {
                await Dialog.ErrorAsync(Owner, "Chưa có kho hàng. Vào mục Thu chi / Công nợ để tạo kho trước.");
                return;
            }
            var lines = new List<PurchaseLine>();
            var linesPanel = UI.Col(0);
            var totalText = UI.Text("0 đ", 20, FontWeight.Black, UI.Brand);
            var debtText = UI.Muted("");
            // Index 0 is a placeholder meaning no supplier, so each real supplier sits one
            // position after its index in _ref.Suppliers.
            var suppliers = new List<string> { "— Không chọn nhà cung cấp —" };
            suppliers.AddRange(_ref.Suppliers.Select(x => x.Name));
            var supplierCombo = UI.Combo(suppliers, suppliers[0], 260);
            var whCombo = UI.Combo(_ref.Warehouses, _ref.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _ref.Warehouses[0], 220);
            // If no account exists, the selection is null and the request later sends an empty
            // account id.
            var accCombo = UI.Combo(_ref.Accounts, _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault(), 220);
            var methodCombo = UI.Combo(new[] { "Tiền mặt", "Chuyển khoản" }, "Tiền mặt", 180);
            var paidBox = UI.MoneyBox(0, 180);
            var noteBox = UI.Input("Ghi chú phiếu nhập");
            var productPicker = UI.Combo(_ref.Products, _ref.Products.FirstOrDefault(), 300);

            // Recalculates the form's grand total and the debt from all lines and the paid amount.
            // For example, a total of 270000 with 200000 paid shows a debt of 70000; overpaying
            // clamps the debt to 0.
            void Recompute()
            {
                var total = lines.Sum(l => l.LineTotal);
                totalText.Text = Fmt.Money(total);
                var paid = UI.ParseMoney(paidBox.Text);
                var debt = Math.Max(0, total - paid);
                debtText.Text = debt > 0 ? "Ghi nợ " + Fmt.Money(debt) + " cho nhà cung cấp." : "Thanh toán đủ, không phát sinh công nợ.";
                debtText.Foreground = debt > 0 ? UI.Warning : UI.Success;
            }

            // Rebuilds the whole lines panel from the list on every change, so each row's total
            // and the grand total always match the current line values.
            void RenderLines()
            {
                linesPanel.Children.Clear();
                if (lines.Count == 0)
                {
                    linesPanel.Children.Add(UI.Muted("Chưa có dòng hàng nào. Chọn sản phẩm và bấm “Thêm dòng”."));
                    Recompute();
                    return;
                }
                foreach (var line in lines.ToList())
                {
                    var qty = UI.MoneyBox(line.Quantity, 80);
                    // Edits are saved only when the box loses focus, and saving re-renders every
                    // row. Quantity is clamped at 0, and zero-quantity lines are dropped when
                    // saving.
                    qty.LostFocus += (_, _) => { line.Quantity = Math.Max(0, UI.ParseMoney(qty.Text)); RenderLines(); };
                    var cost = UI.MoneyBox(line.UnitCost, 120);
                    cost.LostFocus += (_, _) => { line.UnitCost = UI.ParseMoney(cost.Text); RenderLines(); };
                    var tax = UI.MoneyBox(line.TaxRate, 70);
                    tax.LostFocus += (_, _) => { line.TaxRate = UI.ParseMoney(tax.Text); RenderLines(); };
                    // Removing a line re-renders the panel, so the row disappears and the totals
                    // update.
                    var remove = UI.IconButton("close", () => { lines.Remove(line); RenderLines(); }, "Xoá dòng này", UI.Danger, 15);
                    var nameT = UI.Text(line.Product?.Name ?? "", 12.5, FontWeight.SemiBold);
                    var lineTotal = UI.Text(Fmt.Money(line.LineTotal), 13, FontWeight.Bold);
                    lineTotal.HorizontalAlignment = HorizontalAlignment.Right;
                    var box = UI.Col(6, nameT, UI.Row(6, UI.Muted("SL"), qty, UI.Muted("× Giá"), cost, UI.Muted("VAT%"), tax,
                        UI.Spacer(), lineTotal, remove));
                    linesPanel.Children.Add(new Avalonia.Controls.Border
                    {
                        Child = box, Padding = new Avalonia.Thickness(0, 8),
                        BorderBrush = UI.LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1)
                    });
                }
                Recompute();
            }

            void AddLine()
            {
                // Adding the same product twice is ignored; change the quantity on the existing
                // row instead.
                if (!(productPicker.SelectedItem is ProductItem p)) return;
                if (lines.Any(l => l.Product?.Id == p.Id)) return;
                lines.Add(new PurchaseLine
                {
                    Product = p,
                    UnitCost = p.PurchasePrice > 0 ? p.PurchasePrice : p.AverageCost,
                    TaxRate = _ref.TaxSettings.TaxEnabled ? _ref.TaxSettings.InputRate : 0,
                });
                RenderLines();
            }

            var addBtn = UI.PrimaryButton("+ Thêm dòng", AddLine);
            // The paid amount updates the debt text while typing, unlike line edits, which wait
            // for focus to leave the box.
            paidBox.TextChanged += (_, _) => Recompute();
            RenderLines();

            var form = UI.Col(12,
                UI.FormRow(UI.Field("Nhà cung cấp", supplierCombo), UI.Field("Kho nhập *", whCombo)),
                UI.Divider(),
                UI.Row(8, UI.Field("Chọn sản phẩm", productPicker), UI.Field(" ", addBtn)),
                new Avalonia.Controls.ScrollViewer { Content = linesPanel, MaxHeight = 260, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
                UI.Divider(),
                UI.FormRow(UI.Field("Tài khoản chi tiền", accCombo), UI.Field("Hình thức", methodCombo)),
                UI.FormRow(UI.Field("Số tiền đã trả", paidBox), UI.Field("Ghi chú", noteBox)),
                UI.Divider(),
                UI.Row(10, UI.Muted("TỔNG GIÁ TRỊ PHIẾU"), UI.Spacer(), totalText),
                debtText);

            // The save callback returns an error message to the dialog, or null on success. When
            // FormAsync returns false, the method exits without refreshing.
            if (!await Dialog.FormAsync(Owner, "Lập phiếu nhập kho", form, "Lưu phiếu nhập", 760,
                async () =>
                {
                    // The checks below use only lines with a product and a positive quantity.
                    var lineList = lines.Where(l => l.Product != null && l.Quantity > 0).ToList();
                    if (lineList.Count == 0) return "Phiếu nhập phải có ít nhất một dòng hàng với số lượng lớn hơn 0.";
                    if (!(whCombo.SelectedItem is WarehouseItem wh)) return "Vui lòng chọn kho nhập.";
                    // No selection gives -1, and the placeholder gives 0; both mean no supplier.
                    // Otherwise the index minus one finds the supplier, even when names repeat.
                    var sIdx = supplierCombo.SelectedIndex;
                    var sup = sIdx <= 0 ? null : _ref.Suppliers.ElementAtOrDefault(sIdx - 1);
                    var paid = UI.ParseMoney(paidBox.Text);
                    var total = lineList.Sum(l => l.LineTotal);
                    if (paid > total) return "Số tiền đã trả không được lớn hơn tổng giá trị phiếu.";
                    // An underpaid receipt becomes a supplier debt, so it needs a supplier to
                    // record the debt against.
                    if (paid < total && sup == null) return "Muốn ghi nợ thì phải chọn nhà cung cấp.";
                    try
                    {
                        // With no supplier, both supplier fields are sent as empty strings. Each
                        // line's discount is always sent as 0.
                        await Api.ImportStockAsync(new
                        {
                            supplier_id = sup?.Id ?? "",
                            supplier_name = sup?.Name ?? "",
                            warehouse_id = wh.Id,
                            account_id = (accCombo.SelectedItem as AccountItem)?.Id ?? "",
                            paid_amount = paid,
                            method = Fmt.MethodCode(methodCombo.SelectedItem as string),
                            note = (noteBox.Text ?? "").Trim(),
                            items = lineList.Select(l => new
                            {
                                product_id = l.Product.Id,
                                product_name = l.Product.Name,
                                quantity = l.Quantity,
                                unit_cost = l.UnitCost,
                                discount_amount = 0.0,
                                tax_rate = l.TaxRate
                            }).ToList()
                        });
                        return null;
                    }
                    catch (WelraRex.Core.Api.ApiException ex) { return ex.Message; }
                }))
                return;
            // A forced refresh fetches again, so the new receipt and the changed totals appear.
            await RefreshAsync(true);
            Notify("Đã lưu phiếu nhập và cập nhật tồn kho.");
        }
    }
}
