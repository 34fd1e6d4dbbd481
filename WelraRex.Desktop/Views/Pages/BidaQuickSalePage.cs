/*
 * Builds a two-tab cashier page for retail sales. The first tab is a point-of-sale view: staff
 * filter products, click cards to build an in-memory cart, pick a receiving account and an
 * optional customer, then submit a cash sale. The second tab is a history table of past retail
 * sales, with order count, revenue and receipt printing. BuildPos and BuildHistory read _ref and
 * _sales directly, so they show whatever FetchAsync last loaded. The product grid, cart panel and
 * total text are kept as fields and redrawn from _cart and the filter strings, and every cart
 * change redraws both the cart and the grid so card highlights and totals stay in step.
 */
namespace WelraRex.Desktop.Views.Pages;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

/// <summary>B&#225;n l&#7867; nhanh: b&#225;n th&#7913;c &#259;n, n&#432;&#7899;c u&#7889;ng cho kh&#225;ch kh&#244;ng ch&#417;i.</summary>
public sealed class BidaQuickSalePage : PageBase
{
    protected override string PageTitle => "Bán lẻ nhanh";
    protected override string PageSubtitle => "Bán đồ ăn, thức uống cho khách không chơi bida";

    /// <summary>
    /// Starts empty, so the builders see empty lists until FetchAsync replaces it.
    /// </summary>
    private ReferenceData _ref = new();
    private List<BidaRetailSale> _sales = new();
    /// <summary>
    /// Mutated in place and never reassigned. Each line copies the product's price and stock at the
    /// moment it was first added.
    /// </summary>
    private readonly List<CartLine> _cart = new();
    /// <summary>
    /// An empty string means no filter. The category is matched exactly against CategoryName.
    /// </summary>
    private string _search = "";
    private string _category = "";
    /// <summary>
    /// These three are replaced inside BuildPos, and the render methods always write into the
    /// instance currently held.
    /// </summary>
    private WrapPanel _grid = new();
    private StackPanel _cartPanel = new();
    private TextBlock _totalText = new();

    public BidaQuickSalePage(SessionService s) : base(s) { }

    protected override Control[] HeaderActions() =>
        [GhostButton("Xoá giỏ", () => { _cart.Clear(); RenderCart(); RenderProducts(); }), RefreshButton()];

    protected override async Task FetchAsync(CancellationToken ct)
    {
        // Reference data is not guarded, so a failure here propagates to the caller. Sales go
        // through SafeList instead.
        _ref = await Api.ReferenceAsync(ct);
        _sales = await SafeList(() => Api.BidaRetailSalesAsync(ct));
    }

    /// <summary>
    /// Any exception becomes an empty list, so a failed history load shows the empty state instead
    /// of an error.
    /// </summary>
    private static async Task<List<T>> SafeList<T>(Func<Task<List<T>>> f)
    { try { return await f(); } catch { return new(); } }

    protected override Control Build()
    {
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Bán hàng", Content = BuildPos() });
        tabs.Items.Add(new TabItem { Header = "Lịch sử bán lẻ", Content = Scroll(BuildHistory()) });
        return tabs;
    }

    // ---------------------------------------------------------------- POS

