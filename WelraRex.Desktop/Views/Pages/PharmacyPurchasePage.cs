/*
 * Provides a page for receiving medicine into stock in batches, with a dialog that builds a
 * purchase receipt line by line. FetchAsync loads the reference data and drug catalog into two
 * fields. Build only shows a rules card and counts. CreateAsync opens a dialog whose local
 * closures share one list of BatchLine rows: AddLine appends a row, Rebuild redraws every row and
 * the total, and the save callback validates the rows and sends them to the import API. After a
 * successful save the page refreshes and shows a notice.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Nhập thuốc theo lô/hạn dùng — bắt buộc batch & expiry để theo FEFO.</summary>
public sealed class PharmacyPurchasePage : PageBase
{
    /// <summary>
    /// Both fields are filled by FetchAsync and read by CreateAsync, which guards against an empty
    /// catalog or warehouse list.
    /// </summary>
    PharmacyReference _ref = new();
    List<DrugListItem> _drugs = [];

    public PharmacyPurchasePage(SessionService s) : base(s) { }

    protected override string PageTitle => "Nhập thuốc";
    protected override string PageSubtitle => "Nhập kho theo lô kèm số lô và hạn sử dụng";

    protected override Control[] HeaderActions() =>
    [
        PrimaryButton("+ Lập phiếu nhập", () => _ = CreateAsync()),
        RefreshButton(),
    ];

    protected override async Task FetchAsync(CancellationToken ct)
    {
        _ref = await Api.PReferenceAsync(ct);
        _drugs = await Api.PDrugsAsync("", ct);
    }

    /// <summary>
    /// Only shows counts from the loaded data; entry happens in the dialog opened by CreateAsync.
    /// </summary>
    protected override Control Build()
    {
        return Scroll(Col(16,
            Card(Col(10,
                Heading("Quy tắc nhập thuốc"),
                Wrap("Mỗi dòng nhập bắt buộc có số lô và hạn sử dụng. Hệ thống dùng thông tin này để xuất theo nguyên tắc FEFO (hết hạn trước xuất trước) và cảnh báo cận date.", 12.5, InkMuted)), 16),
            Empty("Bấm “Lập phiếu nhập” để nhập thuốc mới", $"Danh mục hiện có {_drugs.Count} thuốc, {_ref.Warehouses.Count} kho.", "box-down")),
            padding: 20);
    }

    async Task CreateAsync()
    {
        // These guards must run first: the warehouse combo below indexes Warehouses[0], which
        // would throw on an empty list.
        if (_drugs.Count == 0) { await Dialog.ErrorAsync(Owner, "Chưa có thuốc trong danh mục."); return; }
        if (_ref.Warehouses.Count == 0) { await Dialog.ErrorAsync(Owner, "Chưa có kho hàng."); return; }
        // Rebuild, AddLine and the save callback all capture this list and edit it in place.
        List<BatchLine> lines = [];
        var linesPanel = Col(0);
        var totalText = Text("0 đ", 18, FontWeight.Black, Brand);

        // Clears and recreates every row control, so each control's LostFocus handler holds its
        // own BatchLine.
        void Rebuild()
        {
            linesPanel.Children.Clear();
            if (lines.Count == 0) linesPanel.Children.Add(Muted("Chưa có dòng nhập nào."));
            foreach (BatchLine ln in lines.ToList())
            {
                var qty = MoneyBox(ln.Quantity, 90); qty.MinHeight = 30;
                // Quantity and cost edits call Rebuild so the subtotal and total update; batch and
                // date edits only store text because they change no amount.
                qty.LostFocus += (_, _) => { ln.Quantity = ParseMoney(qty.Text); Rebuild(); };
                var cost = MoneyBox(ln.UnitCost, 120); cost.MinHeight = 30;
                cost.LostFocus += (_, _) => { ln.UnitCost = ParseMoney(cost.Text); Rebuild(); };
                var batchNo = Input("Số lô *", ln.BatchNo, 130); batchNo.MinHeight = 30;
                batchNo.LostFocus += (_, _) => ln.BatchNo = batchNo.Text ?? "";
                var expiry = Input("HSD yyyy-mm-dd *", ln.ExpiryDate, 140); expiry.MinHeight = 30;
                expiry.LostFocus += (_, _) => ln.ExpiryDate = expiry.Text ?? "";
                var mfg = Input("NSX yyyy-mm-dd", ln.MfgDate, 140); mfg.MinHeight = 30;
                mfg.LostFocus += (_, _) => ln.MfgDate = mfg.Text ?? "";

                var del = IconButton("close", () => { lines.Remove(ln); Rebuild(); }, "Xoá dòng này", Danger, 15);
                // Subtotal is quantity × unit cost, e.g. 3 × 12,500 gives 37,500.
                var sub = Text(Fmt.Money(ln.Quantity * ln.UnitCost), 12.5, FontWeight.Bold); sub.HorizontalAlignment = HorizontalAlignment.Right;
                linesPanel.Children.Add(new Border { Padding = new Avalonia.Thickness(0, 9), BorderBrush = LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                    Child = Col(6,
                        Row(6, Text(ln.Drug.Name, 12.5, FontWeight.SemiBold), Spacer(), sub, del),
                        Row(6, Muted("SL"), qty, Muted("× Giá"), cost),
                        Row(6, batchNo, mfg, expiry)) });
            }
            totalText.Text = Fmt.Money(lines.Sum(l => l.Quantity * l.UnitCost));
        }

        // The placeholder at index 0 shifts every real supplier by one, so list entry i maps to
        // _ref.Suppliers[i - 1] when saving.
        var suppliers = new List<string> { "— Không chọn —" };
        suppliers.AddRange(_ref.Suppliers.Select(s => s.Name));
        var supplierCombo = Combo(suppliers, suppliers[0], 260, null);
        var whCombo = Combo(_ref.Warehouses, _ref.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _ref.Warehouses[0], 220, null);
        // Accounts may be empty, in which case the combo starts with no selection and account_id
        // is sent as "".
        var accCombo = Combo(_ref.Accounts, _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault(), 220, null);
        var paidBox = MoneyBox(0, 180);
        var note = Input("Ghi chú", "", double.NaN);
        var picker = Combo(_drugs, _drugs.FirstOrDefault(), 300, null);

        // Adds the picker's drug in its base unit, or its first unit if none is marked base. The
        // starting cost is the purchase price when positive, else the average cost. The default
        // expiry is today plus two years, so a new line passes the future-expiry check.
        void AddLine()
        {
            DrugListItem? d = picker.SelectedItem as DrugListItem;
            if (d is null) return;
            ProductUnit? u = d.Units.FirstOrDefault(x => x.IsBase) ?? d.Units.FirstOrDefault();
            lines.Add(new BatchLine { Drug = d, UnitName = u?.UnitName ?? "", Quantity = 1,
                UnitCost = d.PurchasePrice > 0 ? d.PurchasePrice : d.AverageCost,
                ExpiryDate = DateTime.Today.AddYears(2).ToString("yyyy-MM-dd") });
            Rebuild();
        }

        var addBtn = PrimaryButton("+ Thêm dòng", AddLine);
        Rebuild();

        var form = Col(12,
            FormRow(Field("Nhà cung cấp", supplierCombo), Field("Kho nhập *", whCombo)),
            Row(8, Field("Chọn thuốc", picker), Field(" ", addBtn)),
            new ScrollViewer { Content = linesPanel, MaxHeight = 300, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            Divider(),
            FormRow(Field("Tài khoản chi", accCombo), Field("Đã thanh toán", paidBox)),
            Field("Ghi chú", note),
            Row(10, Muted("TỔNG GIÁ TRỊ NHẬP"), Spacer(), totalText));

        // Returns an error message to block saving, or null once the import call succeeds.
        bool saved = await Dialog.FormAsync(Owner, "Lập phiếu nhập thuốc", form, "Lưu phiếu nhập", 800, async () =>
        {
            // Lines with quantity zero or less are dropped silently rather than reported.
            List<BatchLine> valid = lines.Where(l => l.Quantity > 0).ToList();
            if (valid.Count == 0) return "Phiếu nhập phải có ít nhất một dòng.";
            foreach (BatchLine l in valid)
            {
                if (string.IsNullOrWhiteSpace(l.BatchNo)) return $"Dòng “{l.Drug.Name}” chưa có số lô.";
                // TryParse reads the date day first, as the app shows dates (Fmt.Vi), or as
                // yyyy-mm-dd; the parsed date is what the API receives, as yyyy-MM-dd, and so is a
                // readable manufacturing date.
                if (!DateTime.TryParse(l.ExpiryDate, Fmt.Vi, out DateTime exp)) return $"Dòng “{l.Drug.Name}” có hạn dùng không hợp lệ (yyyy-mm-dd).";
                l.ExpiryDate = exp.ToString("yyyy-MM-dd");
                if (DateTime.TryParse(l.MfgDate, Fmt.Vi, out DateTime mfg)) l.MfgDate = mfg.ToString("yyyy-MM-dd");
                // An expiry equal to today is rejected, so the earliest allowed date is tomorrow.
                if (exp.Date <= DateTime.Today) return $"Dòng “{l.Drug.Name}” có hạn dùng đã qua — không nhập được.";
            }
            var wh = whCombo.SelectedItem as WarehouseItem;
            if (wh is null) return "Chọn kho nhập.";
            // Example: choosing the third list entry gives index 2, which selects
            // _ref.Suppliers[1]; index 0 means no supplier.
            int supIndex = supplierCombo.SelectedIndex;
            SupplierItem? sup = supIndex <= 0 ? null : _ref.Suppliers.ElementAtOrDefault(supIndex - 1);
            try
            {
                // The payment method is fixed to "cash". A missing supplier is sent as empty id
                // and name.
                await Api.PImportStockAsync(new
                {
                    supplier_id = sup?.Id ?? "", supplier_name = sup?.Name ?? "", warehouse_id = wh.Id,
                    account_id = (accCombo.SelectedItem as AccountItem)?.Id ?? "",
                    paid_amount = ParseMoney(paidBox.Text), method = "cash", note = (note.Text ?? "").Trim(),
                    lines = valid.Select(l => new { product_id = l.Drug.Id, unit_name = l.UnitName, quantity = l.Quantity, unit_cost = l.UnitCost, batch_no = l.BatchNo, mfg_date = l.MfgDate, expiry_date = l.ExpiryDate }).ToList(),
                });
                return null;
            }
            catch (Core.Api.ApiException ex) { return ex.Message; }
        });
        if (saved) { await RefreshAsync(true); Notify("Đã nhập thuốc vào kho."); }
    }

    /// <summary>
    /// Mutable row model whose fields the dialog's LostFocus handlers overwrite in place.
    /// </summary>
    internal sealed class BatchLine
    {
        /// <summary>
        /// Always assigned by AddLine, the only place that creates a BatchLine.
        /// </summary>
        public DrugListItem Drug = null!;
        public double UnitCost;
        public string UnitName = "";
        public double Quantity = 1;
        public string BatchNo = "";
        public string MfgDate = "";
        public string ExpiryDate = "";
    }
}
