using System.Collections.Generic;
using System.Linq;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Navigation;

namespace WelraRex.Core.Services;

/// <summary>
/// Phiên đăng nhập dùng chung.
/// Gắn businessId + tải vai trò trong MỘT thao tác để không còn tình trạng "gắn rồi nhưng chưa tải".
/// </summary>
public sealed class SessionService
{
    public AppSettings Settings { get; }
    public ApiClient Api { get; }
    public ApiService Service { get; }

    public UserInfo? User { get; private set; }
    public BusinessInfo? Business { get; private set; }
    /// <summary>Vai trò trong cơ sở hiện tại — quyết định menu hiển thị và quyền được mở màn.</summary>
    public string Role { get; private set; } = "owner";
    public List<BusinessInfo> Businesses { get; private set; } = new();

    /// <summary>
    /// Phát sinh khi phiên bị máy chủ từ chối và không thể làm mới — để giao diện quay về màn đăng nhập.
    /// </summary>
    public event Action? SessionExpired;
    public event Action? BusinessChanged;

    public SessionService(AppSettings settings)
    {
        Settings = settings;
        Api = new ApiClient { BaseUrl = settings.ServerUrl };
        Service = new ApiService(Api);
        Api.TokensRefreshed += tokens =>
        {
            Settings.AccessToken = tokens.AccessToken;
            Settings.RefreshToken = tokens.RefreshToken;
            Settings.Save();
        };
        // Phiên bị Server từ chối và không thể làm mới — báo lên để màn hình quay về Đăng nhập thay vì
        // cứ im lặng mãi (người dùng bị hạ vai trò / đổi mật khẩu hoặc cơ sở bị tạm ngừng sẽ gặp).
        Api.SessionExpired += () => SessionExpired?.Invoke();
    }

    /// <summary>Loại hình cơ sở đã chuẩn hoá.</summary>
    public string BusinessType => MenuRegistry.NormalizeVertical(Business?.BusinessType);

    public bool IsAuthenticated => !string.IsNullOrEmpty(Api.AccessToken) && Business is not null;

    /// <summary>
    /// Menu được hiển thị = giao giữa (loại hình cơ sở) và (vai trò). Đây là lý do "cá nhân không thấy
    /// nhân viên" và "NV kho không vào được báo cáo" là hai thứ TÁCH RIÊNG: ẩn mục chỉ là giao diện,
    /// <see cref="CanAccess"/> mới là lớp ngăn truy cập trái phép khi gõ route trực tiếp.
    /// </summary>
    public IReadOnlyList<MenuEntry> Menus => MenuRegistry.MenusFor(Business?.BusinessType, Role);

    public bool CanAccess(string route) => MenuRegistry.CanAccess(Business?.BusinessType, Role, route);
    public int RoleRank => MenuRegistry.RoleRank(Role);
    public bool CanManage => RoleRank >= 4;   // manager/owner/admin — nhân viên thường không

    /// <summary>Đăng nhập xong phải qua <see cref="LoadBusinessContextAsync"/> mới có Role thật.</summary>
    public async Task SignInAsync(string serverUrl, string username, string password, bool staffMode,
        CancellationToken ct = default)
    {
        var url = AppSettings.NormalizeUrl(serverUrl);
        if (string.IsNullOrWhiteSpace(url)) throw new ApiException("NO_SERVER", "Vui lòng nhập địa chỉ máy chủ.", 0);

        Api.BaseUrl = url;
        Api.ClearSession();

        // Nhân viên đăng nhập qua kênh RIÊNG (mã-cơ-sở + tên + PIN) — không dùng email/mật khẩu của chủ.
        var auth = staffMode
            ? await Service.StaffLoginAsync(username, password, ct)
            : await Service.LoginAsync(username, password, ct);
        Api.AccessToken = auth.Tokens.AccessToken;
        Api.RefreshToken = auth.Tokens.RefreshToken;
        Api.BusinessId = auth.Membership.BusinessId;
        User = auth.User;
        Role = string.IsNullOrWhiteSpace(auth.Membership.Role) ? "staff" : auth.Membership.Role;

        Settings.RememberServer(url);
        Settings.AccessToken = auth.Tokens.AccessToken;
        Settings.RefreshToken = auth.Tokens.RefreshToken;
        Settings.BusinessId = auth.Membership.BusinessId;
        if (Settings.RememberLogin) Settings.SavedEmail = username;
        Settings.Save();
    }

