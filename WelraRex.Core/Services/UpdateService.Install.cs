using System.Diagnostics;

namespace WelraRex.Core.Services;

// ──────────────────────────────────────────── tải & cài đặt

public sealed partial class UpdateService
{
    /// <summary>
    /// Khởi động cài đặt. Windows: chạy setup.exe lặng rồi mở lại app. Linux: thay AppImage rồi mở lại.
    /// Trả về <c>false</c> nếu không tự cài được (đã mở sẵn file để người dùng tự xử lý).
    /// </summary>
    public bool StartInstall(string downloadedFile)
    {
#pragma warning disable CA1416
        if (OperatingSystem.IsWindows()) return InstallWindows(downloadedFile);
#pragma warning restore CA1416
        if (AppImagePath.Length > 0) return InstallAppImage(downloadedFile);

        OpenWithSystem(downloadedFile);
        return false;
    }

    private bool InstallWindows(string installer)
    {
        var self = Environment.ProcessPath ?? "";

        // Tiến trình này sắp tự thoát, nên việc chạy cài đặt lặng (/S) + mở lại app giao cho một script nền.
        // Script ghi bằng UTF-8 (không BOM), nên chuyển bảng mã console sang 65001 trước khi cmd đọc
        // tới các đường dẫn có dấu.
        var script = Path.Combine(Path.GetDirectoryName(installer)!, "cai-dat.cmd");
        var body = new System.Text.StringBuilder();
        body.AppendLine("@echo off");
        body.AppendLine("chcp 65001 >nul");
        body.AppendLine("timeout /t 4 /nobreak >nul");
        body.AppendLine($"start \"\" /wait \"{installer}\" /S");
        if (!string.IsNullOrEmpty(self)) body.AppendLine($"start \"\" \"{self}\"");
        body.AppendLine("del \"%~f0\"");
        File.WriteAllText(script, body.ToString(), System.Text.Encoding.Default);

        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"" + script + "\"",
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
        return true;
    }

    private bool InstallAppImage(string downloaded)
    {
        var current = AppImagePath;
        var script = Path.Combine(Path.GetDirectoryName(downloaded)!, "cai-dat.sh");
        var body = new System.Text.StringBuilder();
        body.Append("#!/bin/sh\n");
        body.Append("sleep 4\n");
        body.Append($"cp -f '{downloaded}' '{current}'\n");
        body.Append($"chmod +x '{current}'\n");
        body.Append($"nohup '{current}' >/dev/null 2>&1 &\n");
        body.Append("rm -- \"$0\"\n");
        File.WriteAllText(script, body.ToString());

        if (!OperatingSystem.IsWindows())
        {
            try { File.SetUnixFileMode(script, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead); }
            catch { /* lần gọi lệnh dưới đây vẫn chạy được */ }
        }
        Process.Start(new ProcessStartInfo { FileName = "/bin/sh", Arguments = "\"" + script + "\"", UseShellExecute = false });
        return true;
    }

    /// <summary>Mở file trong ứng dụng mặc định của hệ điều hành (phương án cuối khi không tự cài được).</summary>
    public static void OpenWithSystem(string path)
    {
        try
        {
#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", "\"" + path + "\"");
            }
            else
            {
                Process.Start("xdg-open", "\"" + path + "\"");
            }
#pragma warning restore CA1416
        }
        catch { /* người dùng tự mở thư mục chứa */ }
    }

    private static string SafeFileName(string? raw, string version)
    {
        var name = Path.GetFileName((raw ?? "").Trim());
        var sb = new System.Text.StringBuilder();
        foreach (var ch in name)
            if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_') sb.Append(ch);
        var safe = sb.ToString().Trim('.', '-', '_');
        if (safe.Length > 0) return safe;

        return !OperatingSystem.IsWindows()
            ? "WelraRex-" + version + ".AppImage"
            : "WelraRex-Setup-" + version + ".exe";
    }

    /// <summary>Dọn file tải về quá 2 ngày để thư mục không phình ra thêm dung lượng mỗi lần tải về.</summary>
    private static void CleanOldDownloads(string dir)
    {
        try
        {
            foreach (var f in Directory.GetFiles(dir))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-2))
                    TryDelete(f);
        }
        catch { /* không dọn được không sao */ }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { /* file đang bị chiếm dụng sẽ được dọn lần sau */ }
    }
}
