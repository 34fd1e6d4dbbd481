/*
 * Shows the stock-count list, creates a new count for a chosen warehouse, and opens one count for
 * entering counted quantities. FetchAsync loads reference data and the list, and Build renders the
 * grid from them. CreateAsync calls the API and then OpenAsync on the new id. OpenAsync builds one
 * editable row per item. Each counted value is saved when its box loses focus. Confirming applies
 * the adjustment and is offered only while the count is still a draft.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

public sealed class StockCheckPage : PageBase
{
    /// <summary>
    /// Filled by FetchAsync and read by Build; _ref supplies the warehouse choices used by
    /// CreateAsync.
    /// </summary>
    private List<StockCheck> _checks = [];
    private ReferenceData _ref = new();
    public StockCheckPage(SessionService s) : base(s) { }
    protected override string PageTitle => "Kiểm kho";
    protected override string PageSubtitle => "Đếm tồn thực tế, so với tồn hệ thống và điều chỉnh chênh lệch";
    protected override Control[] HeaderActions() => [PrimaryButton("+ Tạo phiếu kiểm kho", () => _ = CreateAsync()), RefreshButton()];

    /// <summary>
    /// Reference data and the list load one after the other, so an exception in the first leaves
    /// _checks unchanged.
    /// </summary>
    protected override async Task FetchAsync(CancellationToken ct)
    {
        _ref = await Api.ReferenceAsync(ct);
        _checks = await Api.StockChecksAsync(ct);
    }

    protected override Control Build()
    {
        // With no counts, an empty-state panel replaces the grid.
        if (_checks.Count == 0)
            return Empty("Chưa có phiếu kiểm kho", "Tạo phiếu kiểm kho để đếm tồn thực tế; hệ thống sẽ tự điều chỉnh khi bạn xác nhận.", "search");
        // Any status other than "draft" is shown with the confirmed badge.
        var grid = Table(_checks,
            Column("Số phiếu", "CheckNumber", 160, false),
            TemplateColumn<StockCheck>("Ngày kiểm", c => Text(Fmt.Date(c.CheckedDate), 12), 120, false),
            Column("Kho", "WarehouseName", 2, true),
            TemplateColumn<StockCheck>("Trạng thái", c => StatusBadge(c.Status == "draft" ? "draft" : "confirmed"), 140, false),
            Column("Ghi chú", "Notes", 2, true),
            TemplateColumn<StockCheck>("", c => Button("Mở phiếu", () => _ = OpenAsync(c.Id), "link", compact: true), 110, false));
        grid.MinHeight = 460;
        return Scroll(Col(16, grid));
    }

    /// <summary>
    /// Guards against an empty warehouse list first, because the combo default below indexes
    /// Warehouses[0].
    /// </summary>
    private async Task CreateAsync()
    {
        if (_ref.Warehouses.Count == 0) { await Dialog.ErrorAsync(Owner, "Chưa có kho hàng."); return; }
        // Preselects the warehouse flagged IsDefault, or else the first one in the list.
        var wh = Combo(_ref.Warehouses, _ref.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _ref.Warehouses[0]);
        var note = Input("Ghi chú");
        string? newId = null;
        var ok = await Dialog.FormAsync(Owner, "Tạo phiếu kiểm kho",
            Col(12, Field("Kho cần kiểm *", wh), Field("Ghi chú", note), Faint("Hệ thống sẽ liệt kê toàn bộ mặt hàng đang có trong kho để bạn nhập số đếm thực tế.")),
            "Tạo phiếu", 480, async () =>
            {
                // The callback returns null on success and the error text otherwise; it records
                // the created id in newId for use after the dialog closes.
                if (wh.SelectedItem is not WarehouseItem w) return "Chọn kho.";
                try { var sc = await Api.CreateStockCheckAsync(w.Id, (note.Text ?? "").Trim()); newId = sc.Id; return null; }
                catch (ApiException e) { return e.Message; }
            });
        // If the form is cancelled or fails, nothing else happens; otherwise the list is refreshed
        // before the new count opens.
        if (!ok) return;
        await RefreshAsync();
        Notify("Đã tạo phiếu kiểm kho.");
        if (newId is not null) await OpenAsync(newId);
    }

    /// <summary>
    /// Any exception, including from loading the count, ends in an error dialog rather than
    /// propagating to the button handler.
    /// </summary>
    private async Task OpenAsync(string id)
    {
        try
        {
            var sc = await Api.StockCheckAsync(id);
            var draft = sc.Status == "draft";
            var rows = Col(0);
            foreach (var item in sc.Items)
            {
                var diffText = Text("", 12.5, FontWeight.Bold);
                // An item not counted yet (no ActualQty) falls back to SystemQty; a counted zero
                // stays zero. The box is read-only once the count is no longer a draft.
                var actualBox = MoneyBox(item.ActualQty ?? item.SystemQty, 100);
                actualBox.IsEnabled = draft;
                // The difference text updates before the save call, so if the API rejects the
                // value the row still shows what was typed and only an error dialog reports it.
                actualBox.LostFocus += async (_, _) =>
                {
                    var v = ParseMoney(actualBox.Text);
                    Update(v);
                    try { await Api.UpdateStockCheckItemAsync(sc.Id, item.ProductId, v); }
                    catch (ApiException e) { await Dialog.ErrorAsync(Owner, e.Message); }
                };
                // Computes actual minus system, so system 10 and actual 7 gives -3 in the danger
                // colour. Only positive values get an added "+", and zero uses the faint colour.
                void Update(double actual)
                {
                    var diff = actual - item.SystemQty;
                    diffText.Text = (diff > 0 ? "+" : "") + Fmt.Qty(diff);
                    diffText.Foreground = diff > 0 ? Success : diff < 0 ? Danger : InkFaint;
                }
                Update(item.ActualQty ?? item.SystemQty);
                // These column widths must match the header grid below so that values line up
                // under their headings.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,90,110,80") };
                var nameText = Text(item.ProductName, 12.5, FontWeight.SemiBold);
                var sysText = Text(Fmt.Qty(item.SystemQty), 12.5);
                sysText.HorizontalAlignment = HorizontalAlignment.Right;
                diffText.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(nameText, 0);
                Grid.SetColumn(sysText, 1);
                Grid.SetColumn(actualBox, 2);
                Grid.SetColumn(diffText, 3);
                grid.Children.Add(nameText);
                grid.Children.Add(sysText);
                grid.Children.Add(actualBox);
                grid.Children.Add(diffText);
                rows.Children.Add(new Border
                {
                    Child = grid,
                    Padding = new Thickness(0, 7),
                    BorderBrush = LineSoft,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                });
            }
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,90,110,80") };
            var h1 = Muted("Mặt hàng");
            var h2 = Muted("Hệ thống");
            var h3 = Muted("Thực tế");
            var h4 = Muted("Chênh");
            h2.HorizontalAlignment = h3.HorizontalAlignment = h4.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(h1, 0); Grid.SetColumn(h2, 1); Grid.SetColumn(h3, 2); Grid.SetColumn(h4, 3);
            header.Children.Add(h1); header.Children.Add(h2); header.Children.Add(h3); header.Children.Add(h4);

            var info = Col(10, SalesHistoryPage.Row("Kho", sc.WarehouseName), SalesHistoryPage.Row("Ngày kiểm", Fmt.Date(sc.CheckedDate)),
                Divider(), header, new ScrollViewer { Content = rows, MaxHeight = 380, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
            // The note is added below the empty scroll area when the warehouse has no items.
            if (sc.Items.Count == 0) info.Children.Add(Muted("Kho chưa có mặt hàng nào để kiểm."));
            // Draft counts get the confirm action behind a confirmation dialog; confirmed counts
            // get only a status badge.
            if (draft)
                info.Children.Add(SuccessButton("Xác nhận kiểm kho và điều chỉnh tồn", async () =>
                {
                    var confirmed = await Dialog.ConfirmAsync(Owner, "Xác nhận kiểm kho", "Tồn kho hệ thống sẽ được cập nhật theo số đếm thực tế. Thao tác không thể hoàn tác.", "Xác nhận", "success");
                    if (confirmed) await RunAsync(() => Api.ConfirmStockCheckAsync(sc.Id), "Đã xác nhận và điều chỉnh tồn kho.");
                }));
            else
                info.Children.Add(Badge("Đã xác nhận — tồn kho đã được cập nhật", SuccessSoft, Success));
            await Dialog.FormAsync(Owner, $"Kiểm kho {sc.CheckNumber}", info, "Đóng", 680);
        }
        catch (Exception e) { await Dialog.ErrorAsync(Owner, e.Message); }
    }
}
