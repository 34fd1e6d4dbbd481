/*
 * Holds the client's local settings as one JSON object. Load reads settings.json from the per-user
 * config folder, or falls back to defaults. Callers change properties and helper methods in
 * memory, and Save writes the whole object back. Nothing persists until Save is called, so
 * RememberServer, SetBankFor and ClearSession must be followed by Save. Read and write failures
 * are swallowed, so a bad file or disk never stops the app.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelraRex.Core.Services;

/// <summary>
/// Tài khoản ngân hàng nhận tiền — tách riêng cho TỪNG cơ sở.
/// Ai cũng tự nhập được (Hộ Kinh doanh, Doanh nghiệp, cơ sở Giáo dục đều dùng được),
/// nên không còn giới hạn theo loại hình cơ sở nữa.
/// </summary>
public sealed class BankAccountInfo
{
    [JsonPropertyName("bank_bin")] public string BankBin { get; set; } = "";
    [JsonPropertyName("bank_name")] public string BankName { get; set; } = "";
    [JsonPropertyName("account_number")] public string AccountNumber { get; set; } = "";
    [JsonPropertyName("account_holder")] public string AccountHolder { get; set; } = "";

    /// <summary>
    /// An account counts as empty when either the bank BIN or the account number is blank; bank
    /// name and holder are not checked. SetBankFor relies on this to delete such an entry instead
    /// of storing it.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(BankBin) || string.IsNullOrWhiteSpace(AccountNumber);
}

/// <summary>Cấu hình lưu trên máy: máy chủ, phiên đăng nhập, ghi nhớ, giao diện.</summary>
public sealed class AppSettings
{
    [JsonPropertyName("server_url")]
    public string ServerUrl { get; set; } = DefaultServerUrl;

    [JsonPropertyName("recent_servers")]
    public List<string> RecentServers { get; set; } = new();

    [JsonPropertyName("remember_login")]
    public bool RememberLogin { get; set; } = true;

    [JsonPropertyName("saved_email")]
    public string SavedEmail { get; set; } = "";

    /// <summary>
    /// Tokens sit in the same JSON file as the other settings, which is why Save narrows the file
    /// mode on non-Windows systems and ClearSession blanks them.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    [JsonPropertyName("business_id")]
    public string BusinessId { get; set; } = "";

    [JsonPropertyName("last_route")]
    public string LastRoute { get; set; } = "";

    [JsonPropertyName("floor_refresh_seconds")]
    public int FloorRefreshSeconds { get; set; } = 20;

    [JsonPropertyName("kds_refresh_seconds")]
    public int KdsRefreshSeconds { get; set; } = 15;

    /// <summary>Khổ giấy in hoá đơn nhiệt: "80mm" hoặc "58mm".</summary>
    [JsonPropertyName("paper_size")]
    public string PaperSize { get; set; } = "80mm";

    /// <summary>Tự mở hộp thoại in ngay sau khi thanh toán xong.</summary>
    [JsonPropertyName("auto_print_after_payment")]
    public bool AutoPrintAfterPayment { get; set; } = false;

    [JsonPropertyName("auto_check_update")]
    public bool AutoCheckUpdate { get; set; } = true;

    /// <summary>Phiên bản đã chọn bỏ qua, để không nhắc lại.</summary>
    [JsonPropertyName("skipped_version")]
    public string SkippedVersion { get; set; } = "";

    [JsonPropertyName("last_update_check")]
    public DateTimeOffset? LastUpdateCheck { get; set; }

    /// <summary>
    /// Tài khoản ngân hàng nhận tiền, tách theo TỪNG cơ sở (key = businessId).
    /// Chuyển cơ sở thì tự nạp lại đúng TK của cơ sở đó để tạo QR; không có TK của cơ sở đó thì ẩn QR.
    /// </summary>
    [JsonPropertyName("bank_accounts")]
    public Dictionary<string, BankAccountInfo> BankAccounts { get; set; } = new();

    /// <summary>Lấy TK ngân hàng của đúng cơ sở được chọn. Thiếu mục thì trả về rỗng.</summary>
    public BankAccountInfo BankFor(string? businessId)
        => BankAccounts.TryGetValue(businessId ?? "", out var b) ? b : new BankAccountInfo();

    /// <summary>
    /// A null or empty business id is ignored. An IsEmpty account removes any existing entry, so
    /// clearing the fields hides the QR for that shop. Otherwise the given instance itself is
    /// stored under the id.
    /// </summary>
    public void SetBankFor(string? businessId, BankAccountInfo info)
    {
        if (string.IsNullOrEmpty(businessId)) return;
        if (info.IsEmpty) BankAccounts.Remove(businessId);
        else BankAccounts[businessId] = info;
    }

    /// <summary>AppData trên Windows, .config trên Linux/macOS — đúng nơi chuẩn của từng hệ điều hành.</summary>
    public static string ConfigDirectory
    {
        get
        {
            // ApplicationData can come back empty; the folder then falls back to .config under the
            // user profile, and the app's own subfolder is appended either way.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(dir, "WelraRex");
        }
    }

    public static string ConfigPath => Path.Combine(ConfigDirectory, "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                // Properties missing from the JSON keep their initializer defaults, so a file
                // without newer keys still loads. A blank server URL is repaired here. Any
                // exception, including malformed JSON, lands in the catch and yields a fresh
                // default object.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ConfigPath), JsonOpts);
                if (s is not null)
                {
                    if (string.IsNullOrWhiteSpace(s.ServerUrl)) s.ServerUrl = DefaultServerUrl;
                    return s;
                }
            }
        }
        catch
        {
            // File hỏng hoặc thiếu quyền: dùng mặc định, không làm ứng dụng chết lúc khởi động.
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDirectory);
            // The file is rewritten in full each time. On non-Windows systems it is then limited
            // to owner read/write (0600); if that call fails, the file keeps its default mode and
            // no error is reported.
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
            // Chỉ chủ tài khoản đọc được — file chứa token đăng nhập.
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    File.SetUnixFileMode(ConfigPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                catch
                {
                }
            }
        }
        catch
        {
            // Không lưu được không được làm đổ trải nghiệm thanh toán.
        }
    }

    /// <summary>Ghi nhớ máy chủ vừa dùng, đưa lên đầu và bỏ bản sao.</summary>
    public void RememberServer(string url)
    {
        url = NormalizeUrl(url);
        if (string.IsNullOrWhiteSpace(url)) return;
        RecentServers.RemoveAll(x => string.Equals(x, url, StringComparison.OrdinalIgnoreCase));
        RecentServers.Insert(0, url);
        if (RecentServers.Count > 8) RecentServers = RecentServers.Take(8).ToList();
        ServerUrl = url;
    }

    /// <summary>Thêm scheme nếu thiếu và bỏ dấu gạch chéo cuối.</summary>
    public static string NormalizeUrl(string? raw)
    {
        var url = (raw ?? "").Trim();
        if (url.Length == 0) return "";
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // localhost/IP nội bộ thường không có TLS.
            var scheme = url.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) ||
                         url.StartsWith("127.0.0.1") || url.StartsWith("192.168.") ||
                         url.StartsWith("10.") || url.StartsWith("172.")
                ? "http://" : "https://";
            url = scheme + url;
        }
        return url.TrimEnd('/');
    }

    /// <summary>Máy chủ mặc định.</summary>
    public const string DefaultServerUrl = "https://pos-server.example";

    /// <summary>Xoá phiên. Giữ lại email để màn đăng nhập vẫn điền sẵn.</summary>
    public void ClearSession()
    {
        // Server, saved email, recent servers and bank accounts are kept; Save must still be
        // called to write the change.
        AccessToken = "";
        RefreshToken = "";
        BusinessId = "";
        LastRoute = "";
    }
}
