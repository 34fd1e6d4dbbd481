/*
 * Manages menu categories and dishes. FetchAsync loads all categories and all items. Build lays
 * out the search box, category filter, category badges and summary tiles once. Typing or choosing
 * a category only re-runs Rebuild, which filters the cached items into Host without refetching.
 * Add and edit dialogs check input inside their save callback and refresh from the server after a
 * save. The availability toggle resends the item's fields with the flag flipped.
 */
using Avalonia;
using Avalonia.Controls;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using Dock = Avalonia.Controls.Dock;
using MenuItem = WelraRex.Core.Models.MenuItem;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Thực đơn: danh mục + món, giá bán, tình trạng phục vụ.</summary>
public sealed class RestaurantMenuPage : PageBase
{
    private List<MenuCategory> _categories = [];
    private List<MenuItem> _items = [];
    /// <summary>
    /// An empty string means no filter. Both values are used only by Rebuild.
    /// </summary>
    private string _search = "", _category = "";

    public RestaurantMenuPage(SessionService s) : base(s) { }
    protected override string PageTitle => "Thực đơn";
    protected override string PageSubtitle => "Danh mục, món ăn, giá bán và tình trạng phục vụ";
    protected override Control[] HeaderActions() =>
    [
        UI.ButtonIf(Session.CanManage, "+ Danh mục", () => AddCategoryAsync(), "ghost"),
        UI.ButtonIf(Session.CanManage, "+ Thêm món", () => EditItemAsync(null), "primary"),
        RefreshButton()
    ];

    protected override async Task FetchAsync(CancellationToken ct)
    {
        _categories = await Api.RMenuCategoriesAsync(ct);
        // An empty query loads every item; search and category filtering happen locally in
        // Rebuild.
        _items = await Api.RMenuItemsAsync("", ct);
    }

    protected override Control Build()
    {
        // Every text change stores the term and rebuilds the table from cached data, with no
        // network call.
        var searchBox = UI.SearchBox("Tìm món…", v => { _search = v; Rebuild(); }, 280);

        var cats = new List<string> { "Tất cả danh mục" };
        cats.AddRange(_categories.Select(c => c.Name));
        // The first entry ("all categories") and a null selection both map to an empty filter.
        // Other choices filter by category name, not id, so categories sharing a name are shown
        // together.
        var catBox = UI.Combo(cats, cats[0], 220, v => { _category = v == cats[0] ? "" : v ?? ""; Rebuild(); });

        // Each badge shows the category's icon, name and item count. The delete button next to it
        // depends on Session.CanManage.
        var tagRow = UI.CardGrid(8);
        foreach (var cat in _categories)
            tagRow.Children.Add(UI.Row(4,
                UI.Badge($"{cat.Icon} {cat.Name} ({cat.ItemCount})", UI.BrandSoft, UI.Brand),
                UI.IconButtonIf(Session.CanManage, "close", () => DeleteCategoryAsync(cat), "Xoá danh mục", UI.Danger)));

        // The counters and average price cover all loaded items, not just the filtered ones. The
        // average is guarded because Average throws on an empty list.
        var summary = UI.Row(20,
            UI.StatTile("Số món", Fmt.Number(_items.Count)),
            UI.StatTile("Đang phục vụ", Fmt.Number(_items.Count(i => i.IsAvailable)), null, UI.Success),
            UI.StatTile("Tạm hết", Fmt.Number(_items.Count(i => !i.IsAvailable)), null, UI.Danger),
            UI.StatTile("Giá trung bình", _items.Count == 0 ? "—" : Fmt.Money(_items.Average(i => i.Price))));

        // Host gets filled before the layout that contains it is returned, so the table appears on
        // first render.
        Rebuild();
        return UI.Scroll(UI.Col(16,
            UI.Card(UI.FormRow(UI.Field("Tìm kiếm", searchBox), UI.Field("Danh mục", catBox)), 14),
            _categories.Count > 0
                ? UI.Card(UI.Col(10, UI.Heading("Danh mục"), tagRow), 16)
                : new Panel(),
            summary,
            Host));
    }

