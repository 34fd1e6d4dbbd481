/*
 * Sells drugs over the counter. The page loads the drug list, reference data and promotion rules,
 * then shows a filterable tile grid on the left and an editable cart on the right. Tapping a tile
 * adds or increments a cart line, and every cart edit rebuilds both panels so totals and tile
 * highlights stay in step. Promotions are recomputed on demand from a per-drug, base-unit view of
 * the cart plus the cashier's chosen promo ids, and that discount feeds the cart total, the bill
 * preview and the checkout payload. Checkout collects prescription, discount and payment details,
 * validates them, posts the sale, then clears state and reloads.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>The drug counter (Sales · Pharmacy Point of Sale). A product tap
/// sells the base unit; the cart lets you switch to another packaging unit,
/// records prescription info, and collects payment.</summary>

public sealed class PharmacyPosPage : PageBase
{
    /// <summary>
    /// When true, only drugs flagged IsRx are shown in the grid; toggled by the checkbox in Build.
    /// </summary>
    bool _rxOnly;
    List<DrugListItem> _drugs = new();
    PharmacyReference _ref = new();
    /// <summary>
    /// One line per drug id, because AddToCart increments an existing line rather than adding a
    /// second one; the line's unit can later be switched in the cart.
    /// </summary>
    readonly List<DrugCartLine> _cart = new();
    string _search = "";
    /// <summary>
    /// The render methods write into whatever instances these fields hold. Build and BuildCart
    /// replace them, and the initial empty instances only keep early render calls from hitting
    /// null.
    /// </summary>
    WrapPanel _grid = new();
    StackPanel _cartPanel = new();
    TextBlock _totalText = new();
    TextBlock _promoText = new();
    List<PromotionRule> _promotions = new();
    /// <summary>The promo programs the cashier manually attached to this sale (persists across renders).</summary>
    readonly HashSet<string> _selectedPromoIds = new();

    /// <param name="s">The active session.</param>
    public PharmacyPosPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Bán thuốc";

    protected override string PageSubtitle => "POS bán lẻ, tách vỉ / viên, xuất lô theo hạn dùng gần nhất";


    /// <summary>
    /// Empties the cart and re-renders both panels so tile highlights clear; the selected promo ids
    /// are left as they are.
    /// </summary>
    protected override Control[] HeaderActions() => new Control[] { GhostButton("Xoá đơn", () => { _cart.Clear(); RenderCart(); RenderDrugs(); }), RefreshButton() };


    /// <summary>
    /// Drug and reference loading failures propagate to the caller. A promotions failure is
    /// swallowed instead, so the page still works with no promotions.
    /// </summary>
    protected override async Task FetchAsync(CancellationToken ct)
    {
        _drugs = await Api.PDrugsAsync("", ct);
        _ref = await Api.PReferenceAsync(ct);
        try { _promotions = await Api.PromotionsAsync(ct); }
        catch { _promotions = new List<PromotionRule>(); }
    }

    /// <summary>
    /// Groups cart lines by drug id and gives each group its quantity in base units (Quantity ×
    /// UnitFactor) and an average base-unit price (summed LineTotal ÷ base quantity). Example: 2
    /// boxes of factor 10 with LineTotal 100,000 plus 5 tablets of factor 1 with LineTotal 30,000
    /// give base quantity 25 and price 130,000 / 25 = 5,200. A zero base quantity yields price 0
    /// instead of dividing by zero.
    /// </summary>
    List<PromoCartLine> PromoCart() =>
        _cart.GroupBy(l => l.Drug.Id).Select(g => new PromoCartLine(g.Key, g.First().Drug.Name,
            g.Sum(l => l.Quantity * UnitFactor(l)),
            g.Sum(l => l.Quantity * UnitFactor(l)) > 0 ? g.Sum(l => l.LineTotal) / g.Sum(l => l.Quantity * UnitFactor(l)) : 0)).ToList();

    /// <summary>Conversion of the cart line's unit into the drug's base unit (so %-volume promos count the box, not the tablets).</summary>

    static double UnitFactor(DrugCartLine line)
    {
        // Matches the unit by exact name; an unknown unit or a non-positive factor counts as 1, so
        // the line is treated as already being in base units.
        var unit = line.Drug.Units.FirstOrDefault(x => x.UnitName == line.UnitName);
        return unit is { Factor: > 0 } ? unit.Factor : 1;
    }

    /// <summary>
    /// Recomputed from the current cart and selection on every call; nothing is cached, so each
    /// caller always sees the latest basket.
    /// </summary>
    PromoResult Promo() => Promotions.Compute(_promotions, _selectedPromoIds, PromoCart());

    /// <summary>
    /// Builds a provisional bill for display only; nothing is posted. It reflects promotions but
    /// not the extra discount typed in the checkout dialog, and it marks the bill as fully paid.
    /// </summary>
    async Task PreviewBillAsync(CustomerItem? customer)
    {
        var promo = Promo();
        var subtotal = _cart.Sum(l => l.LineTotal);
        // The temporary bill number is a fixed prefix plus the current time as HHmmss.
        var bill = Session.NewBill("PHIẾU TÍNH TIỀN (TẠM)", "TAM-" + DateTime.Now.ToString("HHmmss"), DateTimeOffset.Now);
        bill.CustomerName = customer?.Name ?? "Khách lẻ";
        bill.CustomerPhone = customer?.Phone;
        bill.Lines = _cart.Select(l => new BillLine
        {
            Name = l.Drug.Name + (string.IsNullOrEmpty(l.Dosage) ? "" : " (" + l.Dosage + ")"),
            Unit = l.UnitName, Quantity = l.Quantity, UnitPrice = l.UnitPrice, LineTotal = l.LineTotal
        }).ToList();
        // Promotion gifts with a positive quantity are appended as zero-priced lines so they
        // appear on the bill without changing its amount.
        bill.Lines.AddRange(promo.Gifts.Where(g => g.Quantity > 0).Select(g =>
            new BillLine { Name = g.Name + " (khuyến mãi)", Quantity = g.Quantity, UnitPrice = 0, LineTotal = 0 }));
        bill.Subtotal = subtotal;
        bill.Discount = promo.TotalDiscount;
        // Clamped at zero so a discount larger than the subtotal never produces a negative total.
        bill.Total = Math.Max(0, subtotal - promo.TotalDiscount);
        bill.Paid = bill.Total;
        bill.Note = "Phiếu tạm tính — chưa xuất kho.";
        await ShowLocalBillAsync("Phiếu tính tiền (tạm)", bill);
    }

    /// <summary>Shows the eligible promos for the current basket and toggles which of them the cashier attaches to this sale.</summary>

    async Task PickPromotionsAsync()
    {
        // Eligibility is judged from cart contents, so an empty cart is rejected before any rule
        // is checked.
        if (_cart.Count == 0) { await Dialog.ErrorAsync(Owner, "Thêm thuốc vào đơn trước khi chọn khuyến mãi."); return; }
        var lines = PromoCart();
        var eligible = Promotions.Eligible(_promotions, lines);
        if (eligible.Count == 0)
        {
            // Distinguishes "no promotions defined at all" from "none qualify for this basket" so
            // the cashier knows whether to go to settings.
            await Dialog.ErrorAsync(Owner, _promotions.Count == 0
                ? "Chưa khai báo chương trình khuyến mãi nào. Vào Thiết lập để tạo."
                : "Không có khuyến mãi nào đủ điều kiện với đơn thuốc hiện tại.");
            return;
        }
        var boxes = new List<(CheckBox Box, PromotionRule Rule)>();
        var list = Col(0);
        foreach (var rule in eligible)
        {
            // Pre-checked from the current selection so reopening the chooser shows what is
            // already applied.
            var box = new CheckBox { IsChecked = _selectedPromoIds.Contains(rule.Id), VerticalAlignment = VerticalAlignment.Top };
            boxes.Add((box, rule));
            var header = Row(8, Text(rule.Name, 12.5, FontWeight.SemiBold), rule.ForAllProducts ? Badge("Tất cả SP", BrandSoft, Brand) : new Panel());
            var info = Col(2, header, Faint(rule.Detail)); info.Margin = new Avalonia.Thickness(10, 0, 0, 0);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(box, 0); Grid.SetColumn(info, 1);
            grid.Children.Add(box); grid.Children.Add(info);
            list.Children.Add(new Border { Child = grid, Padding = new Avalonia.Thickness(0, 9), BorderBrush = LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) });
        }
        // Cancelling returns before the selection is touched, keeping the previous choice intact.
        if (!await Dialog.FormAsync(Owner, "Chọn khuyến mãi", Col(12, Muted("Chỉ hiện chương trình đủ điều kiện với đơn thuốc hiện tại."), list), "Áp dụng", 520))
            return;
        // The selection is replaced wholesale by the checked eligible rules, so a previously
        // selected promo that is no longer eligible is dropped on Apply.
        _selectedPromoIds.Clear();
        foreach (var (box, rule) in boxes)
            if (box.IsChecked == true) _selectedPromoIds.Add(rule.Id);
        RenderCart();
        Notify(_selectedPromoIds.Count > 0 ? $"Đã áp dụng {_selectedPromoIds.Count} khuyến mãi." : "Đã bỏ toàn bộ khuyến mãi.");
    }

    protected override Control Build()
    {
        // Each change to the search text stores it and re-filters the grid immediately.
        var search = SearchBox("Tìm theo tên thuốc, hoạt chất hoặc mã vạch…", v => { _search = v; RenderDrugs(); }, 360);
        var rxChk = new CheckBox { Content = "Chỉ thuốc kê đơn", IsChecked = _rxOnly };
        rxChk.IsCheckedChanged += (_, _) => { _rxOnly = rxChk.IsChecked == true; RenderDrugs(); };
        // A fresh grid must exist before RenderDrugs fills it.
        _grid = CardGrid(12);
        RenderDrugs();

        var left = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                new Border {
                    Padding = new Avalonia.Thickness(20, 12), Background = Surface,
                    BorderBrush = Line, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                    Child = Row(12, search, rxChk)
                }.Apply(b => Grid.SetRow(b, 0)),
                new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = new Border { Child = _grid, Padding = new Avalonia.Thickness(20) } }.Apply(b => Grid.SetRow(b, 1))
            }
        };

        var right = BuildCart();
        // The cart column is a fixed 420 wide; the drug area takes the remaining width.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,420"), Children = { left.Apply(c => Grid.SetColumn(c, 0)), right.Apply(c => Grid.SetColumn(c, 1)) } };
    }

    /// <summary>
    /// Rebuilds every tile from _drugs using the Rx filter and search text; called after any cart
    /// change so the in-cart highlight stays current.
    /// </summary>
    void RenderDrugs()
    {
        _grid.Children.Clear();
        // A drug is shown if its name, generic name or barcode matches the search; the list is
        // capped at 200 tiles.
        var list = _drugs.Where(d => !_rxOnly || d.IsRx)
            .Where(d => Fmt.Match(d.Name, _search) || Fmt.Match(d.DrugInfo.GenericName, _search) || Fmt.Match(d.Barcode, _search))
            .Take(200).ToList();
        if (list.Count == 0) { _grid.Children.Add(Empty("Không tìm thấy thuốc", "Thử tên khác hoặc quét mã vạch.", "search")); return; }

        foreach (var drug in list)
        {
            var inCart = _cart.Any(c => c.Drug.Id == drug.Id);
            // Days left are compared with the configured threshold, so already-expired stock
            // (negative days) is flagged too. Example: threshold 90 and expiry in 30 days gives 30
            // ≤ 90, so the badge is shown.
            var soon = drug.NearestExpiry is { } exp && (exp - DateTimeOffset.Now).TotalDays <= _ref.Settings.NearExpiryDays;
            // Strength is preferred as the subtitle; the generic name is used only when strength
            // is blank.
            var sub = string.IsNullOrWhiteSpace(drug.DrugInfo.Strength)
                ? drug.DrugInfo.GenericName : drug.DrugInfo.Strength;
            var tile = Col(5,
                    RemoteImage.Thumb(drug.ImageUrl, drug.Name, 150, 84, 9),
                    Row(5, drug.IsRx ? Badge("Kê đơn", DangerSoft, Danger) : Badge("OTC", SuccessSoft, Success),
                        soon ? Badge("Cận date", WarningSoft, Warning) : new Panel()),
                    new TextBlock { Text = drug.Name, FontSize = 12.5, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2, LineHeight = 17, Height = 34 },
                    !string.IsNullOrWhiteSpace(sub) ? Text(sub, 10.5, color: InkMuted) : new Panel { Height = 0 },
                    Text(Fmt.Money(drug.SalePrice), 13.5, FontWeight.Bold, Brand),
                    Text($"Tồn {Fmt.Qty(drug.StockOnHand)} · {drug.BatchCount} lô", 10.5,
                        color: drug.StockOnHand <= 0 ? Danger : InkFaint));
            // Tiles for drugs already in the cart are highlighted; a click adds one more.
            _grid.Children.Add(CardButton(tile, () => AddToCart(drug), 172, selected: inCart, padding: 11));
        }
    }

    /// <summary>
    /// Lines are matched by drug id only, so a repeat tap adds 1 in whatever unit the existing line
    /// currently uses.
    /// </summary>
    void AddToCart(DrugListItem d)
    {
        var existing = _cart.FirstOrDefault(c => c.Drug.Id == d.Id);
        if (existing == null)
        {
            // A new line starts in the base unit, or the first unit if none is marked base. It
            // takes that unit's price when positive and the drug's SalePrice otherwise, and its
            // unit name is empty when the drug has no units.
            var unit = d.Units.FirstOrDefault(u => u.IsBase) ?? d.Units.FirstOrDefault();
            _cart.Add(new DrugCartLine
            {
                Drug = d, UnitName = unit?.UnitName ?? "",
                UnitPrice = unit is { SalePrice: > 0 } ? unit.SalePrice : d.SalePrice, Quantity = 1
            });
        }
        else existing.Quantity += 1;
        // Both panels refresh: the cart for the new line and total, the grid for the highlight.
        RenderCart();
        RenderDrugs();
    }

    Control BuildCart()
    {
        _cartPanel = Col(0);
        _totalText = Text("0 đ", 24, FontWeight.Black, Brand);
        _promoText = Wrap("", 12, Success); _promoText.IsVisible = false;
        var promoBtn = PromoButton();
        promoBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The selection-changed handler does nothing; the chosen customer is read from the picker
        // only at checkout.
        var customerCombo = SearchPicker(_ref.Customers, null, c => c.Name,
            c => new[] { c.Name, c.Phone, c.Email, c.Code }, _ => { }, "Khách lẻ — gõ tên, SĐT hoặc email để tìm");
        // Defaults to the warehouse marked default, or the first one if none is.
        var whCombo = Combo(_ref.Warehouses,
            _ref.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _ref.Warehouses.FirstOrDefault(), width: double.NaN);
        whCombo.HorizontalAlignment = HorizontalAlignment.Stretch; whCombo.Width = double.NaN;
        var accCombo = Combo(_ref.Accounts,
            _ref.Accounts.FirstOrDefault(a => a.IsDefault) ?? _ref.Accounts.FirstOrDefault(), width: double.NaN);
        accCombo.HorizontalAlignment = HorizontalAlignment.Stretch; accCombo.Width = double.NaN;
        var methodCombo = Combo(new[] { "Tiền mặt", "Chuyển khoản" }, "Tiền mặt", width: double.NaN);
        methodCombo.HorizontalAlignment = HorizontalAlignment.Stretch; methodCombo.Width = double.NaN;

        // The combos are passed by reference, so checkout reads whatever is selected at the moment
        // the button is pressed.
        var pay = SuccessButton("Thanh toán và xuất thuốc", () => CheckoutAsync(customerCombo, whCombo, accCombo, methodCombo));
        pay.HorizontalAlignment = HorizontalAlignment.Stretch; pay.MinHeight = 46; pay.FontSize = 14;

        // The trailing Apply runs RenderCart once after _cartPanel, _totalText and _promoText have
        // been assigned, so the cart shows its current contents immediately.
        return new Border
        {
            Background = Surface, BorderBrush = Line, BorderThickness = new Avalonia.Thickness(1, 0, 0, 0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Border { Padding = new Avalonia.Thickness(16, 14), BorderBrush = Line, BorderThickness = new Avalonia.Thickness(0,0,0,1),
                        Child = Col(10, Heading("Đơn thuốc"), Field("Khách hàng", customerCombo)) }
                        .Apply(c => Grid.SetRow(c, 0)),
                    new ScrollViewer { Content = _cartPanel, MinHeight = 150, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
                        .Apply(c => Grid.SetRow(c, 1)),
                    new Border { Padding = new Avalonia.Thickness(16, 14), Background = UI.Canvas, BorderBrush = Line, BorderThickness = new Avalonia.Thickness(0,1,0,0),
                        Child = Col(10,
                            FormRow(Field("Kho xuất", whCombo), Field("Tài khoản thu", accCombo)),
                            Field("Hình thức", methodCombo),
                            promoBtn, _promoText,
                            Divider(), SalesPosPage.TotalLine("TỔNG TIỀN", _totalText),
                            pay) }
                        .Apply(c => Grid.SetRow(c, 2))
                }
            }
        }.Apply(b => RenderCart());
    }

    /// <summary>Builds the cart's "Khuyến mãi" button, which opens the chooser for manually applied promo programs.</summary>
    Button PromoButton()
    {
        // The button is created with empty text and given this icon-and-label row as its content
        // afterwards.
        var content = Row(7, Icons.Get("gift", 16, Brand), Text("Khuyến mãi", 12.5, FontWeight.SemiBold)).Apply(r => r.HorizontalAlignment = HorizontalAlignment.Center);
        return Button("", () => PickPromotionsAsync(), "ghost", true).Apply(b =>
        {
            b.Content = content;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            b.MinHeight = 38;
        });
    }


    /// <summary>
    /// Rebuilds every cart row from scratch. Each editor writes back into its line and triggers a
    /// full re-render, which recomputes line totals, the promotion summary and the grand total.
    /// </summary>
    void RenderCart()
    {
        _cartPanel.Children.Clear();
        // An empty cart shows a placeholder and zero total and hides the promotion summary, then
        // returns before any promotion work.
        if (_cart.Count == 0)
        {
            _cartPanel.Children.Add(Empty("Chưa chọn thuốc", "Bấm vào thuốc bên trái để thêm vào đơn.", "pill"));
            _totalText.Text = "0 đ";
            _promoText.IsVisible = false;
            return;
        }

        foreach (var l in _cart.ToList())
        {
            // When the drug has no units, the line's own unit name is the only choice.
            var units = l.Drug.Units.Count > 0 ? l.Drug.Units.Select(u => u.UnitName).ToList() : new List<string> { l.UnitName };
            // If the line's unit is not among the drug's units, the first one is preselected.
            var unitCombo = Combo(units, units.Contains(l.UnitName) ? l.UnitName : units[0], 100, v =>
            {
                l.UnitName = v ?? "";
                var unit = l.Drug.Units.FirstOrDefault(x => x.UnitName == l.UnitName);
                // Quantity is not converted when the unit changes. If the new unit has no positive
                // price, the previous price is kept.
                if (unit is { SalePrice: > 0 }) l.UnitPrice = unit.SalePrice;      // each packaging level has its own price
                RenderCart();
            });
            unitCombo.MinHeight = 30;
            var qty = MoneyBox(l.Quantity, 70); qty.MinHeight = 30;
            // Quantity is committed on focus loss and never goes below 1; typing 0 becomes 1.
            qty.LostFocus += (_, _) => { l.Quantity = Math.Max(1, ParseMoney(qty.Text)); RenderCart(); };
            var price = MoneyBox(l.UnitPrice, 110); price.MinHeight = 30;
            // Price is committed on focus loss without a lower bound.
            price.LostFocus += (_, _) => { l.UnitPrice = ParseMoney(price.Text); RenderCart(); };
            var dosage = Input("Liều dùng: 1 viên × 2 lần/ngày", l.Dosage);
            dosage.MinHeight = 30;
            // Dosage only updates the line; no re-render is needed because no total depends on it.
            dosage.LostFocus += (_, _) => l.Dosage = dosage.Text ?? "";
            // Removing a line also refreshes the grid so the drug's tile loses its highlight.
            var remove = IconButton("close", () => { _cart.Remove(l); RenderCart(); RenderDrugs(); }, "Xoá dòng này", Danger, 15);

            _cartPanel.Children.Add(new Border
            {
                Padding = new Avalonia.Thickness(14, 10),
                BorderBrush = LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                Child = Col(6,
                    Row(6, Text(l.Drug.Name, 12.5, FontWeight.SemiBold), Spacer(), remove),
                    Row(5, qty, unitCombo, Muted("×"), price, Spacer(),
                        Text(Fmt.Money(l.LineTotal), 12.5, FontWeight.Bold).Apply(t => t.HorizontalAlignment = HorizontalAlignment.Right)),
                    dosage)
            });
        }

        var promo = Promo();
        var subtotal = _cart.Sum(l => l.LineTotal);
        // Displayed total is the subtotal minus promotion discount, clamped at zero.
        _totalText.Text = Fmt.Money(Math.Max(0, subtotal - promo.TotalDiscount));
        if (promo.IsEmpty)
        {
            // Selected promos that no longer qualify produce no discount; this muted message tells
            // the cashier why.
            _promoText.Text = _selectedPromoIds.Count > 0 ? "Khuyến mãi đã chọn chưa đủ điều kiện với đơn thuốc." : "";
            _promoText.Foreground = InkMuted;
        }
        else
        {
            var bonusParts = new List<string>();
            if (promo.TotalDiscount > 0) bonusParts.Add($"giảm {Fmt.Money(promo.TotalDiscount)}");
            // Each gift with a positive quantity is listed after the discount, joined with " · ".
            foreach (var g in promo.Gifts.Where(g => g.Quantity > 0)) bonusParts.Add($"tặng {Fmt.Qty(g.Quantity)} {g.Name}");
            _promoText.Text = string.Join(" · ", bonusParts);
            _promoText.Foreground = Success;
        }
        // The summary line is hidden whenever there is nothing to say.
        _promoText.IsVisible = !string.IsNullOrEmpty(_promoText.Text);
    }

    /// <summary>
    /// Runs the checkout dialog. The base total here already includes promotions, and the dialog
    /// adds a manual discount and the amount received on top of it.
    /// </summary>
    async Task CheckoutAsync(AutoCompleteBox customerCombo, ComboBox whCombo, ComboBox accCombo, ComboBox methodCombo)
    {
        if (_cart.Count == 0) { await Dialog.ErrorAsync(Owner, "Đơn thuốc đang trống."); return; }
        // A warehouse is required; the customer and account may be absent.
        if (whCombo.SelectedItem is not WarehouseItem wh) { await Dialog.ErrorAsync(Owner, "Chưa chọn kho xuất."); return; }
        var customer = customerCombo.SelectedItem as CustomerItem;
        var promo = Promo();
        var subtotal = _cart.Sum(l => l.LineTotal);
        var total = Math.Max(0, subtotal - promo.TotalDiscount);
        // Any prescription drug in the cart makes the prescription section appear; it is labelled
        // required when the setting also asks for the patient's details, as the check below does.
        var hasRx = _cart.Any(l => l.Drug.IsRx);

        // Patient name and phone are prefilled from the selected customer when there is one.
        var rxNo = Input("Số đơn thuốc", ""); var patient = Input("Họ tên bệnh nhân", customer?.Name ?? "");
        var patientPhone = Input("Điện thoại", customer?.Phone ?? "");
        var diagnosis = Input("Chẩn đoán", ""); var doctor = Input("Bác sĩ kê đơn", ""); var clinic = Input("Cơ sở khám bệnh", "");

        // The section is also shown for all-OTC carts when the setting asks for prescription info,
        // labelled optional.
        var note = (hasRx || _ref.Settings.RequirePrescriptionInfo ? Col(10,
            Heading("Thông tin đơn kê" + (hasRx && _ref.Settings.RequirePrescriptionInfo ? " (bắt buộc)" : " (tuỳ chọn)")),
            FormRow(Field("Số đơn", rxNo), Field("Bệnh nhân", patient)),
            FormRow(Field("Điện thoại", patientPhone), Field("Chẩn đoán", diagnosis)),
            FormRow(Field("Bác sĩ", doctor), Field("Cơ sở khám", clinic))) : (Control)new Panel());

        // Line summary so the cashier can see exactly what is owed/exported before charging.
        var preview = Col(2);
        foreach (var l in _cart)
            preview.Children.Add(Faint($"• {l.Drug.Name} — {Fmt.Qty(l.Quantity)} {l.UnitName} × {Fmt.Money(l.UnitPrice)}" +
                (string.IsNullOrEmpty(l.Dosage) ? "" : " · " + l.Dosage)));

        // The manual discount starts at 0 and the amount received starts at the full total.
        var discount = MoneyBox(0, 150);
        var paid = MoneyBox(total, 180);
        var totalText = Text(Fmt.Money(total), 22, FontWeight.Black, Brand);
        var debtText = Muted("");
        // Recomputes the payable amount and the debt or change message, with 0.5 of tolerance.
        // Example: total 120,000, discount 20,000, received 90,000 gives due 10,000: a warning for
        // a walk-in, or debt for a known customer. Received 100,500 gives change 500.
        void UpdateTotal()
        {
            var payable = Math.Max(0, total - ParseMoney(discount.Text));
            totalText.Text = Fmt.Money(payable);
            var received = ParseMoney(paid.Text);
            var due = payable - received;
            if (due > 0.5)
            {
                debtText.Text = customer == null
                    ? "⚠ Còn thiếu " + Fmt.Money(due) + " — khách lẻ phải trả đủ."
                    : "Ghi nợ " + Fmt.Money(due) + " vào công nợ khách.";
                debtText.Foreground = customer == null ? Danger : Warning;
            }
            else
            {
                debtText.Text = due < -0.5 ? "Tiền thối: " + Fmt.Money(-due) : "Thu đủ.";
                debtText.Foreground = Success;
            }
        }
        discount.TextChanged += (_, _) => UpdateTotal();
        paid.TextChanged += (_, _) => UpdateTotal();
        // Run once so the labels are correct before the first edit.
        UpdateTotal();

        var panel = Col(12,
            Heading($"{_cart.Count} khoản thuốc"), preview, Divider(),
            note,
            hasRx || _ref.Settings.RequirePrescriptionInfo ? Divider() : new Panel(),
            FormRow(Field("Giảm giá", discount), Field("Khách trả", paid)),
            Row(10, Muted("TỔNG THANH TOÁN"), Spacer(), totalText),
            debtText);

        // For a bank transfer, surface the payment QR so the counter can show it while the patient transfers.
        if (Fmt.MethodCode(methodCombo.SelectedItem as string) == "bank_transfer")
        {
            // The QR is only added when bank transfer is selected as the dialog opens, and its
            // amount is the total before any manual discount.
            var qr = TransferQrBlock(total, "NT " + DateTime.Now.ToString("HHmmss"));
            // A null block means no receiving account is configured, so a hint is shown instead.
            panel.Children.Add(qr ?? Faint("Chưa khai báo tài khoản nhận tiền — vào Thiết lập để sinh mã QR chuyển khoản."));
        }

        // Lets the customer preview the invoice before charging.
        var preBill = Button("In hoá đơn cho khách xem", () => PreviewBillAsync(customer), "ghost", true);
        // Previewing the bill does not close the dialog.
        preBill.HorizontalAlignment = HorizontalAlignment.Stretch;
        panel.Children.Add(preBill);

        // The callback validates and posts the sale. It returns null once the sale is posted or an
        // error message otherwise, and a false result from the dialog skips the cleanup below.
        if (!await Dialog.FormAsync(Owner, "Thanh toán đơn thuốc", panel, "Hoàn tất và xuất thuốc", 640,
            async () =>
            {
                var discountValue = ParseMoney(discount.Text);
                var payable = Math.Max(0, total - discountValue);
                var paidValue = ParseMoney(paid.Text);
                // A walk-in customer must pay in full (within 0.5); a known customer may underpay,
                // leaving the remainder as debt.
                if (paidValue < payable - 0.5 && customer == null)
                    return "Khách lẻ phải thanh toán đủ. Chọn khách có hồ sơ nếu muốn ghi nợ.";
                // Patient name is enforced only when the cart has an Rx drug and the setting also
                // requires prescription info.
                if (hasRx && _ref.Settings.RequirePrescriptionInfo && string.IsNullOrWhiteSpace(patient.Text))
                    return "Đơn có thuốc kê đơn — bắt buộc nhập họ tên bệnh nhân.";

                object? prescription = null;
                // Prescription details are sent only when a patient name or prescription number
                // was entered; otherwise the field stays null.
                if (!string.IsNullOrWhiteSpace(patient.Text) || !string.IsNullOrWhiteSpace(rxNo.Text))
                    prescription = new
                    { prescription_no = (rxNo.Text ?? "").Trim(), patient_name = (patient.Text ?? "").Trim(),
                      patient_phone = (patientPhone.Text ?? "").Trim(), diagnosis = (diagnosis.Text ?? "").Trim(),
                      doctor_name = (doctor.Text ?? "").Trim(), clinic_name = (clinic.Text ?? "").Trim() };

                // The manual and promotion discounts are combined into one order-level discount,
                // and each line's own discount and tax are sent as 0. Gifts are sent as zero-priced
                // lines in the drug's base unit, so that they leave stock as in the retail POS.
                // paid_amount may be below the payable amount, which leaves the difference as
                // customer debt.
                var payload = new
                {
                    customer_id = customer?.Id ?? "", customer_name = customer?.Name ?? "",
                    warehouse_id = wh.Id, account_id = (accCombo.SelectedItem as AccountItem)?.Id ?? "",
                    paid_amount = paidValue,
                    discount_amount = discountValue + promo.TotalDiscount, method = Fmt.MethodCode(methodCombo.SelectedItem as string),
                    note = "", lines = _cart.Select(l => new { product_id = l.Drug.Id, unit_name = l.UnitName,
                        quantity = l.Quantity, unit_price = l.UnitPrice, discount_amount = 0.0, tax_rate = 0.0,
                        dosage = l.Dosage, usage_note = "" }).Concat(promo.Gifts.Where(g => !string.IsNullOrEmpty(g.ProductId) && g.Quantity > 0)
                        .Select(g => new { product_id = g.ProductId, unit_name = _drugs.FirstOrDefault(d => d.Id == g.ProductId)?.Units.FirstOrDefault(u => u.IsBase)?.UnitName ?? "",
                            quantity = g.Quantity, unit_price = 0.0, discount_amount = 0.0, tax_rate = 0.0, dosage = "", usage_note = "" })).ToList(),
                    prescription,
                    redeem_points = 0.0
                };
                // API errors become the dialog's error message; any other exception propagates.
                try { await Api.PCreateSaleAsync(payload); return null; }
                catch (WelraRex.Core.Api.ApiException ex) { return ex.Message; }
            }))
            return;

        // Runs only after a successful sale. The cart and promo selection are cleared before the
        // forced reload so the rebuilt page starts empty.
        _cart.Clear(); _selectedPromoIds.Clear();
        await RefreshAsync(true);
        Notify("Đã xuất thuốc và ghi nhận hoá đơn.");
    }
}
