/*
 * Builds a modal prompt for an available release and returns whether the application should exit
 * once it closes. The window is assembled from the update details, then three buttons are wired:
 * skipping saves the version in the session settings, postponing cancels the shared token and
 * closes, and installing downloads through the service with live progress before passing the file
 * to StartInstall. The local shouldQuit flag is assigned only on the install path and is returned
 * after ShowDialog completes. SizeLabel formats the file size badge.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Controls;

/// <summary>
/// Update flow UI: ask the user → download with progress → verify → install and restart.
/// </summary>
public static class UpdateDialog
{
    /// <summary>
    /// The result is true only when StartInstall returned true; skipping, postponing, a cancelled
    /// download or an error all leave it false.
    /// </summary>
    public static async Task<bool> ShowAsync(Window? owner, UpdateService service, UpdateCheckResult update)
    {
        var win = new Window
        {
            Title = "Cập nhật phần mềm",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 720,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = UI.Canvas,
            ShowInTaskbar = false,
        };

        var shouldQuit = false;
        // The download receives this token, and the postpone button cancels it, so the same button
        // stops a running download and closes the window. Closing the window by any other way
        // cancels it too.
        var cts = new CancellationTokenSource();
        win.Closed += (_, _) => cts.Cancel();

        var versionIcon = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new(13),
            Background = UI.BrandSoft,
            Child = Icons.Get("box-down", 24, UI.Brand),
        };
        var versionText = UI.Col(3,
            UI.Text($"Đã có phiên bản {update.LatestVersion}", 16, FontWeight.Bold),
            UI.Muted($"Bạn đang dùng {update.CurrentVersion}"));

        var headline = UI.Row(12, versionIcon, versionText);
        // The checksum badge reflects only whether Sha256 holds any non-whitespace text; nothing
        // is checked here.
        var chips = UI.Row(8,
            UI.Badge(SizeLabel(update.FileSize), UI.LineSoft, UI.InkMuted),
            UI.Badge(OperatingSystem.IsWindows() ? "Windows" : "Linux", UI.LineSoft, UI.InkMuted),
            string.IsNullOrWhiteSpace(update.Sha256)
                ? UI.Badge("Không có mã kiểm tra", UI.WarningSoft, UI.Warning)
                : UI.Badge("Có mã kiểm tra SHA-256", UI.SuccessSoft, UI.Success));

        Control notes;
        if (!string.IsNullOrWhiteSpace(update.ReleaseNotes))
        {
            notes = new Border
            {
                Background = UI.Canvas,
                CornerRadius = new(10),
                Padding = new Thickness(13, 11),
                Child = UI.Wrap(update.ReleaseNotes.Trim(), 12.5, UI.Ink),
            };
        }
        else
            notes = UI.Muted("Không có ghi chú phát hành.");

        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = 0, Height = 8, IsVisible = false };
        var status = UI.Muted("");
        status.IsVisible = false;

        // CanSelfInstall decides between the self-replacing flow and handing the file to the
        // system installer; the platform only changes the wording of the first case.
        var info = UI.Wrap(UpdateService.CanSelfInstall
            ? OperatingSystem.IsWindows()
                ? "Phần mềm sẽ tự đóng, cài bản mới rồi mở lại. Windows sẽ hỏi quyền quản trị — chọn Yes."
                : "Phần mềm sẽ tự đóng, thay bản mới rồi mở lại."
            : "Máy đang chạy bản cài từ gói .deb nên cần quyền quản trị: phần mềm sẽ tải file về và mở trình cài đặt của hệ thống để bạn xác nhận.",
            12, UI.InkMuted);

        var body = UI.Col(14, headline, chips, UI.Heading("Có gì mới"), notes, info, bar, status);

        // The variable is declared before it is assigned so the install handler can refer to its
        // own button; the null-forgiving use in the handler relies on the assignment below
        // finishing before any click.
        Button? install = null;
        var skip = UI.GhostButton("Bỏ qua bản này", () =>
        {
            // The setting is saved before closing, so the choice persists even though the method
            // returns false.
            service.Session.Settings.SkippedVersion = update.LatestVersion;
            service.Session.Settings.Save();
            win.Close();
        });
        var later = UI.GhostButton("Để sau", () =>
        {
            cts.Cancel();
            win.Close();
        });
        install = UI.Button("Cập nhật ngay", async () =>
        {
            // Skip is disabled and postpone is relabelled so that, during a download, the only
            // available action is the cancel path through cts.
            install!.IsEnabled = false;
            skip.IsEnabled = false;
            later.Content = "Huỷ tải";
            bar.IsVisible = true;
            status.IsVisible = true;
            status.Text = "Đang tải bộ cài…";
            var progress = new Progress<double>(p =>
                Dispatcher.UIThread.Post(() =>
                {
                    // A negative value switches the bar to indeterminate mode; otherwise a value
                    // such as 0.42 sets the bar to 0.42 and the status to 42%.
                    if (p < 0)
                    {
                        bar.IsIndeterminate = true;
                    }
                    else
                    {
                        bar.IsIndeterminate = false;
                        bar.Value = p;
                        status.Text = $"Đang tải bộ cài… {p * 100:0}%";
                    }
                }));
            try
            {
                var path = await service.DownloadAsync(update, progress, cts.Token);
                status.Text = "Đã kiểm tra file hợp lệ. Đang khởi động bộ cài…";
                bar.IsIndeterminate = true;
                // When this is false, the system installer was opened and the user must finish the
                // install manually, so the downloaded file's path is shown before closing.
                shouldQuit = service.StartInstall(path);
                if (!shouldQuit)
                    await Dialog.InfoAsync(owner, "Đã tải xong", "Trình cài đặt của hệ thống đã được mở. Làm theo hướng dẫn để hoàn tất, sau đó mở lại phần mềm.\n\nFile đã tải:\n" + path);
                win.Close();
            }
            catch (OperationCanceledException)
            {
                // After cancellation the status stays visible with the cancelled message and the
                // buttons return to their initial state; the general error branch hides the status
                // and shows the message instead.
                bar.IsVisible = false;
                status.Text = "Đã huỷ tải.";
                install.IsEnabled = true;
                skip.IsEnabled = true;
                later.Content = "Để sau";
            }
            catch (Exception ex)
            {
                bar.IsVisible = false;
                status.IsVisible = false;
                install.IsEnabled = true;
                skip.IsEnabled = true;
                later.Content = "Để sau";
                await Dialog.ErrorAsync(owner, ex.Message);
            }
        }, "primary", true);

        var foot = UI.Row(8, skip, UI.Spacer(), later, install);
        win.Content = new Border { Padding = new Thickness(22), Child = UI.Col(16, body, UI.Divider(), foot) };

        await win.ShowDialog(owner);
        return shouldQuit;
    }

    /// <summary>
    /// Zero or negative sizes show a dash; for example 5,242,880 bytes gives 5.0 MB, and the dot
    /// decimal separator is then replaced with a comma, giving "5,0 MB".
    /// </summary>
    private static string SizeLabel(long bytes)
    {
        if (bytes <= 0) return "—";
        double b = bytes;
        if (b < 1024) return $"{bytes} B";
        if (b < 1024 * 1024) return $"{b / 1024:0} KB";
        if (b < 1024 * 1024 * 1024) return $"{b / 1024 / 1024:0.0} MB".Replace('.', ',');
        return $"{b / 1024 / 1024 / 1024:0.00} GB".Replace('.', ',');
    }
}
