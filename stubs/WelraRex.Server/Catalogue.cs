/*
 * Server replacement (stub): the catalogue of one business, as the products, ingredients, partners,
 * money (warehouses) and settings pages call it. The shared reference data (GET /operations/reference),
 * tax settings, promotions, products and categories, customers, suppliers and warehouses.
 * Stock moves only through BizData.MoveStock; partner balances start from opening_balance.
 */
using System.Text.Json;
using WelraRex.Core.Models;

namespace WelraRex.Server;

public sealed partial class BizData
{
    public List<PromotionRule> Promotions { get; } = new();
}

public static class CatalogueEndpoints
{
    private static readonly string[] RuleTypes = { "buy_x_get_y_same", "buy_x_get_y_other", "buy_x_discount_pct" };

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/operations/reference", (Ctx c) =>
        {
            var d = c.Data;
            return Api.Ok(new ReferenceWrap
            {
                Reference = new ReferenceData
                {
                    Products = d.Products.Where(p => !p.IsIngredient).ToList(),
                    Ingredients = d.Products.Where(p => p.IsIngredient).ToList(),
                    Categories = d.Categories,
                    Customers = d.Customers,
                    Suppliers = d.Suppliers,
                    Warehouses = d.Warehouses,
                    Accounts = d.Accounts.Where(a => !d.RetiredAccounts.Contains(a.Id)).ToList(),
                    TaxSettings = d.Tax,
                },
            });
        });

        // ---------- tax settings ----------
        api.MapGet("/tax-settings", (Ctx c) => Api.Ok(new TaxSettingsWrap { TaxSettings = c.Data.Tax }));
        api.MapPut("/tax-settings", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            c.Data.Tax = new TaxSettings
            {
                TaxEnabled = b.Bool("tax_enabled"),
                OutputRate = b.Num("default_output_tax_rate"),
                InputRate = b.Num("default_input_tax_rate"),
                ExpenseRate = b.Num("default_expense_tax_rate"),
                PricesIncludeTax = b.Bool("prices_include_tax"),
                ReturnWindowDays = Math.Max(0, b.Int("return_window_days")),
            };
            return Api.Ok(new TaxSettingsWrap { TaxSettings = c.Data.Tax });
        });

        // ---------- promotions (managers write) ----------
        api.MapGet("/promotions", (Ctx c) =>
        {
            // Names follow the products as they are now; a removed product keeps its last name.
            foreach (var r in c.Data.Promotions)
            {
                r.TriggerProductName = NameOf(c.Data, r.TriggerProductId) ?? r.TriggerProductName;
                r.GiftProductName = NameOf(c.Data, r.GiftProductId) ?? r.GiftProductName;
            }
            return Api.Ok(new PromotionsWrap { Promotions = c.Data.Promotions });
        });
        api.MapPost("/promotions", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var r = new PromotionRule { Id = Api.NewId() };
            FillPromotion(c.Data, r, b);
            c.Data.Promotions.Add(r);
            return Api.Ok(new { id = r.Id });
        });
        api.MapPut("/promotions/{id}", (Ctx c, string id, JsonElement b) =>
        {
            c.RequireManager();
            var r = c.Data.Promotions.FirstOrDefault(x => x.Id == id) ?? throw Api.NotFound("Không tìm thấy chương trình khuyến mãi.");
            if (b.Bool("_toggle_only")) r.IsActive = b.Bool("is_active");
            else FillPromotion(c.Data, r, b);
            return Api.Ok();
        });
        api.MapDelete("/promotions/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            if (c.Data.Promotions.RemoveAll(x => x.Id == id) == 0) throw Api.NotFound("Không tìm thấy chương trình khuyến mãi.");
            return Api.Ok();
        });

        // ---------- products and ingredients ----------
        api.MapPost("/products", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var d = c.Data;
            var p = new ProductItem { Id = Api.NewId(), Status = "active", IsIngredient = b.Bool("is_ingredient") };
            FillProduct(d, p, b);
            var qty = b.Num("opening_stock");
            var wid = qty != 0 ? d.Warehouse(b.Str("opening_warehouse_id")).Id : "";
            p.AverageCost = p.PurchasePrice;
            d.Products.Add(p);
            if (qty != 0) d.MoveStock(p.Id, wid, qty);
            return Api.Ok(new { id = p.Id });
        });
        api.MapPut("/products/{id}", (Ctx c, string id, JsonElement b) =>
        {
            var d = c.Data;
            var p = d.Product(id);
            var set = b.Has("opening_stock");
            var wid = set ? d.Warehouse(b.Str("opening_warehouse_id")).Id : "";
            FillProduct(d, p, b);
            // A present opening_stock sets the stock held in that warehouse; a missing one leaves it.
            if (set) d.MoveStock(p.Id, wid, b.Num("opening_stock") - d.StockIn(p.Id, wid));
            return Api.Ok();
        });
        api.MapDelete("/products/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var d = c.Data;
            d.Products.Remove(d.Product(id));
            foreach (var key in d.Stock.Keys.Where(k => k.Product == id).ToList()) d.Stock.Remove(key);
            return Api.Ok();
        });

        // ---------- categories (managers) ----------
        api.MapPost("/categories", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var name = b.Str("name").Trim();
            if (name.Length == 0) throw Api.Invalid("Nhập tên danh mục cần thêm.");
            if (c.Data.Categories.Any(x => Same(x.Name, name))) throw Api.Conflict("Danh mục này đã có.");
            var cat = new CategoryItem { Id = Api.NewId(), Name = name };
            c.Data.Categories.Add(cat);
            return Api.Ok(new { id = cat.Id });
        });
        api.MapDelete("/categories/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var cat = c.Data.Categories.FirstOrDefault(x => x.Id == id) ?? throw Api.NotFound("Không tìm thấy danh mục.");
            c.Data.Categories.Remove(cat);
            // Its products stay, without a category.
            foreach (var p in c.Data.Products.Where(p => p.CategoryName == cat.Name)) p.CategoryName = null;
            return Api.Ok();
        });

        // ---------- customers and suppliers ----------
        api.MapPost("/customers", (Ctx c, JsonElement b) =>
        {
            var x = new CustomerItem { Id = Api.NewId(), ReceivableBalance = b.Num("opening_balance") };
            FillPartner(x, c.Data.Customers, b);
            c.Data.Customers.Add(x);
            return Api.Ok(new { id = x.Id });
        });
        api.MapPut("/customers/{id}", (Ctx c, string id, JsonElement b) =>
        {
            FillPartner(c.Data.Customer(id)!, c.Data.Customers, b);
            return Api.Ok();
        });
        api.MapDelete("/customers/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var x = c.Data.Customer(id)!;
            if (x.ReceivableBalance != 0) throw Api.Conflict($"Khách hàng “{x.Name}” còn công nợ, không xoá được.");
            c.Data.Customers.Remove(x);
            return Api.Ok();
        });
        api.MapPost("/suppliers", (Ctx c, JsonElement b) =>
        {
            var x = new SupplierItem { Id = Api.NewId(), PayableBalance = b.Num("opening_balance") };
            FillPartner(x, c.Data.Suppliers, b);
            c.Data.Suppliers.Add(x);
            return Api.Ok(new { id = x.Id });
        });
        api.MapPut("/suppliers/{id}", (Ctx c, string id, JsonElement b) =>
        {
            FillPartner(c.Data.Supplier(id)!, c.Data.Suppliers, b);
            return Api.Ok();
        });
        api.MapDelete("/suppliers/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var x = c.Data.Supplier(id)!;
            if (x.PayableBalance != 0) throw Api.Conflict($"Nhà cung cấp “{x.Name}” còn công nợ, không xoá được.");
            c.Data.Suppliers.Remove(x);
            return Api.Ok();
        });

        // ---------- warehouses ----------
        api.MapPost("/warehouses", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var w = new WarehouseItem { Id = Api.NewId() };
            FillWarehouse(c.Data, w, b);
            return Api.Ok(new { id = w.Id });
        });
        api.MapPut("/warehouses/{id}", (Ctx c, string id, JsonElement b) =>
        {
            FillWarehouse(c.Data, c.Data.Warehouse(id), b);
            return Api.Ok();
        });
        api.MapDelete("/warehouses/{id}", (Ctx c, string id) =>
        {
            c.RequireManager();
            var d = c.Data;
            var w = d.Warehouse(id);
            if (w.IsDefault) throw Api.Conflict("Không xoá được kho mặc định. Hãy đặt kho khác làm mặc định trước.");
            if (d.Stock.Any(s => s.Key.Warehouse == w.Id && s.Value != 0)) throw Api.Conflict($"Kho “{w.Name}” vẫn còn hàng tồn, không xoá được.");
            d.Warehouses.Remove(w);
            return Api.Ok();
        });
    }

    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string? NameOf(BizData d, string? productId)
        => string.IsNullOrEmpty(productId) ? null : d.Products.FirstOrDefault(p => p.Id == productId)?.Name;

    /// <summary>The product form's fields; the category comes by name ("" = none) and is added when new.</summary>
    private static void FillProduct(BizData d, ProductItem p, JsonElement b)
    {
        var name = b.Str("name").Trim();
        if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên mặt hàng.");
        if (b.Num("default_sale_price") <= 0) throw Api.Invalid("Giá bán phải lớn hơn 0.");
        var sku = b.Str("sku").Trim();
        if (sku.Length > 0 && d.Products.Any(o => o != p && Same(o.Sku, sku))) throw Api.Conflict($"Mã SKU “{sku}” đã được dùng cho mặt hàng khác.");
        var cat = b.StrOrNull("category_name");
        if (cat != null && !d.Categories.Any(x => Same(x.Name, cat))) d.Categories.Add(new CategoryItem { Id = Api.NewId(), Name = cat });
        p.Name = name;
        p.Sku = sku;
        p.ImageUrl = b.Str("image_url");
        p.Type = b.StrOrNull("type") ?? "goods";
        p.CategoryName = cat == null ? null : d.Categories.First(x => Same(x.Name, cat)).Name;
        p.UnitName = b.Str("unit_name").Trim();
        p.SalePrice = b.Num("default_sale_price");
        p.PurchasePrice = b.Num("default_purchase_price");
        p.MinStock = b.Num("min_stock");
        p.IsLowStock = p.StockOnHand <= p.MinStock;
    }

    private static void FillPromotion(BizData d, PromotionRule r, JsonElement b)
    {
        var name = b.Str("name").Trim();
        var type = b.Str("rule_type");
        if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên chương trình.");
        if (!RuleTypes.Contains(type)) throw Api.Invalid("Loại khuyến mãi không hợp lệ.");
        if (b.Num("trigger_qty") <= 0) throw Api.Invalid("Số lượng mua tối thiểu phải lớn hơn 0.");
        var pct = b.Has("discount_pct") ? b.Num("discount_pct") : (double?)null;
        var giftQty = b.Has("gift_qty") ? b.Num("gift_qty") : (double?)null;
        var gift = b.StrOrNull("gift_product_id");
        if (type == "buy_x_discount_pct" && (pct is not > 0 || pct > 100)) throw Api.Invalid("Phần trăm giảm phải trong khoảng 1 – 100.");
        if (type != "buy_x_discount_pct" && giftQty is not > 0) throw Api.Invalid("Số lượng tặng phải lớn hơn 0.");
        if (type == "buy_x_get_y_other" && gift == null) throw Api.Invalid("Chọn sản phẩm tặng.");
        r.Name = name;
        r.RuleType = type;
        // An empty trigger product means every product.
        r.TriggerProductId = b.StrOrNull("trigger_product_id");
        r.AppliesToAll = r.TriggerProductId == null;
        r.TriggerProductName = NameOf(d, r.TriggerProductId);
        r.TriggerQty = b.Num("trigger_qty");
        r.GiftProductId = type == "buy_x_get_y_other" ? gift : null;
        r.GiftProductName = NameOf(d, r.GiftProductId);
        r.GiftQty = type == "buy_x_discount_pct" ? null : giftQty;
        r.DiscountPct = type == "buy_x_discount_pct" ? pct : null;
        r.IsActive = b.Bool("is_active", true);
        r.SortOrder = b.Int("sort_order");
    }

    /// <summary>The partner form's fields; the code must not be used by another partner of the same kind.</summary>
    private static void FillPartner(PartnerItem x, IEnumerable<PartnerItem> kind, JsonElement b)
    {
        var name = b.Str("name").Trim();
        if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên.");
        var code = b.Str("code").Trim();
        if (code.Length > 0 && kind.Any(o => o != x && Same(o.Code, code))) throw Api.Conflict($"Mã “{code}” đã được dùng.");
        (x.Code, x.Name, x.Phone, x.Email, x.Address, x.TaxCode, x.Note, x.CreditLimit) = (code, name, b.Str("phone").Trim(),
            b.Str("email").Trim(), b.Str("address").Trim(), b.Str("tax_code").Trim(), b.Str("note").Trim(), Math.Max(0, b.Num("credit_limit")));
    }

    /// <summary>Exactly one default warehouse: ticking one moves the mark, unticking the default keeps it.</summary>
    private static void FillWarehouse(BizData d, WarehouseItem w, JsonElement b)
    {
        var name = b.Str("name").Trim();
        if (name.Length == 0) throw Api.Invalid("Vui lòng nhập tên kho.");
        w.Code = b.Str("code").Trim();
        w.Name = name;
        w.Address = b.Str("address").Trim();
        if (!d.Warehouses.Contains(w)) d.Warehouses.Add(w);
        if (b.Bool("is_default") || !d.Warehouses.Any(x => x.IsDefault))
            foreach (var x in d.Warehouses) x.IsDefault = x == w;
    }
}