    private void Rebuild()
    {
        // The category filter runs first, then the search term is matched against the dish name
        // through Fmt.Match.
        var shown = _items
            .Where(i => string.IsNullOrEmpty(_category) || i.CategoryName == _category)
            .Where(i => Fmt.Match(i.Name, _search)).ToList();

        Host.Content = shown.Count == 0
            ? UI.Empty("Chưa có món phù hợp", "Thêm món để phục vụ khách.", "book")
            : UI.Table(shown,
                UI.TemplateColumn<MenuItem>("", i => RemoteImage.Thumb(i.ImageUrl, i.Name, 34, 34, 8), 52, false),
                UI.Column("Tên món", "Name", 2, true, bold: true),
                UI.Column("Danh mục", "CategoryName", 160),
                UI.MoneyColumn<MenuItem>("Giá bán", i => i.Price, 140, UI.Brand),
                UI.Column("Đơn vị", "Unit", 100),
                UI.TemplateColumn<MenuItem>("Thời gian làm", i => UI.Text($"{i.PrepTime} phút"), 120, false),
                UI.TemplateColumn<MenuItem>("VAT", i => UI.Text(Fmt.Percent(i.VatRate)), 80, false),
                UI.TemplateColumn<MenuItem>("Tình trạng", i => i.IsAvailable
                    ? UI.Badge("Đang bán", UI.SuccessSoft, UI.Success)
                    : UI.Badge("Tạm hết", UI.DangerSoft, UI.Danger), 120, false),
                UI.TemplateColumn<MenuItem>("", i => UI.Row(4,
                    UI.ButtonIf(Session.CanManage, "Sửa", () => EditItemAsync(i), "link"),
                    UI.ButtonIf(Session.CanManage, i.IsAvailable ? "Báo hết" : "Bán lại", () => ToggleAsync(i), "link"),
                    UI.ButtonIf(Session.CanManage, "Xoá", () => DeleteItemAsync(i), "link")), 200, false));
        // The minimum height applies only when a table is shown, not the empty-state message.
        if (Host.Content is DataGrid grid) grid.MinHeight = 440;
    }

    private async Task AddCategoryAsync()
    {
        var name = UI.Input("Tên danh mục (Món khai vị, Đồ uống…)", "");
        var icon = UI.Input("Biểu tượng (emoji)", "book", 100);
        var ok = await Dialog.FormAsync(Owner, "Thêm danh mục thực đơn",
            UI.Col(12, UI.Field("Tên danh mục *", name), UI.Field("Biểu tượng", icon)), "Lưu", 460, async () =>
            {
                // The callback returns an error string to keep the dialog open, or null to accept
                // it; ok is true only after null.
                var n = (name.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(n)) return "Nhập tên danh mục.";
                // The new category's order number is the current count plus one; for example, with
                // 3 categories it sends 4. A null icon falls back to "book". API errors become the
                // dialog's message.
                try { await Api.RCreateMenuCategoryAsync(n, (icon.Text ?? "book").Trim(), _categories.Count + 1); return null; }
                catch (Core.Api.ApiException ex) { return ex.Message; }
            });
        if (!ok) return;
        await RefreshAsync(true);
        Notify("Đã thêm danh mục thực đơn.");
    }

    private async Task DeleteCategoryAsync(MenuCategory c)
    {
        if (!await Dialog.ConfirmDeleteAsync(Owner, $"danh mục “{c.Name}”")) return;
        await RunAsync(() => Api.RDeleteMenuCategoryAsync(c.Id), "Đã xoá danh mục.");
    }

