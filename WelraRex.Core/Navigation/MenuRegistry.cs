/*
 * The sidebar menu of each kind of business (general retail, restaurant, bida, pharmacy) and the
 * roles that may open each route, kept as plain data. Pages holds one row per PageFactory route:
 * its title and subtitle (the page's own header), its Icons.Build key and the roles below manager
 * that may open it; manager, owner and admin open every route of their kind. Kinds lists the
 * routes of each kind in menu order. MenusFor filters that list by role and CanAccess asks the
 * same question for one route, so a route outside the kind's menu is always refused.
 */
namespace WelraRex.Core.Navigation;

/// <summary>Một mục menu: route của PageFactory, tiêu đề, mô tả ngắn và khoá biểu tượng.</summary>
public sealed record MenuEntry(string Route, string Title, string Subtitle, string Icon);

public static class MenuRegistry
{
    // Roles below manager, grouped by the work they do: counter and floor, stock, books.
    private const string Floor = "cashier staff", Stock = "warehouse_staff", Books = "accountant";
    private const string Everyone = Floor + " " + Stock + " " + Books, ManagersOnly = "";

    /// <summary>Route → header text, icon and the roles below manager that may open it.</summary>
    private static readonly Dictionary<string, (MenuEntry Entry, string Roles)> Pages = new (MenuEntry, string)[]
    {
        (new("dashboard", "Tổng quan", "Số liệu kinh doanh tháng này", "dashboard"), Books),
        (new("sales", "Bán hàng", "Lập hoá đơn bán lẻ, thu tiền và ghi nợ khách hàng", "cart"), Floor),
        (new("sales-history", "Đơn hàng", "Lịch sử hoá đơn bán ra, công nợ và hoàn trả", "receipt"), Floor + " " + Books),
        (new("purchase", "Nhập hàng", "Phiếu nhập kho, thanh toán và công nợ nhà cung cấp", "truck"), Stock + " " + Books),
        (new("products", "Sản phẩm", "Mã SKU, giá bán, giá nhập và tồn kho theo kho", "box"), Stock),
        (new("partners", "Khách hàng / Nhà cung cấp", "Hồ sơ đối tác, hạn mức tín dụng và công nợ hai chiều", "users"), Floor + " " + Books),
        (new("money", "Thu chi / Công nợ", "Quỹ tiền, kho hàng, thu nợ khách, trả nợ nhà cung cấp và chi phí", "wallet"), Books),
        (new("reports", "Báo cáo", "Doanh thu, dòng tiền, công nợ và thuế theo kỳ", "chart"), Books),
        (new("settings", "Thiết lập", "Thuế VAT, khuyến mãi, thời hạn hoàn trả và tuỳ chọn phần mềm", "sliders"), Everyone),
        (new("hr-staff", "Nhân viên", "Hồ sơ nhân viên, hình thức trả lương và hoa hồng", "users"), Books),
        (new("hr-schedule", "Lịch ca", "Phân ca làm việc theo ngày và theo nhân viên", "calendar"), Everyone),
        (new("hr-payroll", "Bảng lương", "Kỳ lương, phụ cấp, hoa hồng và chốt lương nhân viên", "payroll"), Books),
        (new("staff-accounts", "Tài khoản nhân viên", "Cấp tài khoản đăng nhập và phân quyền theo vai trò", "key"), ManagersOnly),
        (new("wh-returns", "Trả hàng nhập", "Phiếu trả hàng về nhà cung cấp, giảm tồn kho và công nợ", "undo"), Stock),
        (new("wh-check", "Kiểm kho", "Đếm tồn thực tế, so với tồn hệ thống và điều chỉnh chênh lệch", "clipboard-check"), Stock),
        // Bida
        (new("b-floor", "Sơ đồ bàn", "Bấm bàn trống để mở phiên tính giờ; bàn đang chơi thì thêm đồ hoặc thu tiền", "billiard"), Floor),
        (new("b-sale", "Bán lẻ nhanh", "Bán đồ ăn, thức uống cho khách không chơi bida", "cart"), Floor),
        (new("b-history", "Lịch sử phiên chơi", "Toàn bộ phiên đã kết thúc, doanh thu và công nợ theo bàn", "history"), Books),
        (new("b-setup", "Quản lý bàn", "Thêm bàn, đặt giá cố định và cấu hình khung giá theo khung giờ", "wrench"), ManagersOnly),
        (new("b-customers", "Khách hàng", "Khách quen, hạn mức và công nợ phải thu", "user"), Floor + " " + Books),
        (new("b-suppliers", "Nhà cung cấp", "Danh sách nhà cung cấp và công nợ phải trả", "store"), Stock + " " + Books),
        (new("b-activity", "Nhật ký nhân viên", "Mọi thao tác mở bàn, huỷ phiên, giảm giá đều được ghi lại", "eye"), ManagersOnly),
        (new("b-guide", "Hướng dẫn nghiệp vụ", "Cách phần mềm tính doanh thu, giá vốn, lợi nhuận và công nợ quán bida", "book"), Everyone),
        // Restaurant
        (new("r-floor", "Sơ đồ bàn", "Mở bàn, gọi món, chuyển bàn và xuất hoá đơn", "table"), Floor),
        (new("r-kds", "Màn hình bếp", "Món đang chờ chế biến, xếp theo thời gian gọi", "chef"), Floor),
        (new("r-bills", "Hoá đơn", "Bill đã xuất, thu tiền và in lại phiếu tính tiền", "receipt"), Floor + " " + Books),
        (new("r-menu", "Thực đơn", "Danh mục, món ăn, giá bán và tình trạng phục vụ", "book"), Floor),
        (new("r-ingredients", "Nguyên liệu", "Nguyên liệu chế biến và tồn kho kho bếp", "leaf"), Stock),
        (new("r-customers", "Khách hàng", "Khách quen, hạn mức và công nợ phải thu", "user"), Floor + " " + Books),
        // Pharmacy
        (new("p-pos", "Bán thuốc", "POS bán lẻ, tách vỉ / viên, xuất lô theo hạn dùng gần nhất", "pill"), Floor),
        (new("p-sales", "Lịch sử bán thuốc", "Tra cứu hoá đơn, in lại phiếu và xử lý hoàn trả", "files"), Floor + " " + Books),
        (new("p-shift", "Chốt ca", "Đối soát doanh thu và quỹ tiền mặt cuối ca", "register"), Floor + " " + Books),
        (new("p-prescriptions", "Đơn kê đơn", "Danh sách đơn thuốc kê đơn kèm thông tin bệnh nhân và bác sĩ", "prescription"), Floor),
        (new("p-drugs", "Danh mục thuốc", "Hoạt chất, hàm lượng, số đăng ký và phân loại kê đơn", "medbag"), Stock),
        (new("p-batches", "Lô & Hạn dùng", "Tồn kho theo số lô, ngày sản xuất và hạn sử dụng", "tag"), Stock),
        (new("p-expiry", "Cận date / Hết hạn", "Lô thuốc sắp hết hạn cần xử lý sớm để tránh thiệt hại", "clock-alert"), Stock),
        (new("p-purchase", "Nhập thuốc", "Nhập kho theo lô kèm số lô và hạn sử dụng", "box-down"), Stock + " " + Books),
        (new("p-stocktake", "Kiểm kê kho", "Đếm tồn thực tế theo từng lô và điều chỉnh chênh lệch", "clipboard-list"), Stock),
        (new("p-controlled", "Sổ kiểm soát đặc biệt", "Nhập – xuất – tồn thuốc gây nghiện, hướng thần, tiền chất", "book-lock"), Stock),
        (new("p-sync", "Liên thông Dược Quốc gia", "Hàng đợi đồng bộ dữ liệu bán thuốc lên hệ thống quốc gia", "link"), Books),
        (new("p-settings", "Thiết lập nhà thuốc", "Ngưỡng cận date, quy tắc bán thuốc và cấu hình liên thông", "sliders"), Everyone),
    }.ToDictionary(p => p.Item1.Route);