    private Control BuildPos()
    {
        var search = SearchBox("Tìm sản phẩm…", v => { _search = v; RenderProducts(); });
        var cats = new List<string> { "Tất cả danh mục" };
        cats.AddRange(_ref.Categories.Select(c => c.Name));
        // The first entry is an "all" sentinel; choosing it, or a null selection, sets _category
        // to "" and clears the filter.
        var catCombo = Combo(cats, cats[0], width: 200, onChanged: v => { _category = v == cats[0] ? "" : v ?? ""; RenderProducts(); });

        _grid = CardGrid();
        RenderProducts();

        // Trái: tìm + lưới sản phẩm.
        var left = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        var searchBar = new Border
        {
            Padding = new Thickness(20, 12), Background = Surface,
            BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = Row(10, search, catCombo),
        };
        var gridScroll = new ScrollViewer
        {
            Content = new Border { Child = _grid, Padding = new Thickness(20) },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(searchBar, 0);
        Grid.SetRow(gridScroll, 1);
        left.Children.Add(searchBar);
        left.Children.Add(gridScroll);

        // Phải: giỏ hàng
        _cartPanel = Col(0);
        _totalText = Text("0 đ", 24, FontWeight.Black, Brand);

        // Prefers the account flagged IsDefault, then falls back to the first account. With no
        // accounts the selection is null, and checkout refuses to proceed.
        var accCombo = Combo(_ref.Accounts, _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault(), width: double.NaN);
        accCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        // A NaN width removes the fixed width, so the combo stretches to the footer's width.
        accCombo.Width = double.NaN;
        // The selection callback does nothing; checkout reads SelectedItem itself, and no
        // selection means a walk-in sale.
        var customerCombo = SearchPicker(_ref.Customers, null,
            c => c.Name, c => [c.Name, c.Phone, c.Email, c.Code],
            _ => { }, "Khách lẻ — gõ tên, SĐT hoặc email để tìm");
        // The controls are passed rather than their values, so checkout reads the selection
        // current at click time.
        var checkout = SuccessButton("Thu tiền mặt và lưu", () => CheckoutAsync(accCombo, customerCombo));
        checkout.HorizontalAlignment = HorizontalAlignment.Stretch;
        checkout.MinHeight = 46;
        checkout.FontSize = 14;

        var rightIn = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var cartHeader = new Border
        {
            Padding = new Thickness(16, 14), BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = Heading("Giỏ hàng"),
        };
        var cartScroll = new ScrollViewer { Content = _cartPanel, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var footer = new Border
        {
            Padding = new Thickness(16, 14), Background = UI.Canvas,
            BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Child = Col(10,
                Field("Khách hàng", customerCombo),
                Field("Tài khoản nhận tiền", accCombo),
                Divider(),
                Row(0, Muted("TỔNG TIỀN"), Spacer()),
                _totalText,
                checkout),
        };
        Grid.SetRow(cartHeader, 0);
        Grid.SetRow(cartScroll, 1);
        Grid.SetRow(footer, 2);
        rightIn.Children.Add(cartHeader); rightIn.Children.Add(cartScroll); rightIn.Children.Add(footer);

        // Must run after _cartPanel and _totalText are recreated above; otherwise the cart would
        // be drawn into the previous instances.
        RenderCart();

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,380") };
        Grid.SetColumn(left, 0);
        var right = new Border
        {
            Child = rightIn, Background = Surface,
            BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0),
        };
        Grid.SetColumn(right, 1);
        root.Children.Add(left);
        root.Children.Add(right);
        return root;
    }

    private void RenderProducts()
    {
        _grid.Children.Clear();
        // Keeps products in the chosen category whose name or SKU matches the search text, and
        // shows at most 200 cards.
        var products = _ref.Products
            .Where(p => (string.IsNullOrEmpty(_category) || p.CategoryName == _category)
                     && (Fmt.Match(p.Name, _search) || Fmt.Match(p.Sku, _search)))
            .Take(200).ToList();

        // With no matches, the grid shows only an empty-state placeholder.
        if (products.Count == 0) { _grid.Children.Add(Empty("Không tìm thấy sản phẩm", null, "search")); return; }

        foreach (var item in products)
        {
            // A product already in the cart is drawn as a selected card.
            var inCart = _cart.FirstOrDefault(c => c.ProductId == item.Id);
            const double cellPadding = 5;
            var thumb = RemoteImage.Thumb(item.ImageUrl, item.Name, width: 128, height: 76, corner: 9);
            var body = Col(cellPadding,
                thumb,
                new TextBlock { Text = item.Name, FontSize = 12.5, FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 2, LineHeight = 17, Height = 34 },
                Text(Fmt.Money(item.SalePrice), 13.5, FontWeight.Bold, Brand),
                Text("Tồn " + Fmt.Qty(item.StockOnHand), 10.5, FontWeight.Normal,
                    item.StockOnHand <= 0 ? Danger : InkFaint));
            var card = CardButton(body, () =>
            {
                // Looks the line up again at click time rather than reusing inCart, which was
                // captured when the card was drawn.
                var existing = _cart.FirstOrDefault(c => c.ProductId == item.Id);
                if (existing is null)
                {
                    // A first click adds a line with quantity 1, and later clicks increment it, so
                    // three clicks on one card give quantity 3.
                    _cart.Add(new CartLine
                    {
                        ProductId = item.Id, Name = item.Name, UnitPrice = item.SalePrice,
                        Quantity = 1, StockOnHand = item.StockOnHand,
                    });
                }
                else existing.Quantity += 1;
                RenderCart();
                RenderProducts();
            }, width: 150, selected: inCart is not null);
            _grid.Children.Add(card);
        }
    }

    private void RenderCart()
    {
        _cartPanel.Children.Clear();
        if (_cart.Count == 0)
        {
            _cartPanel.Children.Add(Empty("Giỏ hàng trống", "Chọn sản phẩm bên trái.", "cart"));
            _totalText.Text = "0 đ";
            return;
        }

        foreach (var l in _cart.ToList())
        {
            var qty = Text("× " + Fmt.Qty(l.Quantity), 12.5, FontWeight.Bold);
            // Quantity never drops below 1; at quantity 1 the minus button leaves it at 1, and
            // only the close button removes a line.
            var minus = Button("−", () => { l.Quantity = Math.Max(1, l.Quantity - 1); RenderCart(); RenderProducts(); }, "ghost", compact: true);
            var plus = Button("+", () => { l.Quantity += 1; RenderCart(); RenderProducts(); }, "ghost", compact: true);
            var remove = IconButton("close", () => { _cart.Remove(l); RenderCart(); RenderProducts(); }, "Xoá dòng này", Danger, 15);
            var lineTotal = Text(Fmt.Money(l.LineTotal), 12.5, FontWeight.Bold);
            lineTotal.HorizontalAlignment = HorizontalAlignment.Right;

            _cartPanel.Children.Add(new Border
            {
                Padding = new Thickness(14, 10), BorderBrush = LineSoft,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = Col(6,
                    Row(6, Text(l.Name, 12.5, FontWeight.SemiBold), Spacer(), remove),
                    Row(6, minus, qty, plus, Spacer(), lineTotal)),
            });
        }
        // Uses the same LineTotal sum that checkout sends as total_amount.
        _totalText.Text = Fmt.Money(_cart.Sum(l => l.LineTotal));
    }

    private async Task CheckoutAsync(ComboBox accCombo, AutoCompleteBox customerCombo)
    {
        // The guards run in order: empty cart first, then missing account. Each shows an error and
        // stops.
        if (_cart.Count == 0) { await Dialog.ErrorAsync(Owner, "Giỏ hàng đang trống."); return; }
        var acc = accCombo.SelectedItem as AccountItem;
        if (acc is null) { await Dialog.ErrorAsync(Owner, "Chưa có tài khoản nhận tiền."); return; }
        var customer = customerCombo.SelectedItem as CustomerItem;
        // Computed before confirmation and reused for both the prompt and the payload.
        var total = _cart.Sum(l => l.LineTotal);
        if (!await Dialog.ConfirmAsync(Owner, "Xác nhận bán lẻ",
                $"Thu {Fmt.Money(total)} tiền mặt cho {_cart.Count} mặt hàng?",
                "Thu tiền", "success")) return;

        await RunAsync(async () =>
        {
            // Every line is sent with zero discount and tax at its snapshot unit price. A walk-in
            // sale sends an empty customer_id.
            await Api.BidaConfirmCashRetailAsync(new
            {
                items = _cart.Select(l => new { product_id = l.ProductId, quantity = l.Quantity, unit_price = l.UnitPrice, discount_amount = 0.0, tax_rate = 0.0 }).ToList(),
                total_amount = total, discount_amount = 0.0, account_id = acc.Id, customer_id = customer?.Id ?? "",
            });
            // Reached only after the API call returns, so a failed submission leaves the cart
            // intact for another attempt.
            _cart.Clear();
        }, "Đã lưu đơn bán lẻ.", reload: true);
    }

    private async Task PrintRetailBillAsync(BidaRetailSale s)
    {
        // Any failure while fetching or showing the receipt is reported in an error dialog instead
        // of propagating.
        try
        {
            // The receipt body comes from the backend endpoint for this sale id and is passed on
            // as returned.
            var receipt = await Api.Client.GetRawAsync($"/api/v1/bida/retail-sales/{s.Id}/receipt");
            // Falls back to RefNumber when InvoiceNo is blank, and uses that value both in the
            // title and as the invoice label.
            var invoice = string.IsNullOrWhiteSpace(s.InvoiceNo) ? s.RefNumber : s.InvoiceNo;
            await ShowBackendBillAsync($"Hoá đơn bán lẻ {invoice}", receipt, invoice, s.TotalAmount, s.CreatedAt);
        }
        catch (Exception ex) { await Dialog.ErrorAsync(Owner, ex.Message); }
    }

    // ---------------------------------------------------------------- lịch sử

    private Control BuildHistory()
    {
        // With no sales, the empty state replaces both the stats and the table.
        if (_sales.Count == 0) return Empty("Chưa có đơn bán lẻ nào", null, "cart");
        // Each row carries its own print button, which captures that row's sale.
        var table = Table(_sales,
            Column("Mã đơn", nameof(BidaRetailSale.InvoiceNo), 150),
            TemplateColumn<BidaRetailSale>("Thời gian", s => Text(Fmt.DateTime(s.CreatedAt), 12), 150),
            Column("Khách hàng", nameof(BidaRetailSale.CustomerName)),
            MoneyColumn<BidaRetailSale>("Tổng tiền", s => s.TotalAmount, 140, Brand),
            TemplateColumn<BidaRetailSale>("Hình thức", s => Text(Fmt.MethodLabel(s.PaymentMethod), 12), 140),
            TemplateColumn<BidaRetailSale>("Trạng thái", s => StatusBadge(s.Status), 130),
            TemplateColumn<BidaRetailSale>("", s => Button("In bill", () => PrintRetailBillAsync(s), "link", compact: true), 90));
        table.MinHeight = 420;
        // Count and revenue cover every loaded sale, whatever its status.
        var stats = Row(20,
            StatTile("Số đơn", Fmt.Number(_sales.Count)),
            StatTile("Doanh thu bán lẻ", Fmt.Money(_sales.Sum(s => s.TotalAmount)), accent: Brand));
        return Col(16, stats, table);
    }
}
