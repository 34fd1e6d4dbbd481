using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelraRex.Core.Api;
using WelraRex.Core.Models;

namespace WelraRex.Core.Services;

/// <summary>
/// Tự cập nhật THEO HỆ ĐIỀU HÀNH:
///
///   Windows : tải bộ cài về rồi CHẠY CÀI ĐẶT LẶNG (/S), xong mở lại ứng dụng.
///   Linux   : khi chạy từ AppImage, ghi đè chính file đang chạy rồi khởi động lại.
///   Khác    : chỉ tải file về, mở bằng ứng dụng mặc định để người dùng tự cài.
/// </summary>
public sealed partial class UpdateService
{
    private readonly SessionService _session;
    private readonly HttpClient _http;

    public UpdateService(SessionService session)
    {
        _session = session;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("WelraRex-Desktop-Updater/1.0");
    }

    public SessionService Session => _session;

    // --------------------------------------------------------------- phiên bản hiện tại

    /// <summary>
    /// Phiên bản của chính ứng dụng đang chạy, lấy từ assembly.
    /// InformationalVersion có thể chứa thêm hậu tố git ("1.2.14+abc123") — chỉ lấy phần phiên bản chính.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            var asm = Assembly.GetEntryAssembly();
            var info = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                int plus = info.IndexOf('+');
                return (plus > 0 ? info[..plus] : info).Trim();   // bỏ +<git-sha> nếu có
            }
            return asm?.GetName().Version?.ToString(3) ?? "1.0.0"; // dự phòng tuyệt đối: bản 3 thành phần
        }
    }

    /// <summary>Nền tảng hiện tại (windows/linux).</summary>
    public static string Platform
    {
#pragma warning disable CA1416
        get => OperatingSystem.IsWindows() ? "windows" : "linux";
#pragma warning restore CA1416
    }

    /// <summary>Đường dẫn AppImage đang chạy (biến môi trường APPIMAGE); rỗng nếu không chạy từ AppImage.</summary>
    public static string AppImagePath => Environment.GetEnvironmentVariable("APPIMAGE") ?? "";

    /// <summary>Tự cài được khi chạy trên Windows hoặc từ AppImage.</summary>
    public static bool CanSelfInstall => OperatingSystem.IsWindows() || AppImagePath.Length > 0;

    // --------------------------------------------------------------- kiểm tra

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var current = CurrentVersion;
        var host = _session.Api.BaseUrl.TrimEnd('/');
        if (string.IsNullOrEmpty(host))
            return UpdateCheckResult.None(current, "Chưa kết nối máy chủ.");

        AppVersionResponse? manifest;
        try
        {
            var json = await _http.GetStringAsync(host + "/api/v1/app-version", ct)
                .ConfigureAwait(false);
            manifest = JsonSerializer.Deserialize<AppVersionResponse>(json, ApiClient.Json);
        }
        catch (Exception e)
        {
            return UpdateCheckResult.None(current, "Không hỏi được máy chủ về phiên bản mới: " + e.Message);
        }

        var release = Platform == "windows" ? manifest?.Windows : manifest?.Linux;
        if (release is null || !release.HasFile)
            return UpdateCheckResult.None(current, "Máy chủ chưa có bản cài cho nền tảng này.");

        if (!IsNewer(release.Version, current))
            return UpdateCheckResult.None(current);

        var path = release.DownloadPath.StartsWith('/') ? release.DownloadPath : "/" + release.DownloadPath;
        return new UpdateCheckResult
        {
            HasUpdate = true,
            CurrentVersion = current,
            LatestVersion = Normalize(release.Version),
            ReleaseNotes = release.ReleaseNotes,
            FileSize = release.FileSize,
            FileName = release.FileName,
            DownloadUrl = host + path,
            Sha256 = release.Sha256,
        };
    }

    /// <summary>So sánh phiên bản theo số — không tin tưởng so chuỗi.</summary>
    public static bool IsNewer(string remote, string local)
    {
        var r = ParseParts(remote);
        var l = ParseParts(local);
        if (r.Count == 0) return false;
        for (var i = 0; i < Math.Max(r.Count, l.Count); i++)
        {
            var a = i < r.Count ? r[i] : 0;
            var b = i < l.Count ? l[i] : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    private static List<int> ParseParts(string? version)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(version)) return list;
        var buf = new StringBuilder();
        foreach (var ch in version)
        {
            if (char.IsDigit(ch)) { buf.Append(ch); continue; }
            if (buf.Length > 0) { list.Add(int.Parse(buf.ToString())); buf.Clear(); }
        }
        if (buf.Length > 0) list.Add(int.Parse(buf.ToString()));
        return list;
    }

    public static string Normalize(string version)
    {
        var trimmed = (version ?? "").Trim();
        return trimmed.StartsWith('v') || trimmed.StartsWith('V') ? trimmed[1..] : trimmed;
    }
}