    private async Task EditItemAsync(MenuItem? m)
    {
        // Items need a category, so the dialog refuses to open when none exist.
        if (_categories.Count == 0) { await Dialog.ErrorAsync(Owner, "Cần có ít nhất một danh mục trước khi thêm món."); return; }
        var isNew = m == null;
        var name = UI.Input("Tên món", m?.Name ?? "");
        // The item's current category is preselected. A new item, or one whose category is not in
        // the list, starts on the first category.
        var cat = UI.Combo(_categories, _categories.FirstOrDefault(c => c.Id == m?.CategoryId) ?? _categories[0], 220);
        var price = UI.MoneyBox(m?.Price ?? 0, 170);
        var unit = UI.Input("Đơn vị (phần, tô, ly…)", m?.Unit ?? "phần");
        // Prep time and VAT reuse money boxes and are read with ParseMoney. Prep time is then cast
        // to int, so the fraction is dropped: 12.7 becomes 12.
        var prep = UI.MoneyBox(m?.PrepTime ?? 10, 140);
        var vat = UI.MoneyBox(m?.VatRate ?? 0, 140);
        var desc = UI.Input("Mô tả món", m?.Description ?? "");
        var available = new CheckBox { Content = "Đang phục vụ", IsChecked = m?.IsAvailable ?? true };
        var image = new ImagePicker(Api, m?.ImageUrl);
        var ok = await Dialog.FormAsync(Owner, isNew ? "Thêm món" : "Sửa món",
            UI.Col(12, UI.Field("Ảnh món ăn", image), UI.Field("Tên món *", name),
                UI.FormRow(UI.Field("Danh mục *", cat), UI.Field("Giá bán *", price)),
                UI.FormRow(UI.Field("Đơn vị", unit), UI.Field("Thời gian làm (phút)", prep), UI.Field("VAT (%)", vat)),
                UI.Field("Mô tả", desc), available), "Lưu", 620, async () =>
            {
                var n = (name.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(n)) return "Nhập tên món.";
                var p = UI.ParseMoney(price.Text);
                // A zero, negative or unparsable price blocks the save. Prep time and VAT are not
                // range-checked.
                if (p <= 0) return "Giá bán phải lớn hơn 0.";
                if (cat.SelectedItem is not MenuCategory cc) return "Chọn danh mục.";
                var body = new { category_id = cc.Id, name = n, image_url = image.ImageUrl, description = (desc.Text ?? "").Trim(), price = p,
                    unit = (unit.Text ?? "").Trim(), prep_time_minutes = (int)UI.ParseMoney(prep.Text), vat_rate = UI.ParseMoney(vat.Text), is_available = available.IsChecked == true };
                try
                {
                    // m is not null here, because isNew is false only when an item was passed in.
                    if (isNew) await Api.RCreateMenuItemAsync(body); else await Api.RUpdateMenuItemAsync(m!.Id, body);
                    return null;
                }
                catch (Core.Api.ApiException ex) { return ex.Message; }
            });
        // A cancelled dialog returns without a refresh or notice.
        if (!ok) return;
        await RefreshAsync(true);
        Notify(isNew ? "Đã thêm món mới." : "Đã lưu món.");
    }

    private async Task ToggleAsync(MenuItem m)
    {
        // The update sends the item's current fields with is_available negated. The message is
        // chosen from the state before the change.
        await RunAsync(() => Api.RUpdateMenuItemAsync(m.Id, new
        {
            category_id = m.CategoryId, name = m.Name, description = m.Description ?? "", price = m.Price,
            unit = m.Unit, prep_time_minutes = m.PrepTime, vat_rate = m.VatRate, is_available = !m.IsAvailable
        }), m.IsAvailable ? "Đã báo hết món." : "Đã mở bán lại món.");
    }

    private async Task DeleteItemAsync(MenuItem m)
    {
        // Deletion happens only after the confirm dialog returns true.
        if (!await Dialog.ConfirmDeleteAsync(Owner, $"món “{m.Name}”")) return;
        await RunAsync(() => Api.RDeleteMenuItemAsync(m.Id), "Đã xoá món.");
    }
}
