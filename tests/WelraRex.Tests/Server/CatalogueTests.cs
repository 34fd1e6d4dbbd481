/*
 * The catalogue through ApiService against the server replacement: products and ingredients with
 * their stock and image, partners with opening balances, promotions, tax settings, and warehouses,
 * which cannot be deleted while they hold stock.
 */
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Tests.Server;

/// <summary>
/// Shares the "server" collection and its fixture with the other server tests.
/// </summary>
[Collection("server")]
public sealed class CatalogueTests(ServerFixture fx)
{
    private static string Tag() => ServerFixture.Tag();

    /// <summary>
    /// The request body for a new product. With min_stock at 5, an opening stock of 12 is not low
    /// but 4 is. The warehouse and category default to empty strings.
    /// </summary>
    private static object Product(string name, double opening, string warehouseId = "", string category = "", bool ingredient = false) => new
    {
        name, sku = "SKU-" + name, image_url = "", type = "goods", category_name = category, unit_name = "chai",
        default_sale_price = 15000, default_purchase_price = 10000, min_stock = 5,
        opening_stock = opening, opening_warehouse_id = warehouseId, is_ingredient = ingredient,
    };

    /// <summary>
    /// Edit body. opening_stock is nullable: a number sets the warehouse's stock, and null leaves
    /// it as it was.
    /// </summary>
    private static object Edit(string name, double? stock, string warehouseId) => new
    {
        name, sku = "SKU-" + name, type = "goods", default_sale_price = 15000, min_stock = 5,
        opening_stock = stock, opening_warehouse_id = warehouseId,
    };

    /// <summary>
    /// Ingredients are listed apart from products, so both lists are searched. Single throws on no
    /// match or on a duplicate name.
    /// </summary>
    private static async Task<ProductItem> Find(SessionService s, string name)
    {
        var r = await s.Service.ReferenceAsync();
        return r.Products.Concat(r.Ingredients).Single(p => p.Name == name);
    }

    [Fact]
    public async Task Product_with_opening_stock_and_an_ingredient_show_in_the_reference()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        await s.Service.CreateCategoryAsync("Nước " + t);
        await s.Service.CreateProductAsync(Product("Nước suối " + t, 12, category: "Nước " + t));
        // Marked as an ingredient, it must appear only under Ingredients and not under Products.
        await s.Service.CreateProductAsync(Product("Đường " + t, 0, ingredient: true));