    /// <summary>Tải danh sách cơ sở + chọn ngữ cảnh hiện hành (tải luôn vai trò).</summary>
    public async Task LoadBusinessContextAsync(CancellationToken ct = default)
    {
        Businesses = await Service.ListBusinessesAsync(ct);
        if (Businesses.Count == 0)
            throw new ApiException("NO_BUSINESS",
                "Tài khoản chưa được gắn với cơ sở kinh doanh nào. Liên hệ chủ cơ sở để được cấp quyền.", 0);

        var current = Businesses.FirstOrDefault(b => b.Id == Api.BusinessId) ?? Businesses[0];
        await SwitchBusinessAsync(current, ct);
    }

    /// <summary>
    /// Gắn businessId VÀ tải vai trò trong ngữ cảnh đó.
    /// </summary>
    public async Task SwitchBusinessAsync(BusinessInfo business, CancellationToken ct = default)
    {
        Api.BusinessId = business.Id;
        Settings.BusinessId = business.Id;

        // Server suy ra vai trò THEO businessId vừa gắn. Không gọi lại sẽ để rank/menu phản ánh cơ sở cũ.
        var authed = await Service.CurrentBusinessAsync(ct);
        Business = authed ?? business;
        if (!string.IsNullOrWhiteSpace(Business.Role)) Role = Business.Role!;

        Settings.Save();
        BusinessChanged?.Invoke();
    }

    /// <summary>Khôi phục phiên đã lưu. Trả false nếu phải đăng nhập lại.</summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(Settings.AccessToken) && string.IsNullOrWhiteSpace(Settings.RefreshToken))
            return false;

        Api.BaseUrl = AppSettings.NormalizeUrl(Settings.ServerUrl);
        Api.AccessToken = Settings.AccessToken;
        Api.RefreshToken = Settings.RefreshToken;
        Api.BusinessId = Settings.BusinessId;
        try
        {
            await LoadBusinessContextAsync(ct);
            User ??= new UserInfo { FullName = Settings.SavedEmail, Email = Settings.SavedEmail };
            return true;
        }
        catch (ApiException ex) when (ex.Code is "NETWORK" or "TIMEOUT" || ex.StatusCode >= 500)
        {
            // Mạng hoặc máy chủ đang lỗi chứ phiên chưa bị từ chối: giữ token đã lưu để lần sau khôi phục.
            return false;
        }
        catch
        {
            SignOutLocal();
            return false;
        }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        var refresh = Api.RefreshToken;
        SignOutLocal();
        if (!string.IsNullOrEmpty(refresh))
        {
            try { await Service.LogoutAsync(refresh, ct); } catch { /* hết phiên cũng được */ }
        }
    }

    /// <summary>
    /// QR dán trên hoá đơn. Có tài khoản nhận tiền đã thiết lập của cơ sở → quét ra VietQR điền
    /// sẵn số tiền và mã hoá đơn. Mã tra cứu hoá đơn chỉ là phương án dự phòng khi chưa khai báo tài khoản.
    /// </summary>
    /// <returns>(nội dung QR, dòng chú thích).</returns>
    public (string QrPayload, string Caption) BuildBillQr(string invoiceNo, double total,
        DateTimeOffset issuedAt)
    {
        var bank = Settings.BankFor(Business?.Id ?? "");
        if (!bank.IsEmpty)
        {
            var viet = VietQr.BuildPayload(bank.BankBin, bank.AccountNumber, total, invoiceNo);
            if (!string.IsNullOrEmpty(viet))
            {
                var holder = string.IsNullOrWhiteSpace(bank.AccountHolder) ? "" : $" · {bank.AccountHolder}";
                return (viet, $"Quét để chuyển khoản{holder}");
            }
        }
        return (VietQr.BuildInvoiceLookup(Business?.Name ?? "", invoiceNo, total, issuedAt),
                "Mã tra cứu hoá đơn");
    }

    /// <summary>
    /// Dựng khung hoá đơn in từ ngữ cảnh hiện tại. Shell chỉ gọi một dòng này rồi vẽ.
    /// </summary>
    public BillData NewBill(string title, string invoiceNo, DateTimeOffset issuedAt)
    {
        var biz = Business;
        var (payload, caption) = BuildBillQr(invoiceNo, 0, issuedAt);
        return new BillData
        {
            ShopName = biz?.Name ?? "Vận Hành 360",
            ShopAddress = biz?.Address,
            ShopPhone = biz?.Phone,
            ShopTaxCode = biz?.TaxCode,
            Title = title,
            InvoiceNo = invoiceNo,
            IssuedAt = issuedAt,
            CashierName = User?.FullName ?? "",
            QrPayload = payload,
            QrCaption = caption,
        };
    }

    public void SignOutLocal()
    {
        Api.ClearSession();
        User = null;
        Business = null;
        Businesses = new();
        Role = "owner";
        Settings.ClearSession();
        Settings.Save();
    }
}
