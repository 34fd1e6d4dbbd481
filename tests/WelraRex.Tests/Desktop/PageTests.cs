/*
 * Pages on Avalonia's headless platform, signed in to the server replacement as the app is: each
 * page is shown in a window and loaded, then driven through its own controls and dialogs. A page
 * whose server cannot be reached is loaded without signing in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Views;
using WelraRex.Desktop.Views.Pages;

namespace WelraRex.Tests.Desktop;

/// <summary>
/// The "server" collection shares one ServerFixture (fx) with the other classes in it. xUnit runs
/// tests of one collection one after another, not in parallel.
/// </summary>
[Collection("server")]
public sealed class PageTests(ServerFixture fx)
{
    private readonly Window _window = new() { Width = 1400, Height = 900 };

    /// <summary>
    /// The page is set as content and the window shown before LoadAsync, so the page is attached to
    /// a window while it loads.
    /// </summary>
    private async Task<T> ShowAsync<T>(T page) where T : PageBase
    {
        _window.Content = page;
        _window.Show();
        await page.LoadAsync();
        return page;
    }

    /// <summary>
    /// Searches the logical tree from root. A dialog is a separate window, so it must be passed as
    /// its own root.
    /// </summary>
    private static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    private static IEnumerable<string> Texts(ILogical root) => All<TextBlock>(root).Select(t => t.Text ?? "");

    private static void Press(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Setting Text alone does not raise LostFocus. Raising it lets handlers that read the box when
    /// focus leaves run as they would after a user tabs out.
    /// </summary>
    private static void Type(TextBox box, string text)
    {
        box.Text = text;
        box.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
    }

    /// <summary>
    /// Single throws when no box or more than one box matches, which fails the test at the lookup.
    /// </summary>
    private static TextBox Box(ILogical root, string watermark) => All<TextBox>(root).Single(t => t.Watermark as string == watermark);

    private static Button Named(ILogical root, string text) => All<Button>(root).Single(b => b.Content as string == text);

    /// <summary>The dialog that the page opened over the window.</summary>
    private async Task<Window> DialogAsync()
    {
        // Polls up to 300 × 10 ms, about 3 s, and returns the last owned window. If no dialog
        // opened, [^1] on the empty list throws.
        for (var i = 0; i < 300 && _window.OwnedWindows.Count == 0; i++) await Task.Delay(10);
        return _window.OwnedWindows[^1];
    }

    /// <summary>Presses the dialog's button and waits until the dialog has closed, or gives up.</summary>
    private static async Task SubmitAsync(Window dialog, string text)
    {
        Press(Named(dialog, text));
        // Gives up silently after about 3 s. A dialog that stays open shows up as a failure in the
        // asserts that follow.
        for (var i = 0; i < 300 && dialog.IsVisible; i++) await Task.Delay(10);
    }

    /// <summary>A button in the row of a table that shows that row's item, once scrolled to it.</summary>
    private Button RowButton<T>(string text, Func<T, bool> row)
    {
        // The grid is picked by its item type. Rows are scrolled into view and layout is run so
        // the row's visuals exist. The button is then found in the visual tree by its caption and
        // by a DataContext that matches the row.
        var grid = All<DataGrid>(_window).First(g => g.ItemsSource is IEnumerable<T>);
        grid.ScrollIntoView(((IEnumerable<T>)grid.ItemsSource!).First(row), null);
        _window.UpdateLayout();
        return grid.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text && b.DataContext is T t && row(t));
    }

    /// <summary>A left mouse press on a control, as the pointer gives it.</summary>
    private void Tap(Control c) => c.RaiseEvent(new PointerPressedEventArgs(c, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
        _window, default, 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

    /// <summary>
    /// No sign-in here. The client points at port 1 on loopback, and the page must show the
    /// connection error text after loading.
    /// </summary>
    [AvaloniaFact]
    public async Task Controlled_register_that_cannot_be_loaded_shows_the_error()
    {
        var s = new SessionService(new AppSettings());
        s.Api.BaseUrl = "http://127.0.0.1:1";
        var page = await ShowAsync(new PharmacyControlledPage(s));
        Assert.Contains(Texts(page), t => t.Contains("Không kết nối được máy chủ"));
    }

    [AvaloniaFact]
    public async Task Products_page_keeps_showing_its_category_filter_after_a_refresh()
    {
        // Tag() adds a suffix so the names this test creates are its own, and the .Single lookups
        // on shared server data find only them.
        var s = await fx.OwnerAsync("general");
        var category = "Bánh " + ServerFixture.Tag();
        await s.Service.CreateProductAsync(new { name = "Bánh quy " + category, type = "goods", category_name = category, default_sale_price = 1000 });
        var page = await ShowAsync(new ProductsPage(s));
        // A local function, so the combo box is looked up again after RefreshAsync and the assert
        // reads whichever box the page shows then.
        ComboBox Categories() => All<ComboBox>(page).Single(c => c.Items.Contains("Tất cả danh mục"));

        Categories().SelectedItem = category;
        await page.RefreshAsync();
        Assert.Equal(category, Categories().SelectedItem);
    }

    [AvaloniaFact]
    public async Task Sales_cart_row_follows_its_quantity()
    {
        var s = await fx.OwnerAsync("general");
        // Traced by the asserts: one tap adds 1, "+" makes 2, and 2 × 16500 = 33000 is the
        // expected row total. The stock of 1 is what triggers the shortage warning.
        var p = await ServerFixture.ProductAsync(s, "Bánh " + ServerFixture.Tag(), 16500, 10000, 1);
        var page = await ShowAsync(new SalesPosPage(s));
        Box(page, "Tìm theo tên hoặc mã SKU… (gõ không dấu cũng được)").Text = p.Name;
        Tap(All<TextBlock>(page).Single(t => t.Text == p.Name));
        var plus = Named(page, "+");
        Press(plus);

        // The nearest Border around the "+" button is taken as the cart row.
        var row = plus.GetLogicalAncestors().OfType<Border>().First();
        Assert.Contains(Fmt.Money(33000), Texts(row));
        Assert.Contains("⚠ Tồn kho chỉ còn 1", Texts(row));
    }

    [AvaloniaFact]
    public async Task Stock_count_reopened_shows_a_counted_zero()
    {
        var s = await fx.OwnerAsync("general");
        // Stock 5 counted as 0 gives a difference of −5. The reopened sheet must show Fmt.Qty(-5)
        // on the product's row.
        var p = await ServerFixture.ProductAsync(s, "Trà " + ServerFixture.Tag(), 10000, 5000, 5);
        var wh = (await s.Service.ReferenceAsync()).Warehouses.Single(w => w.IsDefault);
        var check = (await s.Service.CreateStockCheckAsync(wh.Id, ""))!;
        await s.Service.UpdateStockCheckItemAsync(check.Id, p.Id, 0);
        await ShowAsync(new StockCheckPage(s));

        Press(RowButton<StockCheck>("Mở phiếu", c => c.Id == check.Id));
        var dialog = await DialogAsync();
        // The row is the logical parent of the product's name text.
        var row = All<TextBlock>(dialog).Single(t => t.Text == p.Name).GetLogicalParent()!;
        Assert.Contains(Fmt.Qty(-5), Texts(row));
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Expense_edit_starts_from_its_own_account_and_method()
    {
        var s = await fx.OwnerAsync("general");
        var tag = ServerFixture.Tag();
        await s.Service.CreateAccountAsync(new { name = "Ngân hàng " + tag, type = "bank", opening_balance = 1000000, is_default = false });
        var account = (await s.Service.ReferenceAsync()).Accounts.Single(a => a.Name == "Ngân hàng " + tag);
        await s.Service.CreateExpenseAsync(new { title = "Điện " + tag, subtotal_amount = 50000, tax_amount = 0, paid_amount = 50000,
            account_id = account.Id, method = "bank_transfer", category_name = "", note = "" });
        var page = await ShowAsync(new MoneyPage(s));
        All<TabControl>(page).Single().SelectedIndex = 3;

        Press(RowButton<ExpenseRow>("Sửa", e => e.Title == "Điện " + tag));
        var dialog = await DialogAsync();
        // Collects the selected item of every combo box in the dialog. The account box holds an
        // AccountItem and the payment-method box holds a caption string.
        var chosen = All<ComboBox>(dialog).Select(c => c.SelectedItem).ToList();
        Assert.Equal(account.Id, chosen.OfType<AccountItem>().Single().Id);
        Assert.Contains("Chuyển khoản", chosen);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Price_slot_not_for_all_days_is_for_weekdays()
    {
        var s = await fx.OwnerAsync("bida");
        var name = "Bàn " + ServerFixture.Tag();
        await s.Service.BidaCreateTableAsync(name, "pool", 60000, 1);
        var table = (await s.Service.BidaTablesAsync()).Single(t => t.Name == name);
        await ShowAsync(new BidaSetupPage(s));

        Press(RowButton<BidaTable>("Khung giá", t => t.Id == table.Id));
        var dialog = await DialogAsync();
        Box(dialog, "Tên khung (Giờ vàng, Ca tối…)").Text = "Ngày thường";
        // With "all days" unchecked and no day chosen, the saved slot must get DayMask 31.
        All<CheckBox>(dialog).Single(c => c.Content as string == "Áp dụng tất cả các ngày trong tuần").IsChecked = false;
        await SubmitAsync(dialog, "Thêm khung giá");
        Assert.Equal(31, (await s.Service.BidaPriceSlotsAsync(table.Id)).Single().DayMask);
    }

    [AvaloniaFact]
    public async Task Purchase_expiry_typed_day_first_is_stored_as_that_day()
    {
        var s = await fx.OwnerAsync("pharmacy");
        var name = "Thuốc " + ServerFixture.Tag();
        // A drug with a single base unit (factor 1), so the purchase dialog can list it.
        await s.Service.PSaveDrugAsync(new { product_id = "", name, sku = "", units = new[] { new { unit_name = "Viên", factor_to_base = 1.0, sale_price = 1000.0, is_base = true } },
            drug_info = new { generic_name = name, drug_class = "otc", item_kind = "drug" } });
        var page = await ShowAsync(new PharmacyPurchasePage(s));

        Press(Named(page, "+ Lập phiếu nhập"));
        var dialog = await DialogAsync();
        var drugs = All<ComboBox>(dialog).Single(c => c.ItemsSource is IEnumerable<DrugListItem>);
        drugs.SelectedItem = ((IEnumerable<DrugListItem>)drugs.ItemsSource!).Single(d => d.Name == name);
        Press(Named(dialog, "+ Thêm dòng"));
        Type(Box(dialog, "Số lô *"), "L01");
        // The date is typed day-first although the watermark asks for yyyy-mm-dd. Only the Date
        // part of the stored expiry is compared with 31 Dec 2027.
        Type(Box(dialog, "HSD yyyy-mm-dd *"), "31/12/2027");
        await SubmitAsync(dialog, "Lưu phiếu nhập");

        var drug = (await s.Service.PDrugsAsync(name)).Single();
        Assert.Equal(new DateTime(2027, 12, 31), (await s.Service.PBatchesAsync(drug.Id)).Single().ExpiryDate!.Value.Date);
    }
}
