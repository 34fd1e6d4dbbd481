/*
 * Writes invoice HTML to a "bills" folder under the app configuration directory and opens it in
 * the operating system's default program, or saves it where the user picks. Print runs cleanup of
 * files older than three days before each write. Every public method returns an error message or
 * null instead of throwing. On Linux, opening tries a chain of launchers until one starts.
 */
using System.Diagnostics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Controls;

/// <summary>
/// Hỗ trợ in hoá đơn mà không phụ thuộc gói thư viện bên thứ ba:
/// <list type="bullet">
///   <item>Sinh tệp HTML đã được định dạng in (mã hoá UTF-8 nên hiển thị đúng tiếng Việt) trong
///   thư mục cấu hình của ứng dụng.</item>
///   <item>Mở tệp bằng chương trình mặc định của hệ điều hành — trên Linux thử xdg-open rồi các
///   trình duyệt quen thuộc để có thể in ngay bằng lệnh in của trình duyệt (Ctrl+P).</item>
///   <item>Cho phép lưu thành tệp tại vị trí người dùng chọn qua hộp thoại của Avalonia.</item>
/// </list>
/// </summary>
public static class BillPrinter
{
    /// <summary>
    /// Calls CreateDirectory on every access, which does nothing if the folder exists, so callers
    /// never see a missing folder.
    /// </summary>
    private static string BillFolder
    {
        get
        {
            var path = Path.Combine(AppSettings.ConfigDirectory, "bills");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Lưu hoá đơn thành tệp tạm rồi mở bằng trình xem mặc định. Trả về thông báo lỗi (null nếu thành công).
    /// </summary>
    public static string? Print(string html, string fileHint = "hoa-don")
    {
        // Blank or whitespace-only HTML is rejected before any file is touched.
        if (string.IsNullOrWhiteSpace(html)) return "Không có nội dung hoá đơn để in.";
        try
        {
            CleanOldFiles();
            var safeHint = SafeName(fileHint);
            // The timestamp has one-second resolution, so two prints with the same hint in the
            // same second write to the same file.
            var file = Path.Combine(BillFolder, $"{safeHint}-{DateTime.Now:yyyyMMdd-HHmmss}.html");
            // UTF-8 is written without a byte-order mark.
            File.WriteAllText(file, html, new UTF8Encoding(false));
            return OpenWithDefaultApp(file);
        }
        catch (Exception e)
        {
            return "Không tạo được tệp in: " + e.Message;
        }
    }

    /// <summary>Hộp thoại lưu tệp và ghi hoá đơn ra vị trí người dùng chọn. Trả về thông báo lỗi (null nếu thành công).</summary>
    public static async Task<string?> SaveAsAsync(Window owner, string html, string fileHint)
    {
        try
        {
            var provider = owner.StorageProvider;
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Lưu hoá đơn",
                SuggestedFileName = SafeName(fileHint) + ".html",
                DefaultExtension = "html",
                FileTypeChoices =
                [
                    new FilePickerFileType("Trang in hoá đơn") { Patterns = ["*.html"] },
                ],
            });
            // A cancelled picker returns null, the same as success, so callers show no error.
            if (file is null) return null; // người dùng tự huỷ, không xem là lỗi.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await writer.WriteAsync(html);
            return null;
        }
        catch (Exception e)
        {
            return "Không lưu được tệp: " + e.Message;
        }
    }

    /// <summary>Mở tệp bằng chương trình mặc định theo hệ điều hành. Trả về thông báo lỗi (null nếu thành công).</summary>
    private static string? OpenWithDefaultApp(string path)
    {
        try
        {
            // On Windows, shell execute opens the file with its associated program.
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                return null;
            }
            if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", $"\"{path}\"");
                return null;
            }
            // Linux: ưu tiên xdg-open (mở đúng trình duyệt mặc định cho trang in),
            // sau đó thử các trình duyệt phổ biến để lệnh in của trình duyệt sẵn dùng.
            if (TryStart("xdg-open", path)) return null;
            // Launchers are tried in this order, and the first whose process starts wins; its exit
            // code is never checked.
            if (TryStart("gio", "open", path)) return null;
            if (TryStart("firefox", path)) return null;
            if (TryStart("google-chrome", path)) return null;
            if (TryStart("chromium", path)) return null;
            return "Không tìm thấy trình duyệt để mở trang in.\nBạn có thể mở thủ công tệp:\n" + path;
        }
        catch (Exception e)
        {
            return "Không mở được trang in: " + e.Message + "\nTệp đã lưu tại:\n" + path;
        }
    }

    private static bool TryStart(string command, params string[] args)
    {
        try
        {
            // Each argument is passed to the program as one argument, spaces and all. Output is
            // redirected so that the child does not write to this app's console. A command that
            // cannot be found throws and is caught below as false.
            var psi = new ProcessStartInfo(command, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            // Disposing only releases the process handle; the launched program keeps running.
            using var p = Process.Start(psi);
            return p is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Xoá tệp hoá đơn quá 3 ngày để tránh thư mục phình to.</summary>
    private static void CleanOldFiles()
    {
        try
        {
            // The cutoff uses local time to match File.GetLastWriteTime, and only .html files in
            // the bills folder are checked.
            var cutoff = DateTime.Now.AddDays(-3);
            foreach (var f in Directory.GetFiles(BillFolder, "*.html"))
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
        }
        catch { /* dọn dẹp không quan trọng */ }
    }

    private static string SafeName(string raw)
    {
        // Spaces become hyphens, and only letters, digits and hyphens are kept. Hyphens are
        // trimmed from both ends. If nothing remains, for example with an input of "--", the name
        // falls back to "hoa-don".
        var normalized = Fmt.Normalize(raw).Replace(' ', '-');
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
            if (char.IsLetterOrDigit(c) || c == '-') sb.Append(c);
        var s = sb.ToString().Trim('-');
        return s.Length == 0 ? "hoa-don" : s;
    }
}
