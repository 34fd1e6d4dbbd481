/*
 * Builds a two-column sales screen: a filtered product catalog on the left and a cart panel on the
 * right with customer, warehouse, account, payment method, paid amount and totals. All working
 * state lives in fields. Every edit changes _cart or a selection field and then calls RenderCart
 * or RenderProducts, which end in RenderTotals; that method recomputes the promotion result, the
 * total, the default paid amount and the debt or change line. FetchAsync must finish before Build,
 * because Build reads _ref and the chosen warehouse and account. Checkout validates the cart and
 * selections, then shows a confirmation dialog with an optional transfer QR and a local
 * provisional bill. It then posts the sale, with promotion discounts spread onto lines and gifts
 * added as zero-priced items.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Điểm bán hàng (POS): phải nhanh và ít thao tác nhất có thể.</summary>
public sealed class SalesPosPage : PageBase
{
    /// <summary>
    /// Products, categories, customers, warehouses, accounts and tax settings; it is replaced on
    /// every fetch and stays empty until the first FetchAsync completes.
    /// </summary>
    private ReferenceData _ref = new();
    /// <summary>
    /// Holds at most one line per product id, because AddToCart increments an existing line instead
    /// of adding a second one.
    /// </summary>
    private readonly List<CartLine> _cart = new();
    /// <summary>
    /// Left empty when loading promotions fails, so the rest of the page still works.
    /// </summary>
    private List<PromotionRule> _promotions = new();
    /// <summary>
    /// Promotions.Compute receives these ids together with a fresh cart snapshot, so a ticked
    /// promotion can yield nothing after the cart changes.
    /// </summary>
    private readonly HashSet<string> _selectedPromoIds = new();
    private TextBlock _promoText = new();
    /// <summary>
    /// A null value means a walk-in customer, who cannot carry debt; checkout rejects any shortfall
    /// in that case.
    /// </summary>
    private CustomerItem? _customer;
    private WarehouseItem? _warehouse;
    private AccountItem? _account;
    /// <summary>
    /// _method holds the code returned by Fmt.MethodCode and starts as "cash"; an empty _search or
    /// _category means no filter.
    /// </summary>
    private string _search = "", _category = "", _method = "cash";
    /// <summary>
    /// The amount handed over by the customer; RenderTotals sets it to the total while _paidTouched
    /// is false.
    /// </summary>
    private double _paid;
    /// <summary>
    /// Set by editing the paid box; every cart edit clears it so the next RenderTotals replaces the
    /// paid amount with the new total.
    /// </summary>
    private bool _paidTouched;

    /// <summary>
    /// These are placeholders until Build creates the real controls; _paidBox stays null until
    /// BuildCartPanel runs, and RenderTotals checks for that.
    /// </summary>
    private WrapPanel _productGrid = new();
    private StackPanel _cartPanel = new();
    private TextBlock _totalText = new(), _debtText = new();
    private TextBox? _paidBox;

    public SalesPosPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Bán hàng";
    protected override string PageSubtitle => "Lập hoá đơn bán lẻ, thu tiền và ghi nợ khách hàng";
    /// <summary>
    /// Clearing the cart keeps _selectedPromoIds and _customer as they are; RenderCart then shows
    /// the empty state and recomputes the totals.
    /// </summary>
    protected override Control[] HeaderActions() => new Control[] { UI.GhostButton("Xoá giỏ hàng", () => { _cart.Clear(); RenderCart(); RenderProducts(); }), RefreshButton() };

    protected override async Task FetchAsync(CancellationToken ct)
    {
        _ref = await Api.ReferenceAsync(ct);
        // An earlier selection survives a refresh, found again by id in the reloaded list; otherwise
        // the warehouse flagged as default is used, then the first one, then null, which checkout
        // refuses.
        _warehouse = _ref.Warehouses.FirstOrDefault(w => w.Id == _warehouse?.Id) ?? _ref.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _ref.Warehouses.FirstOrDefault();
        _account = _ref.Accounts.FirstOrDefault(a => a.Id == _account?.Id) ?? _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault();
        // Promotions are optional: any failure falls back to an empty list, and the promotion
        // dialog then reports that none are declared.
        try { _promotions = await Api.PromotionsAsync(ct); } catch { _promotions = new(); }
    }

    protected override Control Build()
    {
        // The catalog takes the remaining width and the cart gets a fixed 420-pixel column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,420") };
        var catalog = BuildCatalog();
        var cart = BuildCartPanel();
        Grid.SetColumn(catalog, 0); Grid.SetColumn(cart, 1);
        grid.Children.Add(catalog); grid.Children.Add(cart);
        return grid;
    }

    // ===== Lưới sản phẩm bên trái =====
    private Control BuildCatalog()
    {
        // Every search change re-filters immediately, matching against both name and SKU through
        // Fmt.Match.
        var search = UI.SearchBox("Tìm theo tên hoặc mã SKU… (gõ không dấu cũng được)", v => { _search = v; RenderProducts(); }, 340);
        var cats = new List<string> { "Tất cả danh mục" };
        cats.AddRange(_ref.Categories.Select(c => c.Name));
        // The first entry is a sentinel that maps back to an empty filter, and a null selection
        // also clears the filter.
        var catCombo = UI.Combo(cats, cats[0], 200, v => { _category = v == "Tất cả danh mục" ? "" : v ?? ""; RenderProducts(); });

        var toolbar = new Border
        {
            Padding = new Avalonia.Thickness(20, 12), Background = UI.Surface,
            BorderBrush = UI.Line, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Child = UI.Row(10, search, catCombo)
        };

        // A new grid is created on each Build, so RenderProducts writes into the grid that is
        // actually on screen.
        _productGrid = UI.CardGrid();
        RenderProducts();
        var scroller = new ScrollViewer
        {
            Content = new Border { Child = _productGrid, Padding = new Avalonia.Thickness(20) },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(toolbar, 0); Grid.SetRow(scroller, 1);
        root.Children.Add(toolbar); root.Children.Add(scroller);
        return root;
    }

    private void RenderProducts()
    {
        _productGrid.Children.Clear();
        // Inactive products are skipped, the category must match by exact name, and the search
        // must match the name or SKU. At most 240 cards are rendered, so any further matches are
        // reached only by narrowing the filter.
        var items = _ref.Products
            .Where(p => p.Status != "inactive")
            .Where(p => string.IsNullOrEmpty(_category) || p.CategoryName == _category)
            .Where(p => Fmt.Match(p.Name, _search) || Fmt.Match(p.Sku, _search))
            .Take(240).ToList();

        // With no match, an empty-state message takes the place of the cards.
        if (items.Count == 0)
        {
            _productGrid.Children.Add(UI.Empty("Không tìm thấy sản phẩm", "Thử từ khoá khác hoặc đổi danh mục.", "search"));
            return;
        }
        foreach (var p in items) _productGrid.Children.Add(ProductCard(p));
    }

    private Control ProductCard(ProductItem p)
    {
        // The cart lookup drives both the selected look of the tile and the quantity badge.
        var inCart = _cart.FirstOrDefault(c => c.ProductId == p.Id);

        var thumb = RemoteImage.Thumb(p.ImageUrl, p.Name, 136, 88, corner: 9);

        // Zero or negative stock shows the danger colour even when IsLowStock is false; the
        // low-stock flag alone shows the warning colour.
        var stockColor = p.StockOnHand <= 0 ? UI.Danger : p.IsLowStock ? UI.Warning : UI.InkFaint;
        var tile = UI.CardButton(UI.Col(6,
            thumb,
            new TextBlock { Text = p.Name, FontSize = 12.5, FontWeight = Avalonia.Media.FontWeight.Bold, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxLines = 2, TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 17, Height = 34 },
            UI.Text(Fmt.Money(p.SalePrice), 13.5, Avalonia.Media.FontWeight.Bold, UI.Brand),
            UI.Text($"Tồn: {Fmt.Qty(p.StockOnHand)} {p.UnitName}".Trim(), 10.5, color: stockColor)
        ), () => AddToCart(p), selected: inCart != null).Apply(t => t.MinHeight = 158);

        // A product that is not in the cart needs no badge, so the plain tile is returned.
        if (inCart == null) return tile;

        var panel = new Panel();
        panel.Children.Add(tile);
        // The badge is not hit-testable, so clicks on it pass through to the tile and still add
        // one more unit.
        panel.Children.Add(new Border
        {
            Background = UI.Brand, CornerRadius = new Avalonia.CornerRadius(0, 11, 0, 10),
            Padding = new Avalonia.Thickness(9, 3), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
            Child = new TextBlock { Text = "×" + Fmt.Qty(inCart.Quantity), FontSize = 11, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = Avalonia.Media.Brushes.White }
        });
        return panel;
    }

    private void AddToCart(ProductItem p)
    {
        var existing = _cart.FirstOrDefault(c => c.ProductId == p.Id);
        // A new line copies name, unit, price and stock at the moment it is added. Its tax rate is
        // the output rate only when tax is enabled, otherwise 0.
        if (existing == null)
            _cart.Add(new CartLine
            {
                ProductId = p.Id, Name = p.Name, Unit = p.UnitName ?? "", UnitPrice = p.SalePrice,
                Quantity = 1, TaxRate = _ref.TaxSettings.TaxEnabled ? _ref.TaxSettings.OutputRate : 0,
                StockOnHand = p.StockOnHand
            });
        else existing.Quantity += 1;
        _paidTouched = false; // từ lúc thêm hàng, "khách trả" theo tổng tiền mới
        // Both renders are needed: RenderCart for the cart rows and RenderProducts for the
        // quantity badge on the card.
        RenderCart();
        RenderProducts();
    }

    // ===== Panel giỏ hàng bên phải =====
    private Control BuildCartPanel()
    {
        // This is created before RenderCart runs at the end of this method, so rows land in the
        // panel that is shown.
        _cartPanel = UI.Col(0);

        // The picker searches by name, phone, email and code; choosing a customer refreshes only
        // the totals, because only the debt message depends on the customer.
        var customerCombo = UI.SearchPicker(_ref.Customers, _customer,
            c => c.Name, c => new[] { c.Name, c.Phone, c.Email, c.Code },
            c => { _customer = c; RenderTotals(); }, "Khách lẻ — gõ tên, SĐT hoặc email để tìm");
        // Both SelectedItem and Text are reset, so the picker is cleared on screen as well as in
        // _customer.
        var clearCustomer = UI.Button("Khách lẻ", () => { _customer = null; customerCombo.SelectedItem = null; customerCombo.Text = ""; RenderTotals(); }, "link");
        var customerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(customerCombo, 0); Grid.SetColumn(clearCustomer, 1);
        customerRow.Children.Add(customerCombo); customerRow.Children.Add(clearCustomer);

        // Warehouse and account choices write straight to their fields; nothing re-renders,
        // because no total depends on them.
        var warehouseCombo = UI.Combo(_ref.Warehouses, _warehouse, double.NaN, v => _warehouse = v);
        warehouseCombo.HorizontalAlignment = HorizontalAlignment.Stretch; warehouseCombo.Width = double.NaN;
        var accountCombo = UI.Combo(_ref.Accounts, _account, double.NaN, v => _account = v);
        accountCombo.HorizontalAlignment = HorizontalAlignment.Stretch; accountCombo.Width = double.NaN;

        // The display labels are turned into codes by Fmt.MethodCode; checkout shows the QR block
        // only for "bank_transfer". The box shows the method that the next sale will use.
        var methodCombo = UI.Combo(new[] { "Tiền mặt", "Chuyển khoản", "Thẻ" }, Fmt.MethodLabel(_method), double.NaN,
            v => _method = Fmt.MethodCode(v));
        methodCombo.HorizontalAlignment = HorizontalAlignment.Stretch; methodCombo.Width = double.NaN;
        // The box starts at the kept amount, so a rebuild ("Làm mới") keeps a typed one; while
        // untouched, the RenderTotals call made through RenderCart fills it with the total.
        _paidBox = UI.MoneyBox(_paid, double.NaN);
        _paidBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Editing marks the amount as user-entered and re-parses it, so later RenderTotals calls
        // keep it until a cart edit clears the flag. RenderTotals' own write of the total (the
        // event comes later, posted by the TextBox) is not an edit.
        _paidBox.TextChanged += (_, _) => { if (!_paidTouched && _paidBox.Text == (_paid > 0 ? Fmt.Number(_paid) : "")) return; _paidTouched = true; _paid = UI.ParseMoney(_paidBox.Text); RenderTotals(); };

        _totalText = UI.Text("0 đ", 26, Avalonia.Media.FontWeight.Black, UI.Brand);
        _debtText = UI.Muted("");
        // Stays hidden until RenderTotals puts text into it.
        _promoText = UI.Wrap("", 12, UI.Success);
        _promoText.IsVisible = false;
        var promoButton = PromoButton();
        promoButton.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Validation, confirmation and saving all happen inside CheckoutAsync.
        var checkout = UI.PrimaryButton("Thanh toán và lưu hoá đơn", () => CheckoutAsync());
        checkout.HorizontalAlignment = HorizontalAlignment.Stretch; checkout.MinHeight = 46; checkout.FontSize = 14;

        var cartScroll = new ScrollViewer
        {
            Content = _cartPanel, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, MinHeight = 150
        };

        var header = new Border
        {
            Padding = new Avalonia.Thickness(16, 14),
            BorderBrush = UI.Line, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Child = UI.Col(10, UI.Heading("Giỏ hàng"), UI.Field("Khách hàng", customerRow))
        };
        var footer = new Border
        {
            Padding = new Avalonia.Thickness(16, 14),
            BorderBrush = UI.Line, BorderThickness = new Avalonia.Thickness(0, 1, 0, 0), Background = UI.Canvas,
            Child = UI.Col(10,
                UI.FormRow(UI.Field("Kho xuất hàng", warehouseCombo), UI.Field("Tài khoản nhận tiền", accountCombo)),
                UI.FormRow(UI.Field("Hình thức thanh toán", methodCombo), UI.Field("Khách trả", _paidBox)),
                promoButton, _promoText,
                UI.Divider(),
                TotalLine("TỔNG THANH TOÁN", _totalText),
                _debtText,
                checkout)
        };

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Grid.SetRow(header, 0); Grid.SetRow(cartScroll, 1); Grid.SetRow(footer, 2);
        root.Children.Add(header); root.Children.Add(cartScroll); root.Children.Add(footer);

        // Runs last, after _totalText, _debtText, _promoText and _paidBox exist, so the first
        // RenderTotals writes into the visible controls.
        RenderCart();
        return new Border
        {
            Background = UI.Surface, BorderBrush = UI.Line, BorderThickness = new Avalonia.Thickness(1, 0, 0, 0),
            Child = root
        };
    }

    private void RenderCart()
    {
        _cartPanel.Children.Clear();
        if (_cart.Count == 0)
        {
            _cartPanel.Children.Add(UI.Empty("Giỏ hàng trống", "Bấm vào sản phẩm bên trái để thêm.", "cart"));
            RenderTotals();
            return;
        }
        // Rows are built from a copy of the cart list.
        foreach (var line in _cart.ToList()) _cartPanel.Children.Add(CartRow(line));
        RenderTotals();
    }

    private Control CartRow(CartLine line)
    {
        var qtyBox = new TextBox { Text = Fmt.Qty(line.Quantity), Width = 62, TextAlignment = Avalonia.Media.TextAlignment.Center, MinHeight = 30 };
        var total = UI.Text(Fmt.Money(line.LineTotal), 13, Avalonia.Media.FontWeight.Bold);
        total.HorizontalAlignment = HorizontalAlignment.Right;
        // The warning appears when the quantity exceeds the stock copied into the line, for
        // example stock 2 and quantity 3. It is only a hint, and checkout does not check it.
        var stock = UI.Faint("");
        // The row's line total and stock hint follow each change of quantity or price.
        void ShowLine()
        {
            total.Text = Fmt.Money(line.LineTotal);
            stock.Text = line.StockOnHand < line.Quantity
                ? $"⚠ Tồn kho chỉ còn {Fmt.Qty(line.StockOnHand)}"
                : $"Tồn {Fmt.Qty(line.StockOnHand)} {line.Unit}".Trim();
        }
        ShowLine();
        // Quantity is read only when the box loses focus. Zero, negative or unparsable input falls
        // back to 1, so "0" is rewritten as 1. The row's own figures, the totals and the product
        // cards are refreshed; the row itself is not rebuilt.
        qtyBox.LostFocus += (_, _) => { var q = UI.ParseMoney(qtyBox.Text); line.Quantity = q > 0 ? q : 1; qtyBox.Text = Fmt.Qty(line.Quantity); _paidTouched = false; ShowLine(); RenderTotals(); RenderProducts(); };

        // Minus stops at 1; a line leaves the cart only through the remove button.
        var minus = SmallButton("−", () => { line.Quantity = Math.Max(1, line.Quantity - 1); qtyBox.Text = Fmt.Qty(line.Quantity); _paidTouched = false; ShowLine(); RenderTotals(); RenderProducts(); });
        var plus = SmallButton("+", () => { line.Quantity += 1; qtyBox.Text = Fmt.Qty(line.Quantity); _paidTouched = false; ShowLine(); RenderTotals(); RenderProducts(); });
        // Removing a line rebuilds the whole cart list, because a row disappears.
        var remove = UI.IconButton("close", () => { _cart.Remove(line); _paidTouched = false; RenderCart(); RenderProducts(); }, "Bỏ mặt hàng khỏi giỏ", UI.Danger);

        var priceBox = UI.MoneyBox(line.UnitPrice, 100);
        priceBox.MinHeight = 30;
        // The typed price replaces the line's unit price on focus loss and clears the manual paid
        // flag, so the paid default follows the new total.
        priceBox.LostFocus += (_, _) => { line.UnitPrice = UI.ParseMoney(priceBox.Text); _paidTouched = false; ShowLine(); RenderTotals(); };

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var nameBlock = UI.Col(1, UI.Text(line.Name, 12.5, Avalonia.Media.FontWeight.SemiBold), stock);
        Grid.SetColumn(nameBlock, 0); Grid.SetColumn(remove, 1);
        top.Children.Add(nameBlock); top.Children.Add(remove);

        var bottom = UI.Row(6, minus, qtyBox, plus, UI.Muted("×"), priceBox, UI.Spacer(), total);

        return new Border
        {
            Padding = new Avalonia.Thickness(14, 10),
            BorderBrush = UI.LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Child = UI.Col(7, top, bottom)
        };
    }

    /// <summary>
    /// Builds a fixed 30×30 button; fg falls back to UI.Ink.
    /// </summary>
    private static Button SmallButton(string text, Action onClick, Avalonia.Media.IBrush? fg = null)
    {
        var b = new Button
        {
            Content = text, Width = 30, Height = 30, Padding = new Avalonia.Thickness(0), MinHeight = 0,
            FontSize = 14, FontWeight = Avalonia.Media.FontWeight.Bold,
            Background = UI.LineSoft, Foreground = fg ?? UI.Ink, BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(7), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    // ===== Khuyến mãi: áp dụng thủ công =====
    private List<PromoCartLine> PromoCart() =>
        _cart.Select(l => new PromoCartLine(l.ProductId, l.Name, l.Quantity, l.UnitPrice)).ToList();

    /// <summary>
    /// Each call recomputes the result from all promotions, the selected ids and a fresh cart
    /// snapshot, so it always reflects the current cart.
    /// </summary>
    private PromoResult Promo() => Promotions.Compute(_promotions, _selectedPromoIds, PromoCart());

    private async Task PickPromotionsAsync()
    {
        // Eligibility depends on the cart contents, so an empty cart is turned away first.
        if (_cart.Count == 0)
        {
            await Dialog.ErrorAsync(Owner!, "Thêm hàng vào giỏ trước khi chọn khuyến mãi.");
            return;
        }
        // Only promotions eligible for the current cart are offered; the message tells "none
        // declared" apart from "none eligible".
        var eligible = Promotions.Eligible(_promotions, PromoCart());
        if (eligible.Count == 0)
        {
            await Dialog.ErrorAsync(Owner!, _promotions.Count == 0
                ? "Chưa khai báo chương trình khuyến mãi nào. Vào Thiết lập để tạo."
                : "Không có khuyến mãi nào đủ điều kiện với giỏ hàng hiện tại.");
            return;
        }

        // Each checkbox is paired with its rule, so the ticks can be read back after the dialog
        // closes.
        var boxes = new List<(CheckBox Box, PromotionRule Promo)>();
        var list = UI.Col(0);
        foreach (var p in eligible)
        {
            // Promotions that are already selected start ticked.
            var cb = new CheckBox { IsChecked = _selectedPromoIds.Contains(p.Id), VerticalAlignment = VerticalAlignment.Top };
            boxes.Add((cb, p));
            var head = UI.Row(8, UI.Text(p.Name, 12.5, Avalonia.Media.FontWeight.SemiBold),
                p.ForAllProducts ? UI.Badge("Tất cả SP", UI.BrandSoft, UI.Brand) : new Panel());
            var body = UI.Col(2, head, UI.Faint(p.Detail));
            body.Margin = new Avalonia.Thickness(10, 0, 0, 0);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(cb, 0); Grid.SetColumn(body, 1);
            row.Children.Add(cb); row.Children.Add(body);
            list.Children.Add(new Border
            {
                Child = row, Padding = new Avalonia.Thickness(0, 9),
                BorderBrush = UI.LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1)
            });
        }

        var ok = await Dialog.FormAsync(Owner!, "Chọn khuyến mãi",
            UI.Col(12,
                UI.Muted("Chỉ hiện chương trình đủ điều kiện với giỏ hàng hiện tại."),
                list),
            "Áp dụng", 520);
        // Cancelling leaves the previous selection unchanged.
        if (!ok) return;

        // The selection is replaced as a whole, so an id that was selected but is no longer
        // eligible is dropped.
        _selectedPromoIds.Clear();
        foreach (var (box, p) in boxes)
            if (box.IsChecked == true) _selectedPromoIds.Add(p.Id);
        // _paidTouched is not cleared here, so an amount typed by hand is kept even when the
        // discount changes.
        RenderCart();
        Notify(_selectedPromoIds.Count > 0 ? $"Đã áp dụng {_selectedPromoIds.Count} khuyến mãi." : "Đã bỏ toàn bộ khuyến mãi.");
    }

    private Button PromoButton()
    {
        var content = UI.Row(7, Icons.Get("gift", 16, UI.Brand),
            UI.Text("Khuyến mãi", 12.5, Avalonia.Media.FontWeight.SemiBold));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        // The button starts with an empty label, and the icon-and-text row replaces its content
        // right after.
        var btn = UI.Button("", () => PickPromotionsAsync(), "ghost");
        btn.Content = content;
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        btn.HorizontalContentAlignment = HorizontalAlignment.Center;
        btn.MinHeight = 38;
        return btn;
    }

    /// <summary>
    /// The sum of the lines with each line's promotion share taken off before its tax, as the sale
    /// sends it, floored at 0. For example, a line of 59,000 before its 10% tax with an 8,800
    /// share gives (59,000 − 8,800) × 1.1 = 55,220.
    /// </summary>
    private double CartTotal
    {
        get { var p = Promo(); return Math.Max(0, _cart.Sum(l => (l.LineSubtotal - p.DiscountByProduct.GetValueOrDefault(l.ProductId)) * (1 + l.TaxRate / 100))); }
    }

    private void RenderTotals()
    {
        var promo = Promo();
        var total = CartTotal;
        _totalText.Text = Fmt.Money(total);
        // An empty result while ids are selected means the chosen promotions no longer qualify,
        // and that is reported in a muted colour.
        if (promo.IsEmpty)
        {
            _promoText.Text = _selectedPromoIds.Count > 0 ? "Khuyến mãi đã chọn chưa đủ điều kiện với giỏ hàng." : "";
            _promoText.Foreground = UI.InkMuted;
        }
        else
        {
            var parts = new List<string>();
            if (promo.TotalDiscount > 0) parts.Add("giảm " + Fmt.Money(promo.TotalDiscount));
            // Zero-quantity gifts are skipped. A discount plus one gift produce two parts, which
            // are joined with " · ".
            foreach (var g in promo.Gifts.Where(g => g.Quantity > 0))
                parts.Add("tặng " + Fmt.Qty(g.Quantity) + " " + g.Name);
            _promoText.Text = string.Join(" · ", parts);
            _promoText.Foreground = UI.Success;
        }
        _promoText.IsVisible = !string.IsNullOrEmpty(_promoText.Text);

        // "Khách trả" mặc định bằng tổng tiền, trừ khi người dùng đã tự nhập tay.
        if (!_paidTouched && _paidBox != null) { _paid = total; _paidBox.Text = total > 0 ? Fmt.Number(total) : ""; }

        // Debt and change exclude each other. With a total of 500,000, paying 300,000 gives a debt
        // of 200,000 and no change; paying 600,000 gives 100,000 change and no debt.
        var debt = Math.Max(0, total - _paid);
        var change = Math.Max(0, _paid - total);
        if (debt > 0)
        {
            // A shortfall for a walk-in customer is shown in the danger colour, because checkout
            // will refuse it.
            _debtText.Text = _customer == null
                ? $"⚠ Còn thiếu {Fmt.Money(debt)} — khách lẻ không ghi nợ được, hãy chọn khách hàng."
                : $"Ghi nợ {Fmt.Money(debt)} vào công nợ của {_customer.Name}.";
            _debtText.Foreground = _customer == null ? UI.Danger : UI.Warning;
        }
        else if (change > 0)
        {
            _debtText.Text = $"Tiền thối lại khách: {Fmt.Money(change)}";
            _debtText.Foreground = UI.Success;
        }
        else
        {
            // When the amount is exactly paid, the line stays blank for an empty cart.
            _debtText.Text = _cart.Count > 0 ? "Thu đủ, không phát sinh công nợ." : "";
            _debtText.Foreground = UI.InkMuted;
        }
    }

    // ===== Thanh toán: xác nhận rồi lưu hoá đơn =====
    private async Task CheckoutAsync()
    {
        // The checks run in order: cart, warehouse, account, then a walk-in shortfall. The first
        // failure shows its message and stops.
        if (_cart.Count == 0) { await Dialog.ErrorAsync(Owner!, "Giỏ hàng đang trống."); return; }
        if (_warehouse == null) { await Dialog.ErrorAsync(Owner!, "Chưa có kho hàng. Vào mục Thu chi / Công nợ để tạo kho trước."); return; }
        if (_account == null) { await Dialog.ErrorAsync(Owner!, "Chưa có tài khoản thu tiền. Vào mục Thu chi / Công nợ để tạo tài khoản."); return; }

        // The total is recomputed from the current cart and promotions, and it is compared with
        // the paid amount as it stands.
        double total = CartTotal;
        var debt = Math.Max(0, total - _paid);
        if (debt > 0 && _customer == null)
        {
            await Dialog.ErrorAsync(Owner!, "Khách lẻ phải thanh toán đủ. Chọn khách hàng có hồ sơ nếu muốn ghi nợ.");
            return;
        }

        // Cho kiểm tra trước khi lưu.
        var promo = Promo();
        // The list is typed as nullable and filtered before the form is built.
        var rows = new List<Control?>
        {
            SummaryRow("Số mặt hàng", $"{_cart.Count} dòng · {Fmt.Qty(_cart.Sum(l => l.Quantity))} sản phẩm"),
            SummaryRow("Khách hàng", _customer?.Name ?? "Khách lẻ"),
            SummaryRow("Kho xuất", _warehouse.Name)
        };
        if (promo.TotalDiscount > 0)
            rows.Add(SummaryRow("Khuyến mãi giảm", "-" + Fmt.Money(promo.TotalDiscount), UI.Success));
        foreach (var g in promo.Gifts.Where(g => g.Quantity > 0))
            rows.Add(SummaryRow("Tặng kèm", $"{Fmt.Qty(g.Quantity)} × {g.Name} ({g.PromotionName})", UI.Success));
        rows.Add(SummaryRow("Tổng tiền", Fmt.Money(total)));
        rows.Add(SummaryRow("Khách trả", Fmt.Money(_paid)));
        // Exactly one of the debt or change rows is shown; change is floored at 0.
        rows.Add(debt > 0 ? SummaryRow("Ghi nợ", Fmt.Money(debt), UI.Warning) : SummaryRow("Tiền thối", Fmt.Money(Math.Max(0, _paid - total)), UI.Success));

        var form = UI.Col(12, UI.Muted("Kiểm tra lại thông tin trước khi lưu."),
            UI.Col(8, rows.Where(r => r != null).Select(r => r!).ToArray()));
        // Chuyển khoản: mã QR nằm ngay trong bước kiểm tra, nhân viên đưa cho khách quét
        // xong mới xác nhận lưu hoá đơn — không cần đi hỏi tài khoản trước.
        if (_method == "bank_transfer")
        {
            // The transfer reference is "POS " plus the current time to the second. When the QR
            // block returns null, a hint is shown instead.
            var qr = TransferQrBlock(total, "POS " + DateTime.Now.ToString("HHmmss"));
            form.Children.Add(qr ?? UI.Faint("Chưa khai báo tài khoản nhận tiền — vào Thiết lập để sinh mã QR chuyển khoản."));
        }
        // The preview uses the total captured above, not a value recomputed when it is clicked.
        var preview = UI.Button("In hoá đơn cho khách xem", () => PreviewBillAsync(total), "ghost");
        preview.HorizontalAlignment = HorizontalAlignment.Stretch;
        form.Children.Add(preview);

        // Cancelling leaves the cart, promotions and payment fields untouched.
        if (!await Dialog.FormAsync(Owner!, "Xác nhận hoá đơn", form, "Hoàn tất và lưu hoá đơn", 480))
            return;

        // Giảm giá khuyến mãi được phân bổ xuống từng dòng.
        var p = Promo();
        // Each line's discount is its own Discount plus its rounded share from DiscountByProduct,
        // with 0 for a product that has no share. For example, a share of 3,333.4 sends 3,333, so
        // the rounded shares can differ slightly from TotalDiscount.
        var items = _cart.Select(l => new
        {
            product_id = l.ProductId,
            quantity = l.Quantity,
            unit_price = l.UnitPrice,
            discount_amount = l.Discount + Math.Round(p.DiscountByProduct.GetValueOrDefault(l.ProductId)),
            tax_rate = l.TaxRate
        }).ToList();
        // Quà tặng cũng trừ tồn, ghi với đơn giá 0.
        items.AddRange(p.Gifts.Where(g => !string.IsNullOrEmpty(g.ProductId) && g.Quantity > 0)
            .Select(g => new { product_id = g.ProductId, quantity = g.Quantity, unit_price = 0d, discount_amount = 0d, tax_rate = 0d }));
        // A walk-in customer is sent as an empty id and name. paid_amount is the entered amount,
        // which can exceed the total when change is due.
        var body = new
        {
            customer_id = _customer?.Id ?? "",
            customer_name = _customer?.Name ?? "",
            warehouse_id = _warehouse.Id,
            account_id = _account.Id,
            paid_amount = _paid,
            method = _method,
            note = "",
            items
        };

        // The cart, promotions, customer and paid fields are reset only after CreateSaleAsync
        // returns without throwing, so a failed save keeps the cart for another try.
        await RunAsync(async () =>
        {
            await Api.CreateSaleAsync(body);
            _cart.Clear(); _selectedPromoIds.Clear(); _customer = null; _paid = 0; _paidTouched = false;
        }, "Đã lưu hoá đơn bán hàng.", true);
    }

    /// <summary>In hoá đơn TẠM trước khi lưu — phát sinh ngay trên máy, không gọi server, không tồn tại trong sổ.</summary>
    private async Task PreviewBillAsync(double total)
    {
        // The bill is built only from local state, with a "TAM-" number made from the current
        // time.
        var promo = Promo();
        var bill = Session.NewBill("PHIẾU TÍNH TIỀN (TẠM)", "TAM-" + DateTime.Now.ToString("HHmmss"), DateTimeOffset.Now);
        bill.CustomerName = _customer?.Name ?? "Khách lẻ";
        bill.CustomerPhone = _customer?.Phone;
        bill.Method = _method;
        // Quà tặng in thẳng vào danh sách mặt hàng với số tiền 0 — đúng cách khách hàng cần nhìn thấy.
        bill.Lines = _cart.Select(l => new BillLine
        {
            Name = l.Name, Unit = l.Unit, Quantity = l.Quantity, UnitPrice = l.UnitPrice, LineTotal = l.LineTotal
        }).ToList();
        // Gift lines are appended with zero price and zero total, after the paid lines.
        bill.Lines.AddRange(promo.Gifts.Where(g => g.Quantity > 0).Select(g => new BillLine
        {
            Name = g.Name + " (khuyến mãi)", Quantity = g.Quantity, UnitPrice = 0, LineTotal = 0
        }));
        // The subtotal is summed from the line properties, the discount comes from the promotion
        // result, the tax is on each line after its promotion share, as in CartTotal, and the total
        // is the value passed in. Debt is floored at 0 in the same way as on screen.
        bill.Subtotal = _cart.Sum(l => l.LineSubtotal);
        bill.Discount = promo.TotalDiscount;
        bill.Tax = _cart.Sum(l => (l.LineSubtotal - promo.DiscountByProduct.GetValueOrDefault(l.ProductId)) * l.TaxRate / 100);
        bill.Total = total;
        bill.Paid = _paid;
        bill.Debt = Math.Max(0, total - _paid);
        bill.Note = "Phiếu tạm tính — chưa lưu vào sổ.";
        await ShowLocalBillAsync("Phiếu tính tiền (tạm)", bill);
    }

    /// <summary>
    /// Changes the alignment of the TextBlock passed in, then places it right of a muted label in a
    /// two-column grid.
    /// </summary>
    internal static Control TotalLine(string label, TextBlock amount)
    {
        amount.HorizontalAlignment = HorizontalAlignment.Right;
        amount.VerticalAlignment = VerticalAlignment.Center;
        var left = UI.Muted(label);
        left.VerticalAlignment = VerticalAlignment.Center;
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(left, 0); Grid.SetColumn(amount, 1);
        g.Children.Add(left); g.Children.Add(amount);
        return g;
    }

    /// <summary>
    /// A muted label sits on the left and a bold, right-aligned value on the right; color is
    /// optional and passed through to UI.Text.
    /// </summary>
    private static Control SummaryRow(string label, string value, Avalonia.Media.IBrush? color = null)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var l = UI.Muted(label);
        var r = UI.Text(value, 13, Avalonia.Media.FontWeight.Bold, color);
        r.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(l, 0); Grid.SetColumn(r, 1);
        g.Children.Add(l); g.Children.Add(r);
        return g;
    }
}
