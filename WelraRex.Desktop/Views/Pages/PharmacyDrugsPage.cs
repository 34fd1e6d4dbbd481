/*
 * Shows the pharmacy drug catalogue as a filterable table with summary tiles, and opens add/edit
 * and delete dialogs for managers. FetchAsync loads the drug list and reference data into fields,
 * and Build lays out the search box, class filter and tiles. Every change to the search or class
 * filter calls Rebuild, which refilters the cached list into Host without refetching. EditAsync
 * builds a form with a dynamic list of sale-unit rows; its CommitAsync validates them and sends
 * one save request, after which the page refreshes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class PharmacyDrugsPage : PageBase
{
    /// <summary>
    /// Cached result of the last fetch; Rebuild and the summary tiles read only this list, never
    /// the server.
    /// </summary>
    private List<DrugListItem> _drugs = new();
    /// <summary>
    /// Reference data used only to pick the warehouse for opening stock when a new drug is saved.
    /// </summary>
    private PharmacyReference _ref = new();
    private string _search = "";
    /// <summary>
    /// Holds the selected filter label itself, not a class code, so Rebuild matches on the exact
    /// label strings.
    /// </summary>
    private string _classFilter = "Tất cả";

    public PharmacyDrugsPage(SessionService s) : base(s) { }
    protected override string PageTitle => "Danh mục thuốc";
    protected override string PageSubtitle => "Hoạt chất, hàm lượng, số đăng ký và phân loại kê đơn";

    protected override Control[] HeaderActions() =>
    [
        UI.ButtonIf(Session.CanManage, "+ Thêm thuốc", () => _ = EditAsync(null), "primary"),
        RefreshButton(),
    ];

    protected override async Task FetchAsync(CancellationToken ct)
    {
        _drugs = await Api.PDrugsAsync("", ct);
        // A failure loading reference data is swallowed and replaced by a fresh instance, so the
        // catalogue still shows; a failure loading drugs is not caught here.
        try { _ref = await Api.PReferenceAsync(ct); } catch { _ref = new(); }
    }

    protected override Control Build()
    {
        var search = UI.SearchBox("Tìm theo tên, hoạt chất, số đăng ký…", v => { _search = v; Rebuild(); }, 340);
        var classFilter = UI.Combo(new[] { "Tất cả", "Không kê đơn (OTC)", "Kê đơn (Rx)", "Kiểm soát đặc biệt" },
            _classFilter, 220, v => { _classFilter = v ?? "Tất cả"; Rebuild(); });

        // Tiles are computed once from the whole cached list, so they ignore the search and class
        // filter; Rebuild replaces only Host's content and leaves these values as they are.
        var kpis = UI.Row(20,
           UI.StatTile("Tổng danh mục", Fmt.Number(_drugs.Count)),
            UI.StatTile("Thuốc kê đơn", Fmt.Number(_drugs.Count(d => d.IsRx)), null, UI.Warning),
            UI.StatTile("Kiểm soát đặc biệt", Fmt.Number(_drugs.Count(d => d.DrugInfo.DrugClass == "controlled")), null, UI.Danger),
            UI.StatTile("Giá trị tồn", Fmt.Money(_drugs.Sum(d => d.StockOnHand * d.AverageCost))));

        // Fills Host before the layout that contains it is returned, so the table is present on
        // first display.
        Rebuild();
        return UI.Scroll(UI.Col(16,
            UI.Card(UI.FormRow(UI.Field("Tìm kiếm", search), UI.Field("Phân loại", classFilter)), 14),
            kpis,
            Host), 20);
    }

    private void Rebuild()
    {
        // The class filter and the text search must both pass; a drug passes the search if its
        // name, generic name, registration number or barcode matches. Example: choosing "Kê đơn
        // (Rx)" keeps only drugs whose DrugClass is "rx", and any other label, including "Tất cả",
        // keeps every class.
        var rows = _drugs
            .Where(d => _classFilter switch
            {
                "Không kê đơn (OTC)" => d.DrugInfo.DrugClass == "otc",
                "Kê đơn (Rx)" => d.DrugInfo.DrugClass == "rx",
                "Kiểm soát đặc biệt" => d.DrugInfo.DrugClass == "controlled",
                _ => true,
            })
            .Where(d => Fmt.Match(d.Name, _search) || Fmt.Match(d.DrugInfo.GenericName, _search)
                     || Fmt.Match(d.DrugInfo.RegistrationNo, _search) || Fmt.Match(d.Barcode, _search))
            .ToList();

        Host.Content = rows.Count == 0
            ? UI.Empty("Không có thuốc phù hợp", "Đổi bộ lọc hoặc thêm thuốc mới.", "medbag")
            : UI.Table(rows,
                UI.TemplateColumn<DrugListItem>("", d => RemoteImage.Thumb(d.ImageUrl, d.Name, 34, 34, 8), 52, false),
                UI.Column("Tên thuốc", nameof(DrugListItem.Name), 2, true),
                UI.TemplateColumn<DrugListItem>("Hoạt chất", d => UI.Text(d.DrugInfo.GenericName, 12), 180),
                UI.TemplateColumn<DrugListItem>("Hàm lượng", d => UI.Text(d.DrugInfo.Strength, 12), 120),
                UI.TemplateColumn<DrugListItem>("Số ĐK", d => UI.Text(d.DrugInfo.RegistrationNo, 12), 140),
                UI.TemplateColumn<DrugListItem>("Phân loại", d =>
                    UI.Badge(d.DrugInfo.DrugClass switch { "rx" => "Kê đơn", "controlled" => "Kiểm soát", _ => "OTC" },
                             d.DrugInfo.DrugClass switch { "rx" => UI.WarningSoft, "controlled" => UI.DangerSoft, _ => UI.SuccessSoft },
                             d.DrugInfo.DrugClass switch { "rx" => UI.Warning, "controlled" => UI.Danger, _ => UI.Success }), 130),
                UI.MoneyColumn<DrugListItem>("Giá bán", d => d.SalePrice, 130, UI.Brand),
                UI.TemplateColumn<DrugListItem>("Tồn", d => UI.Text(Fmt.Qty(d.StockOnHand), 12, FontWeight.SemiBold, d.StockOnHand <= 0 ? UI.Danger : UI.Ink), 100),
                UI.TemplateColumn<DrugListItem>("Số lô", d => UI.Text(d.BatchCount.ToString(), 12), 80),
                UI.TemplateColumn<DrugListItem>("", d => UI.Row(4,
                    UI.ButtonIf(Session.CanManage, "Sửa", () => _ = EditAsync(d), "link"),
                    UI.ButtonIf(Session.CanManage, "Xoá", () => _ = DeleteAsync(d), "link")), 110, false));
        // The minimum height is set only when the table is a DataGrid, so the empty-state
        // placeholder keeps its own size.
        if (Host.Content is DataGrid g) g.MinHeight = 460;
    }

    /// <summary>
    /// A null drug means a new entry: fields start blank, the opening-stock field is shown, and an
    /// empty product_id is sent.
    /// </summary>
    private async Task EditAsync(DrugListItem? d)
    {
        bool isNew = d == null;
        var name = UI.Input("Tên thương mại", d?.Name ?? "");
        var generic = UI.Input("Hoạt chất", d?.DrugInfo.GenericName ?? "");
        var strength = UI.Input("Hàm lượng (500mg…)", d?.DrugInfo.Strength ?? "");
        var form = UI.Input("Dạng bào chế (viên nén, siro…)", d?.DrugInfo.DosageForm ?? "");
        var regNo = UI.Input("Số đăng ký", d?.DrugInfo.RegistrationNo ?? "");
        var manufacturer = UI.Input("Nhà sản xuất", d?.DrugInfo.Manufacturer ?? "");
        var barcode = UI.Input("Mã vạch trên hộp", d?.Barcode ?? "");
        var sku = UI.Input("Mã nội bộ (để trống hệ thống tự sinh)", d?.Sku ?? "");
        var packaging = UI.Input("Hộp 10 vỉ × 10 viên", d?.DrugInfo.Packaging ?? "");
        var storage = UI.Input("Nơi khô ráo, tránh ánh sáng, dưới 30°C", d?.DrugInfo.StorageCondition ?? "");
        var category = UI.Input("Nhóm thuốc để lọc (Tim mạch, Hạ sốt…)", d?.CategoryName ?? "");
        var minStock = UI.MoneyBox(d?.MinStock ?? 0, 170);

        // Opening stock always starts at zero and is sent only for a new drug.
        var opening = UI.MoneyBox(0, 170);

        string[] classLabels = { "Không kê đơn (OTC)", "Kê đơn (Rx)", "Kiểm soát đặc biệt" };
        // An unknown or missing class code preselects the OTC label.
        var drugClass = UI.Combo(classLabels, d?.DrugInfo.DrugClass switch { "rx" => classLabels[1], "controlled" => classLabels[2], _ => classLabels[0] }, 220);

        var image = new ImagePicker(Api, d?.ImageUrl);

        var rows = UI.Col(8);
        // Kept in step with the rows panel: this list drives what CommitAsync saves, and the panel
        // drives what is shown.
        var units = new List<(TextBox Name, TextBox Factor, TextBox Price)>();

        void AddUnit(string unitName = "", double factor = 1, double price = 0)
        {
            var name = UI.Input("VD: Viên / Vỉ / Hộp", unitName);
            var factorBox = UI.MoneyBox(factor, 90);
            var priceBox = UI.MoneyBox(price, 140);
            var entry = (name, factorBox, priceBox);
            units.Add(entry);

            // Assigned only after the delete handler is created, so the handler checks it for null
            // before removing the row.
            Border? host = null;
            var delete = UI.IconButton("trash", () =>
            {
                // The last remaining unit row cannot be deleted, so the form always keeps at least
                // one.
                if (units.Count <= 1) return;
                units.Remove(entry);
                if (host != null) rows.Children.Remove(host);
            }, "Xoá đơn vị này", UI.Danger);

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,90,140,Auto") };
            var c1 = UI.Field("Tên đơn vị", name);
            var c2 = UI.Field("Hệ số", factorBox); c2.Margin = new Thickness(8, 0, 0, 0);
            var c3 = UI.Field("Giá bán (đ)", priceBox); c3.Margin = new Thickness(8, 0, 8, 0);
            delete.VerticalAlignment = VerticalAlignment.Bottom;
            delete.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetColumn(c1, 0); Grid.SetColumn(c2, 1); Grid.SetColumn(c3, 2); Grid.SetColumn(delete, 3);
            row.Children.Add(c1); row.Children.Add(c2); row.Children.Add(c3); row.Children.Add(delete);

            host = new Border { Child = row };
            rows.Children.Add(host);
        }

        // With a null drug the comparison is false and the else branch runs. Existing units are
        // listed smallest factor first. A drug with no units gets one "Viên" row with factor 1 and
        // the drug's current sale price.
        if (d?.Units.Count > 0)
            foreach (var u in d.Units.OrderBy(x => x.Factor)) AddUnit(u.UnitName, u.Factor, u.SalePrice);
        else
            AddUnit("Viên", 1, d?.SalePrice ?? 0);

        var addUnit = UI.Button("+ Thêm đơn vị", () => AddUnit(), "ghost", true);
        addUnit.HorizontalAlignment = HorizontalAlignment.Left;

        var unitsBlock = UI.Card(UI.Col(10,
            UI.Heading("Đơn vị quy đổi và giá bán"),
            UI.Wrap("Khai giá BÁN cho từng đơn vị. Đơn vị nhỏ nhất để hệ số = 1 (ví dụ Viên = 1, Vỉ = 10, Hộp = 100). Giá nhập không khai ở đây — giá vốn đi theo từng lô, nhập ở màn Nhập thuốc.", 12, UI.InkMuted),
            rows, addUnit), 14);

        // Returns an error message to show, or null after a successful save; the dialog is given
        // this function as its submit action.
        async Task<string?> CommitAsync()
        {
            var drugName = (name.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(drugName)) return "Vui lòng nhập tên thuốc.";

            // Rows with a blank unit name are dropped without a message, even if a factor or price
            // was entered.
            var unitRows = units
                .Select(u => (Name: (u.Name.Text ?? "").Trim(), Factor: UI.ParseMoney(u.Factor.Text), Price: UI.ParseMoney(u.Price.Text)))
                .Where(u => u.Name.Length > 0)
                .ToList();
            if (unitRows.Count == 0) return "Khai ít nhất một đơn vị bán (ví dụ Viên).";
            if (unitRows.Any(u => u.Factor <= 0)) return "Hệ số quy đổi phải lớn hơn 0.";

            // Names are compared after Fmt.Normalize, so two spellings that normalize to the same
            // text count as a duplicate.
            var duplicate = unitRows.GroupBy(u => Fmt.Normalize(u.Name)).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null) return $"Đơn vị “{duplicate.First().Name}” bị khai trùng.";

            // The unit with the smallest factor counts as the base unit, whatever its factor is,
            // and it must have a positive price. Example: Viên 1, Vỉ 10, Hộp 100 makes Viên the
            // base.
            var baseUnit = unitRows.OrderBy(u => u.Factor).First();
            if (baseUnit.Price <= 0) return $"Nhập giá bán cho đơn vị nhỏ nhất ({baseUnit.Name}).";

            var drugCode = (sku.Text ?? "").Trim();
            string drugClassValue = (drugClass.SelectedItem as string) switch
            {
                "Kê đơn (Rx)" => "rx",
                "Kiểm soát đặc biệt" => "controlled",
                _ => "otc",
            };

            // Parsed with the money parser, so the quantity follows the same number format as the
            // price boxes.
            var openingQty = UI.ParseMoney(opening.Text);
            // Uses the warehouse marked default, otherwise the first warehouse, otherwise none.
            var defWh = _ref.Warehouses.FirstOrDefault(w => w.IsDefault) ?? _ref.Warehouses.FirstOrDefault();
            try
            {
                // A blank SKU is replaced by a newly generated code with the "PH" prefix. Opening
                // stock is sent only for new drugs, and a warehouse id only when that quantity is
                // positive.
                await Api.PSaveDrugAsync(new
                {
                    product_id = d?.Id ?? "",
                    name = drugName,
                    image_url = image.ImageUrl,
                    sku = drugCode.Length > 0 ? drugCode : Fmt.NewCode("PH"),
                    barcode = (barcode.Text ?? "").Trim(),
                    category_name = (category.Text ?? "").Trim(),
                    min_stock = UI.ParseMoney(minStock.Text),
                    opening_stock = isNew ? openingQty : 0,
                    opening_warehouse_id = (isNew && openingQty > 0) ? defWh?.Id ?? "" : "",
                    units = unitRows
                        .OrderBy(u => u.Factor)
                        .Select((u, i) => new { unit_name = u.Name, factor_to_base = u.Factor, sale_price = u.Price, is_base = i == 0, sort_order = i })
                        .ToList(),
                    drug_info = new
                    {
                        generic_name = (generic.Text ?? "").Trim(),
                        strength = (strength.Text ?? "").Trim(),
                        dosage_form = (form.Text ?? "").Trim(),
                        registration_no = (regNo.Text ?? "").Trim(),
                        manufacturer = (manufacturer.Text ?? "").Trim(),
                        drug_class = drugClassValue,
                        packaging = (packaging.Text ?? "").Trim(),
                        storage_condition = (storage.Text ?? "").Trim(),
                        item_kind = "drug",
                    },
                });
                return null;
            }
            catch (Core.Api.ApiException ex) { return ex.Message; }
        }

        var saved = await Dialog.FormAsync(Owner, isNew ? "Thêm thuốc" : "Sửa thuốc",
            UI.Col(12,
                UI.Field("Ảnh thuốc", image),
                UI.Field("Tên thương mại *", name),
                UI.FormRow(UI.Field("Hoạt chất", generic), UI.Field("Hàm lượng", strength)),
                UI.FormRow(UI.Field("Dạng bào chế", form), UI.Field("Phân loại *", drugClass)),
                UI.FormRow(UI.Field("Số đăng ký", regNo), UI.Field("Nhà sản xuất", manufacturer)),
                UI.FormRow(UI.Field("Mã nội bộ (SKU)", sku), UI.Field("Mã vạch", barcode)),
                UI.FormRow(UI.Field("Quy cách đóng gói", packaging), UI.Field("Bảo quản", storage)),
                UI.FormRow(UI.Field("Danh mục", category), UI.Field("Tồn tối thiểu", minStock)),
                isNew ? UI.Field("Tồn đầu kỳ (theo đơn vị nhỏ nhất)", opening) : new Panel(),
                unitsBlock),
            "Lưu", 720, CommitAsync);
        // A cancelled or unsaved dialog leaves the page as it was, with no refresh.
        if (!saved) return;
        await RefreshAsync(true);
        Notify(isNew ? "Đã thêm thuốc vào danh mục." : "Đã lưu thông tin thuốc.");
    }

    private async Task DeleteAsync(DrugListItem d)
    {
        // Nothing is deleted unless the user confirms; the request and success message are then
        // passed to RunAsync.
        if (!await Dialog.ConfirmDeleteAsync(Owner, $"thuốc “{d.Name}”")) return;
        await RunAsync(() => Api.PDeleteDrugAsync(d.Id), "Đã xoá thuốc khỏi danh mục.", true);
    }
}
