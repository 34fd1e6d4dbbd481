using WelraRex.Core.Api;
using WelraRex.Core.Models;

namespace WelraRex.Core.Services;

// ──────────────────────────────────────────── tải bộ cài

public sealed partial class UpdateService
{
    /// <summary>
    /// Tải file cài về thư mục "updates" trong thư mục cấu hình và trả về đường dẫn file.
    /// File không khớp mã kiểm tra của máy chủ bị xoá và báo lỗi.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateCheckResult update,
        IProgress<double> progress, CancellationToken ct = default)
    {
        var dir = Path.Combine(AppSettings.ConfigDirectory, "updates");
        Directory.CreateDirectory(dir);
        CleanOldDownloads(dir);

        var file = SafeFileName(update.FileName, update.LatestVersion);
        var path = Path.Combine(dir, file);

        using var response = await _http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength ?? update.FileSize;
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            progress?.Report(total > 0 ? (double)done / total : -1);
        }
        await target.DisposeAsync().ConfigureAwait(false);

        // So mã kiểm tra trước khi cho chạy — file lỗi tải về tuyệt đối không được thực thi.
        if (!string.IsNullOrWhiteSpace(update.Sha256))
        {
            var actual = await Sha256OfAsync(path, ct).ConfigureAwait(false);
            if (!actual.Equals(update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(path);
                throw new InvalidOperationException(
                    "File tải về không khớp mã kiểm tra của máy chủ nên đã bị huỷ. "
                    + "Có thể mạng lỗi hoặc file bị thay đổi trên đường truyền. Vui lòng thử lại.");
            }
        }
        return path;
    }
}