        var r = await s.Service.ReferenceAsync();
        var p = Assert.Single(r.Products, x => x.Name == "Nước suối " + t);
        // 12 is above the minimum of 5, so it is not low. The sale price comes from
        // default_sale_price.
        Assert.Equal((12.0, false, "Nước " + t, 15000.0), (p.StockOnHand, p.IsLowStock, p.CategoryName, p.SalePrice));
        Assert.Contains(r.Categories, c => c.Name == "Nước " + t);
        Assert.Contains(r.Ingredients, x => x.Name == "Đường " + t);
        Assert.DoesNotContain(r.Products, x => x.Name == "Đường " + t);
    }

    [Fact]
    public async Task Uploaded_image_is_served_at_the_url_a_product_keeps()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        var file = Path.Combine(Path.GetTempPath(), t + ".png");
        await File.WriteAllBytesAsync(file, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
        // The returned URL is a path on the server: it is appended to BaseUrl to fetch the image,
        // and the product keeps it unchanged.
        var url = await s.Service.UploadImageAsync(file);
        await s.Service.CreateProductAsync(new { name = "Ảnh " + t, image_url = url, default_sale_price = 1000 });

        Assert.Equal(url, (await Find(s, "Ảnh " + t)).ImageUrl);
        using var http = new HttpClient();
        // The bytes served must be identical to the bytes uploaded.
        Assert.Equal(await File.ReadAllBytesAsync(file), await http.GetByteArrayAsync(s.Api.BaseUrl + url));
    }

    [Fact]
    public async Task Edit_sets_the_stock_of_a_warehouse_which_cannot_be_deleted_while_it_holds_stock()
    {
        var s = await fx.OwnerAsync("bida");
        var t = Tag();
        await s.Service.CreateWarehouseAsync(new { code = "K" + t, name = "Kho phụ " + t, address = "", is_default = false });
        var wh = (await s.Service.ReferenceAsync()).Warehouses.Single(w => w.Name == "Kho phụ " + t);
        await s.Service.CreateProductAsync(Product("Bia " + t, 10, wh.Id));
        var id = (await Find(s, "Bia " + t)).Id;

        // A warehouse holding 10 units cannot be deleted and is refused with
        // ApiErrorCodes.Conflict.
        var e = await Assert.ThrowsAsync<ApiException>(() => s.Service.DeleteWarehouseAsync(wh.Id));
        Assert.Equal(ApiErrorCodes.Conflict, e.Code);

        await s.Service.UpdateProductAsync(id, Edit("Bia " + t, 4, wh.Id));
        var p = await Find(s, "Bia " + t);
        // Stock set to 4 is below the minimum of 5, so the product is now low.
        Assert.Equal((4.0, true), (p.StockOnHand, p.IsLowStock));
        await s.Service.UpdateProductAsync(id, Edit("Bia " + t, null, wh.Id));
        // A null stock in the edit keeps the 4 already there.
        Assert.Equal(4, (await Find(s, "Bia " + t)).StockOnHand);

        // Only after its stock is set to 0 can the warehouse be deleted.
        await s.Service.UpdateProductAsync(id, Edit("Bia " + t, 0, wh.Id));
        await s.Service.DeleteWarehouseAsync(wh.Id);
        Assert.DoesNotContain((await s.Service.ReferenceAsync()).Warehouses, w => w.Id == wh.Id);
    }

    [Fact]
    public async Task Partners_start_from_their_opening_balance_which_an_edit_leaves_alone()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        await s.Service.CreateCustomerAsync(new { code = "KH-" + t, name = "Chị Lan " + t, credit_limit = 500000, opening_balance = 150000 });
        await s.Service.CreateSupplierAsync(new { code = "NCC-" + t, name = "Đại lý " + t, opening_balance = 80000 });
        var c = (await s.Service.ReferenceAsync()).Customers.Single(x => x.Code == "KH-" + t);
        // The edit sends opening_balance 0 and a new name. The name changes but the receivable
        // stays at 150000, so an edit does not reset the balance.
        await s.Service.UpdateCustomerAsync(c.Id, new { code = "KH-" + t, name = "Chị Lan B " + t, phone = "0909", opening_balance = 0 });

        var r = await s.Service.ReferenceAsync();
        Assert.Equal(("Chị Lan B " + t, 150000.0), (r.Customers.Single(x => x.Id == c.Id).Name, r.Customers.Single(x => x.Id == c.Id).ReceivableBalance));
        Assert.Equal(80000, r.Suppliers.Single(x => x.Code == "NCC-" + t).PayableBalance);
    }

    [Fact]
    public async Task Promotion_is_added_with_product_names_and_switched_off()
    {
        var s = await fx.OwnerAsync("general");
        var t = Tag();
        await s.Service.CreateProductAsync(Product("Sữa " + t, 0));
        await s.Service.CreateProductAsync(Product("Ly " + t, 0));
        var (milk, cup) = ((await Find(s, "Sữa " + t)).Id, (await Find(s, "Ly " + t)).Id);
        // A gift rule: buy 3 of the trigger product and get 1 of the gift product. The rule stores
        // IDs, and the list returns the product names.
        await s.Service.CreatePromotionAsync(new { name = "Mua 3 tặng ly " + t, rule_type = "buy_x_get_y_other", trigger_product_id = milk, trigger_qty = 3, gift_product_id = cup, gift_qty = 1, is_active = true, sort_order = 0 });
        // An empty trigger product makes the discount rule apply to all products.
        await s.Service.CreatePromotionAsync(new { name = "Giảm 10% " + t, rule_type = "buy_x_discount_pct", trigger_product_id = "", trigger_qty = 2, gift_product_id = "", discount_pct = 10.0, is_active = true, sort_order = 1 });

        var rules = await s.Service.PromotionsAsync();
        var gift = rules.Single(x => x.Name == "Mua 3 tặng ly " + t);
        Assert.Equal(("Sữa " + t, "Ly " + t, false), (gift.TriggerProductName, gift.GiftProductName, gift.ForAllProducts));
        Assert.True(rules.Single(x => x.Name == "Giảm 10% " + t).ForAllProducts);

        await s.Service.TogglePromotionAsync(gift.Id, false);
        gift = (await s.Service.PromotionsAsync()).Single(x => x.Id == gift.Id);
        // Switching the rule off changes only IsActive; the quantities stay 3 and 1.
        Assert.Equal((false, 3.0, 1.0), (gift.IsActive, gift.TriggerQty, gift.GiftQty));
    }

    [Fact]
    public async Task Tax_settings_are_saved_and_read_back_in_the_reference()
    {
        var s = await fx.OwnerAsync("restaurant");
        // The current settings are read first and restored in finally, because other tests share
        // this business.
        var before = await s.Service.GetTaxSettingsAsync();
        try
        {
            var saved = await s.Service.UpdateTaxSettingsAsync(new TaxSettings { TaxEnabled = true, OutputRate = 8, InputRate = 10, ExpenseRate = 5, ReturnWindowDays = 7 });
            Assert.Equal((true, 8.0, 7), (saved.TaxEnabled, saved.OutputRate, saved.ReturnWindowDays));
            var r = (await s.Service.ReferenceAsync()).TaxSettings;
            // Input and expense rates are read from the reference, not from the save result, to
            // show the reference carries the saved settings.
            Assert.Equal((10.0, 5.0), (r.InputRate, r.ExpenseRate));
        }
        finally { await s.Service.UpdateTaxSettingsAsync(before); }
    }
}