    /// <summary>Routes of each kind of business, in menu order.</summary>
    private static readonly Dictionary<string, string[]> Kinds = new()
    {
        ["general"] = ["dashboard", "sales", "sales-history", "purchase", "products", "partners", "wh-returns", "wh-check",
            "money", "hr-staff", "hr-schedule", "hr-payroll", "reports", "staff-accounts", "settings"],
        ["restaurant"] = ["dashboard", "r-floor", "r-kds", "r-bills", "r-menu", "r-ingredients", "r-customers", "purchase",
            "wh-check", "money", "hr-staff", "hr-schedule", "hr-payroll", "reports", "staff-accounts", "settings"],
        ["bida"] = ["dashboard", "b-floor", "b-sale", "b-history", "b-setup", "products", "purchase", "b-customers",
            "b-suppliers", "money", "b-activity", "hr-staff", "hr-schedule", "hr-payroll", "reports", "staff-accounts",
            "settings", "b-guide"],
        ["pharmacy"] = ["dashboard", "p-pos", "p-sales", "p-shift", "p-prescriptions", "p-drugs", "p-batches", "p-expiry",
            "p-purchase", "p-stocktake", "p-controlled", "partners", "money", "hr-staff", "hr-schedule", "hr-payroll",
            "reports", "p-sync", "staff-accounts", "p-settings"],
    };

