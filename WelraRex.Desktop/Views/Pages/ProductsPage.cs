/*
 * Shows the product or ingredient list held in the reference data, with filters, summary tiles and
 * a table, plus dialogs to create, edit and delete items and to manage categories. FetchAsync
 * replaces Ref, and Build then creates the filter bar and totals and calls Rebuild, which puts
 * either the filtered table or an empty notice into Host. Filter callbacks store their value in a
 * field and call Rebuild again, so only the table changes while the tiles keep the figures from
 * the last Build. Successful dialog saves await RefreshAsync(true) before showing a notice, and
 * RestaurantIngredientsPage reuses all of this by turning IngredientMode on.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Collections;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Quản lý sản phẩm — bám `pages/san-pham` (PC): bảng + thẻ tổng + lọc + dialog sửa/thêm.</summary>
public class ProductsPage : PageBase
{
    /// <summary>
    /// Replaced whole by FetchAsync; the source list, category lists, warehouses and tax settings
    /// used by every dialog are read from it.
    /// </summary>
    protected ReferenceData Ref = new();
    /// <summary>
    /// Filter state survives each Rebuild; an empty _category means no category filter.
    /// </summary>
    string _search = "", _category = "", _stockFilter = "Tất cả";
    public ProductsPage(SessionService s) : base(s) { }

    protected override string PageTitle => IngredientMode ? "Nguyên liệu" : "Sản phẩm";
    protected override string PageSubtitle => IngredientMode
        ? "Nguyên liệu chế biến và tồn kho kho bếp"
        : "Mã SKU, giá bán, giá nhập và tồn kho theo kho";

    /// <summary>
    /// Chooses the page title and subtitle, the add button text, the list shown (Ingredients or
    /// Products), the is_ingredient flag sent on create and the saved notice.
    /// </summary>
    protected virtual bool IngredientMode => false;

    protected override Control[] HeaderActions()
    {
        var list = new List<Control>();
        // The add button appears only for users who can manage; the refresh button is always
        // added.
        if (Session.CanManage)
            list.Add(UI.PrimaryButton(IngredientMode ? "+ Thêm nguyên liệu" : "+ Thêm sản phẩm",
                                      () => EditProductAsync(null)));
        list.Add(RefreshButton());
        return list.ToArray();
    }

    protected override async Task FetchAsync(CancellationToken ct)
        => Ref = await Api.ReferenceAsync(ct);

    /// <summary>
    /// Evaluated on each access, so it always reads the current Ref after a fetch.
    /// </summary>
    List<ProductItem> Source => IngredientMode ? Ref.Ingredients : Ref.Products;

    protected override Control Build()
    {
        var search = UI.SearchBox("Tìm theo tên hoặc SKU…", v => { _search = v; Rebuild(); }, 280);
        search.Text = _search;
        var cats = new List<string> { "Tất cả danh mục" };
        cats.AddRange(Ref.Categories.Select(c => c.Name));
        // Picking the first entry, or a null value, clears the category filter by storing an empty
        // string. A rebuilt page shows the filter it keeps.
        var catBox = UI.Combo(cats, _category == "" ? cats[0] : _category, 200, v => { _category = v == cats[0] ? "" : v ?? ""; Rebuild(); });
        var statusBox = UI.Combo<string>(new[] { "Tất cả", "Còn hàng", "Sắp hết", "Hết hàng" },
            _stockFilter, 150, v => { _stockFilter = v ?? "Tất cả"; Rebuild(); });

        var filters = UI.Card(UI.Row(10, UI.Field("Tìm kiếm", search), UI.Field("Danh mục", catBox),
                                     UI.Field("Tồn kho", statusBox), UI.Spacer(),
                                     UI.ButtonIf(Session.CanManage, "Quản lý danh mục",
                                                 () => ManageCategoriesAsync(), "ghost")), 14);

        // Fills Host before it is placed in the layout below.
        Rebuild();

        // Tiles count the whole source, not the filtered list, so changing filters does not change
        // them. An item with 10 on hand at an average cost of 25,000 adds 250,000 to the stock
        // value.
        var source = Source;
        var stats = UI.Row(20,
            UI.StatTile("Tổng mặt hàng", Fmt.Number(source.Count)),
            UI.StatTile("Giá trị tồn", Fmt.Money(source.Sum(p => p.StockOnHand * p.AverageCost)), "Theo giá vốn bình quân"),
            UI.StatTile("Sắp hết", Fmt.Number(source.Count(p => p.IsLowStock && p.StockOnHand > 0)), null, UI.Warning),
            UI.StatTile("Hết hàng", Fmt.Number(source.Count(p => p.StockOnHand <= 0)), null, UI.Danger));

        return UI.Scroll(UI.Col(16, filters, stats, Host), 20);
    }

    void Rebuild()
    {
        // Filters run in order category, stock state, then name or SKU match. Stock 3 with
        // IsLowStock set passes both "Còn hàng" and "Sắp hết"; stock 0 with IsLowStock set passes
        // only "Hết hàng", matching the tiles.
        var list = Source.Where(p => string.IsNullOrEmpty(_category) || p.CategoryName == _category)
                         .Where(p => _stockFilter switch
                         {
                             "Còn hàng" => p.StockOnHand > 0,
                             "Sắp hết" => p.IsLowStock && p.StockOnHand > 0,
                             "Hết hàng" => p.StockOnHand <= 0,
                             _ => true
                         })
                         .Where(p => Fmt.Match(p.Name, _search) || Fmt.Match(p.Sku, _search)).ToList();
        // With no match the table is replaced by an empty-state message instead of an empty grid.
        if (list.Count == 0)
        {
            Host.Content = UI.Empty("Không có mặt hàng phù hợp", "Đổi bộ lọc hoặc thêm mặt hàng mới.", "box");
            return;
        }
        // The edit link is shown on every row, while the delete link appears only when the user
        // can manage.
        var table = UI.Table(list,
            UI.TemplateColumn<ProductItem>("", p => RemoteImage.Thumb(p.ImageUrl, p.Name, 34, 34, 8), 52, false),
            UI.Column("SKU", nameof(ProductItem.Sku), 110),
            UI.Column("Tên mặt hàng", nameof(ProductItem.Name), 2, true),
            UI.Column("Danh mục", nameof(ProductItem.CategoryName), 140),
            UI.MoneyColumn<ProductItem>("Giá bán", p => p.SalePrice, 120, UI.Brand),
            UI.MoneyColumn<ProductItem>("Giá nhập", p => p.PurchasePrice, 120),
            UI.MoneyColumn<ProductItem>("Giá vốn BQ", p => p.AverageCost, 120),
            UI.TemplateColumn<ProductItem>("Tồn kho", p =>
            {
                // Trim drops the trailing space when the unit name is empty.
                var t = new TextBlock { Text = (Fmt.Qty(p.StockOnHand) + " " + p.UnitName).Trim(), FontWeight = FontWeight.SemiBold };
                // Out of stock is tested first, so a low-stock item with nothing on hand shows the
                // danger colour.
                t.Foreground = p.StockOnHand <= 0 ? UI.Danger : p.IsLowStock ? UI.Warning : UI.Ink;
                t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                return t;
            }, 120, false),
            UI.TemplateColumn<ProductItem>("", p => UI.Row(4,
                UI.Button("Sửa", () => EditProductAsync(p), "link", true),
                UI.ButtonIf(Session.CanManage, "Xoá", () => DeleteProductAsync(p), "link")), 120, false));
        table.MinHeight = 460;
        Host.Content = table;
    }

    // ---------- create / edit product ----------
    async Task EditProductAsync(ProductItem? p)
    {
        // A null item opens the dialog in create mode; otherwise fields start from the item's
        // values.
        bool isNew = p == null;
        var name = UI.Input("Tên mặt hàng", p?.Name ?? "");
        var sku = UI.Input("Mã SKU (để trống hệ thống tự sinh)", p?.Sku ?? "");
        var cats = new List<string> { "— Không phân loại —" };
        cats.AddRange(Ref.Categories.Select(c => c.Name));
        // A missing category, or one no longer in the list, falls back to the unclassified entry,
        // so saving then sends an empty category name.
        var cat = UI.Combo(cats, p?.CategoryName == null ? cats[0] : (cats.Contains(p.CategoryName) ? p.CategoryName : cats[0]), 220);
        var unit = UI.Input("Đơn vị tính (cái, kg, chai…)", p?.UnitName ?? "");
        var sale = UI.MoneyBox(p?.SalePrice ?? 0);
        var purchase = UI.MoneyBox(p?.PurchasePrice ?? 0);
        var minStock = UI.MoneyBox(p?.MinStock ?? 0);
        var opening = UI.MoneyBox(0);
        var whs = Ref.Warehouses;
        // Preselects the default warehouse, else the first one, else nothing, which sends an empty
        // warehouse id.
        var wh = UI.Combo(whs, whs.FirstOrDefault(w => w.IsDefault) ?? whs.FirstOrDefault(), 220);
        // The VAT box starts at the output rate only when tax is enabled, otherwise at 0.
        var taxRate = UI.MoneyBox(Ref.TaxSettings.TaxEnabled ? Ref.TaxSettings.OutputRate : 0);
        var image = new ImagePicker(Api, p?.ImageUrl);

        var form = UI.Col(12,
            UI.Field("Ảnh mặt hàng", image),
            UI.Field("Tên mặt hàng *", name),
            UI.FormRow(UI.Field("Mã SKU", sku), UI.Field("Danh mục", cat)),
            UI.FormRow(UI.Field("Đơn vị tính", unit), UI.Field("Thuế suất VAT (%)", taxRate)),
            UI.FormRow(UI.Field("Giá bán *", sale), UI.Field("Giá nhập", purchase)),
            UI.FormRow(UI.Field("Tồn tối thiểu (cảnh báo)", minStock), UI.Field(isNew ? "Tồn kho ban đầu" : "Đặt lại tồn kho", opening)),
            UI.Field("Kho ghi nhận tồn", wh),
            UI.Faint(isNew ? "Tồn kho ban đầu sẽ được ghi vào kho đã chọn." : "Để trống ô đặt lại tồn kho nếu không muốn thay đổi tồn hiện tại."));

        // The callback returns an error text to show in the dialog, or null once the API call has
        // succeeded; API errors come back as their message.
        bool ok = await Dialog.FormAsync(Owner, isNew ? "Thêm mặt hàng" : "Sửa mặt hàng", form, "Lưu", 620, async () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return "Vui lòng nhập tên mặt hàng.";
            double salePrice = UI.ParseMoney(sale.Text);
            // The blank check comes before the positive check, so an empty box asks for a price
            // rather than saying it must be greater than 0.
            if (string.IsNullOrWhiteSpace(sale.Text)) return "Vui lòng nhập giá bán.";
            if (salePrice <= 0) return "Giá bán phải lớn hơn 0.";
            string? catName = cat.SelectedItem as string;
            // The unclassified placeholder is sent as an empty category name.
            if (catName == cats[0]) catName = "";
            double openingQty = UI.ParseMoney(opening.Text);
            try
            {
                // New items are always type "goods" and follow the page mode, while updates keep
                // the item's own type and ingredient flag. On update a blank stock box sends null
                // for opening_stock, as the hint under the form tells the user. The unit text is
                // sent as both unit name and symbol.
                if (isNew)
                    await Api.CreateProductAsync(new
                    {
                        name = name.Text!.Trim(),
                        sku = Code(sku.Text, "SKU"),
                        image_url = image.ImageUrl,
                        type = "goods",
                        category_name = catName,
                        unit_name = (unit.Text ?? "").Trim(),
                        unit_symbol = (unit.Text ?? "").Trim(),
                        tax_rate = UI.ParseMoney(taxRate.Text),
                        default_sale_price = salePrice,
                        default_purchase_price = UI.ParseMoney(purchase.Text),
                        min_stock = UI.ParseMoney(minStock.Text),
                        opening_stock = openingQty,
                        opening_warehouse_id = (wh.SelectedItem as WarehouseItem)?.Id ?? "",
                        is_ingredient = IngredientMode
                    });
                else
                    await Api.UpdateProductAsync(p!.Id, new
                    {
                        name = name.Text!.Trim(),
                        sku = Code(sku.Text, "SKU"),
                        image_url = image.ImageUrl,
                        type = p.Type,
                        category_name = catName,
                        unit_name = (unit.Text ?? "").Trim(),
                        unit_symbol = (unit.Text ?? "").Trim(),
                        tax_rate = UI.ParseMoney(taxRate.Text),
                        default_sale_price = salePrice,
                        default_purchase_price = UI.ParseMoney(purchase.Text),
                        min_stock = UI.ParseMoney(minStock.Text),
                        opening_stock = string.IsNullOrWhiteSpace(opening.Text) ? (double?)null : openingQty,
                        opening_warehouse_id = (wh.SelectedItem as WarehouseItem)?.Id ?? "",
                        is_ingredient = p.IsIngredient
                    });
                return null;
            }
            catch (WelraRex.Core.Api.ApiException ex) { return ex.Message; }
        });
        // Only a confirmed save reaches the reload and notice.
        if (!ok) return;
        await RefreshAsync(true);
        Notify(isNew ? (IngredientMode ? "Đã thêm nguyên liệu mới." : "Đã thêm mặt hàng mới.")
                     : (IngredientMode ? "Đã lưu nguyên liệu." : "Đã lưu mặt hàng."));
    }

    // Nếu để trống mã, hệ thống tự sinh một mã mới.
    static string Code(string? typed, string prefix)
    {
        // Input "  " yields a generated code from Fmt.NewCode with the given prefix; " A01 "
        // yields "A01".
        var t = (typed ?? "").Trim();
        return t.Length == 0 ? Fmt.NewCode(prefix) : t;
    }

    async Task DeleteProductAsync(ProductItem p)
    {
        // Nothing is sent unless the user confirms the named item.
        if (!await Dialog.ConfirmDeleteAsync(Owner, $"mặt hàng “{p.Name}”")) return;
        await RunAsync(() => Api.DeleteProductAsync(p.Id), "Đã xoá mặt hàng.", true);
    }

    async Task ManageCategoriesAsync()
    {
        var list = UI.Col(6);
        foreach (var c in Ref.Categories)
        {
            // Two columns: the name fills the row and the delete link takes its natural width on
            // the right.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var name = UI.Text(c.Name, 13, FontWeight.SemiBold);
            var del = UI.Button("Xoá", async () =>
            {
                // Deleting runs at once from inside the open dialog, separate from the add button;
                // the row list was built before the dialog opened and is not rebuilt here.
                if (!await Dialog.ConfirmDeleteAsync(Owner, $"danh mục “{c.Name}”")) return;
                await RunAsync(() => Api.DeleteCategoryAsync(c.Id), "Đã xoá danh mục.", true);
            }, "link", true);
            Grid.SetColumn(name, 0); Grid.SetColumn(del, 1);
            row.Children.Add(name); row.Children.Add(del);
            list.Children.Add(new Border { Child = row, Padding = new Avalonia.Thickness(0, 6), BorderBrush = UI.LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) });
        }
        var newName = UI.Input("Tên danh mục mới");
        // The placeholder text replaces the list when there are no categories.
        var content = UI.Col(12, UI.Heading("Danh mục hiện có"), Ref.Categories.Count == 0 ? UI.Muted("Chưa có danh mục nào.") : list,
                             UI.Divider(), UI.Field("Thêm danh mục", newName));
        bool ok = await Dialog.FormAsync(Owner, "Quản lý danh mục", content, "Thêm", 460, async () =>
        {
            var n = (newName.Text ?? "").Trim();
            // The name is trimmed first, so whitespace alone is rejected.
            if (string.IsNullOrWhiteSpace(n)) return "Nhập tên danh mục cần thêm.";
            try { await Api.CreateCategoryAsync(n); return null; } catch (WelraRex.Core.Api.ApiException ex) { return ex.Message; }
        });
        // Closing without a successful add skips the reload and notice here.
        if (!ok) return;
        await RefreshAsync(true);
        Notify("Đã thêm danh mục.");
    }
}

/// <summary>
/// Same page with IngredientMode on, showing Ref.Ingredients and creating items flagged as
/// ingredients.
/// </summary>
public sealed class RestaurantIngredientsPage : ProductsPage
{
    public RestaurantIngredientsPage(SessionService s) : base(s) { }
    protected override bool IngredientMode => true;
}