    /// <summary>Role code → (rank, label). The labels match StaffAccountsPage's role list.</summary>
    private static readonly Dictionary<string, (int Rank, string Label)> Roles = new()
    {
        ["admin"] = (6, "Quản trị viên"),
        ["owner"] = (5, "Chủ cơ sở"),
        ["manager"] = (4, "Quản lý"),
        ["accountant"] = (3, "Kế toán"),
        ["cashier"] = (2, "Thu ngân"),
        ["warehouse_staff"] = (2, "Nhân viên kho"),
        ["staff"] = (1, "Nhân viên"),
    };

    private static string Key(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>"general", "restaurant", "bida" or "pharmacy"; anything else counts as general.</summary>
    public static string NormalizeVertical(string? type) => Kinds.ContainsKey(Key(type)) ? Key(type) : "general";

    public static string VerticalDisplayName(string? type) => NormalizeVertical(type) switch
    {
        "restaurant" => "Nhà hàng / Quán ăn",
        "bida" => "Quán Bida",
        "pharmacy" => "Nhà thuốc",
        _ => "Bán lẻ / Dịch vụ",
    };

    /// <summary>The line under "Vận Hành 360" in the sidebar.</summary>
    public static string BrandSubtitle(string? type) => NormalizeVertical(type) switch
    {
        "restaurant" => "Sơ đồ bàn, màn hình bếp, hoá đơn",
        "bida" => "Tính giờ theo khung giá, bán kèm, thu tiền",
        "pharmacy" => "Lô & hạn dùng, kê đơn, sổ kiểm soát",
        _ => "Bán hàng, kho, công nợ, báo cáo VAT",
    };

    /// <summary>Vietnamese label of a role; an unknown code is shown as it is.</summary>
    public static string RoleDisplayName(string? role) =>
        Roles.TryGetValue(Key(role), out var r) ? r.Label : string.IsNullOrWhiteSpace(role) ? "—" : role;

    /// <summary>4 and above: manager, owner, admin. An unknown role ranks 0.</summary>
    public static int RoleRank(string role) => Roles.TryGetValue(Key(role), out var r) ? r.Rank : 0;

    public static IReadOnlyList<MenuEntry> MenusFor(string? type, string role) =>
        Kinds[NormalizeVertical(type)].Where(route => Allowed(route, role)).Select(route => Pages[route].Entry).ToList();

    public static bool CanAccess(string? type, string role, string route) =>
        Kinds[NormalizeVertical(type)].Contains(route) && Allowed(route, role);

    /// <summary>Managers and above open every route; an unknown role gets what "staff" gets.</summary>
    private static bool Allowed(string route, string role)
    {
        if (RoleRank(role) >= 4) return true;
        var code = Roles.ContainsKey(Key(role)) ? Key(role) : "staff";
        return Pages[route].Roles.Split(' ').Contains(code);
    }
}
