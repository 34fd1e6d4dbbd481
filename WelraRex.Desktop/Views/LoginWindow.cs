/*
 * Builds the login window in code, with a gradient brand panel on the left and a form on the right
 * for server address, account type, username and password. When the window opens it focuses an
 * input and, if tokens were saved, tries to restore the previous session. Submitting checks the
 * fields, signs in through the shared session and loads the business context. If the user has more
 * than one business it asks which one to use, clears stored tokens when "remember" is off, then
 * opens the main window and closes itself. SetBusy and the _working flag stop a second submit
 * while a request runs and lock the form, and failures are shown in an inline error box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Navigation;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views;

public sealed class LoginWindow : Window
{
    private readonly AutoCompleteBox _server;
    private readonly TextBox _username, _password;
    private readonly CheckBox _remember;
    private readonly RadioButton _modeOwner, _modeStaff;
    private readonly Button _submit;
    private readonly Border _errorBox;
    private readonly TextBlock _errorText;
    private readonly ProgressBar _busy;
    private readonly StackPanel _formPanel;
    /// <summary>
    /// Only SetBusy changes this flag. While it is true, SubmitAsync returns at once, so pressing
    /// Enter or clicking again during a sign-in does not start a second one.
    /// </summary>
    private bool _working;
    /// <summary>
    /// This is taken from App.Session when the window is built, and the same instance is later
    /// handed to MainWindow.
    /// </summary>
    private readonly SessionService _session = App.Session;

    public LoginWindow()
    {
        Title = "Vận Hành 360 — Đăng nhập";
        Width = 1000; Height = 700; MinWidth = 900; MinHeight = 660;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Surface;
        TrySetIcon();

        // With MinimumPrefixLength 0 and the Contains filter, the dropdown can open with nothing
        // typed and matches text anywhere in an entry. The text starts as the saved server URL.
        _server = new AutoCompleteBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = BuildServerList(),
            FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 0,
            Watermark = "https://server.example",
            MinHeight = 42, FontSize = 13.5,
            Text = _session.Settings.ServerUrl,
        };
        _username = Input("email@congty.vn hoặc tên đăng nhập nhân viên", _session.Settings.SavedEmail); _username.MinHeight = 42; _username.FontSize = 13.5;
        _password = new TextBox { PasswordChar = '●', Watermark = "Mật khẩu", MinHeight = 42, FontSize = 13.5, CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 9) };
        // Enter in the password box submits. The returned task is discarded because SubmitAsync
        // handles its own exceptions and busy state.
        _password.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = SubmitAsync(); };
        // Enter in the username box moves focus to the password box instead of submitting.
        _username.KeyDown += (_, e) => { if (e.Key == Key.Enter) _password.Focus(); };
        _remember = new CheckBox { Content = "Ghi nhớ đăng nhập trên máy này", IsChecked = _session.Settings.RememberLogin };

        // Both radio buttons share the group "mode", so only one can be checked. Owner is the
        // default, and only _modeStaff's state is sent to SignInAsync.
        _modeOwner = new RadioButton { Content = "Chủ cơ sở / Quản lý", GroupName = "mode", IsChecked = true };
        _modeStaff = new RadioButton { Content = "Tài khoản nhân viên", GroupName = "mode" };

        _errorText = new TextBlock { Foreground = Danger, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _errorBox = new Border { Background = DangerSoft, CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 10), IsVisible = false,
            Child = Row(9, Icons.Get("alert", 18, Danger), _errorText) };
        _busy = new ProgressBar { IsIndeterminate = true, IsVisible = false, Height = 3, Margin = new Thickness(0, 2) };

        _submit = new Button { Content = "Đăng nhập", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 46, FontSize = 14.5, FontWeight = FontWeight.Bold, CornerRadius = new CornerRadius(10), Cursor = new Cursor(StandardCursorType.Hand) };
        _submit.Classes.Add("primary");
        _submit.Click += (_, _) => _ = SubmitAsync();

        // BuildForm places the controls created above, so it has to run after they are all
        // assigned.
        _formPanel = BuildForm();

        // The brand panel gets a fixed 380-pixel column and the form takes the rest of the width.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("380,*") };
        var left = BuildBrandPanel();
        Grid.SetColumn(left, 0);
        var right = new Border { Padding = new Thickness(52, 40), Child = new Panel { Children = { _formPanel } } };
        Grid.SetColumn(right, 1);
        layout.Children.Add(left);
        layout.Children.Add(right);
        Content = layout;

        Opened += async (_, _) =>
        {
            // If the username was filled in from the saved email, focus goes straight to the
            // password box.
            if (string.IsNullOrWhiteSpace(_username.Text)) _username.Focus(); else _password.Focus();
            // Auto-login runs after the window has opened, so the busy label and progress bar are
            // visible while the session is restored.
            await TryAutoLoginAsync();
        };
    }

    private void TrySetIcon()
    {
        // If the icon fails to load, the error is ignored and the window keeps its default icon.
        try
        {
            using var s = AssetLoader.Open(new Uri("avares://WelraRex/Assets/app.png"));
            Icon = new WindowIcon(new Avalonia.Media.Imaging.Bitmap(s));
        }
        catch { }
    }

    /// <summary>
    /// Danh sách máy chủ cho ô nhập (đã nhớ + mặc định).
    /// </summary>
    private List<string> BuildServerList()
    {
        var list = new List<string>(_session.Settings.RecentServers);
        foreach (var s in new[] { "https://server.example", "http://localhost:8080" })
            if (!list.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase))) list.Add(s);
        return list;
    }

    // ==================================================================
    // Panel thông điệp (bên trái)
    // ==================================================================

    private Control BuildBrandPanel()
    {
        // Biểu tượng trong hộp mờ — nền gradient vẫn xuyên qua
        Control Bullet(string iconKey, string title, string desc)
        {
            // A white fill at 0.14 opacity lets the gradient behind it show through.
            var box = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 0.14),
                Child = Icons.Get(iconKey, 21, Brushes.White),
                VerticalAlignment = VerticalAlignment.Top,
            };
            var texts = Col(2, new Control[]
            {
                new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                new TextBlock { Text = desc, FontSize = 11.5, Foreground = new SolidColorBrush(Color.Parse("#BFDBFE"), 1), TextWrapping = TextWrapping.Wrap },
            });
            texts.VerticalAlignment = VerticalAlignment.Center;
            // The icon column sizes to the icon, and the text column takes the rest of the width
            // so the description can wrap.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(box, 0);
            texts.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(texts, 1);
            grid.Children.Add(box); grid.Children.Add(texts);
            return new Border { Margin = new Thickness(0, 0, 0, 15), Child = grid };
        }

        var logo = new Border
        {
            Width = 62, Height = 62, CornerRadius = new CornerRadius(17), Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = "360", FontSize = 22, FontWeight = FontWeight.Black, Foreground = Brand, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };

        var content = Col(0, new Control[]
        {
            logo,
            new TextBlock { Text = "Vận Hành 360", FontSize = 25, FontWeight = FontWeight.Black, Foreground = Brushes.White, Margin = new Thickness(0, 18, 0, 4) },
            new TextBlock { Text = "Phần mềm quản lý vận hành đa loại hình", FontSize = 12.5, Foreground = new SolidColorBrush(Color.Parse("#BFDBFE"), 1), Margin = new Thickness(0, 0, 0, 26), TextWrapping = TextWrapping.Wrap },
            Bullet("store", "Bán lẻ / Dịch vụ", "Bán hàng, kho, công nợ, báo cáo VAT"),
            Bullet("chef", "Nhà hàng / Quán ăn", "Sơ đồ bàn, màn hình bếp, hoá đơn"),
            Bullet("billiard", "Quán Bida", "Tính giờ theo khung giá, bán kèm, thu tiền"),
            Bullet("pill", "Nhà thuốc", "Lô & hạn dùng, kê đơn, sổ kiểm soát"),
        });
        content.VerticalAlignment = VerticalAlignment.Center;

        var foot = new TextBlock { Text = "Giao diện tự thay đổi theo loại hình kinh doanh\ncủa tài khoản khi đăng nhập.", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#93C5FD"), 1), VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap };

        // The star row lets the content fill the space and stay vertically centered, while the
        // Auto row keeps the footer at the bottom.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(content, 0); Grid.SetRow(foot, 1);
        grid.Children.Add(content); grid.Children.Add(foot);

        return new Border
        {
            Padding = new Thickness(34, 36),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#2563EB"), 0),
                    new GradientStop(Color.Parse("#1E3A8A"), 1),
                }
            },
            Child = grid
        };
    }

    // ==================================================================
    // Form đăng nhập (bên phải)
    // ==================================================================

    private StackPanel BuildForm()
    {
        // The link starts the forgot-password flow and discards the returned task.
        var forgot = Button("Quên mật khẩu?", () => _ = ForgotPasswordAsync(), "link", compact: true);
        forgot.HorizontalAlignment = HorizontalAlignment.Right;

        var modeRow = Row(20, _modeOwner, _modeStaff);

        var serverHint = new TextBlock
        { Text = "Ví dụ: https://server.example — hoặc http://192.168.1.10:8080 nếu máy chủ đặt tại quán.", FontSize = 11, Foreground = InkFaint, TextWrapping = TextWrapping.Wrap };
        // Children appear in this order. The error box and progress bar sit just above the submit
        // button and stay hidden until they are needed.
        var form = Col(13,
            Text("Đăng nhập hệ thống", 23, FontWeight.Bold),
            Muted("Nhập tài khoản đã được cấp để vào phần mềm."),
            new Border { Height = 2 },
            Field("Địa chỉ máy chủ", _server),
            serverHint,
            Field("Loại tài khoản", modeRow),
            Field("Tài khoản", _username),
            Field("Mật khẩu", _password),
            _remember,
            _errorBox,
            _busy,
            _submit,
            forgot);
        // The width is capped at 440 so the form stays narrow on wide windows.
        form.MaxWidth = 440;
        form.HorizontalAlignment = HorizontalAlignment.Left;
        form.VerticalAlignment = VerticalAlignment.Center;
        return form;
    }

    private async Task TryAutoLoginAsync()
    {
        // If neither a refresh token nor an access token is saved, nothing is restored and the
        // form is left ready to use.
        if (string.IsNullOrEmpty(_session.Settings.RefreshToken) && string.IsNullOrEmpty(_session.Settings.AccessToken)) return;
        SetBusy(true, "Đang khôi phục phiên làm việc…");
        try
        {
            // The main window opens only when TryRestoreAsync returns true. If it returns false or
            // throws, the user stays on this screen with the form enabled again.
            if (await _session.TryRestoreAsync())
                await OpenMainWindowAsync();
        }
        catch { /* phiên cũ — ở lại màn đăng nhập */ }
        finally { SetBusy(false); }
    }

    private async Task SubmitAsync()
    {
        if (_working) return;
        // The server and username are trimmed, but the password is not, so leading or trailing
        // spaces in it are kept.
        var server = (_server.Text ?? "").Trim();
        var user = (_username.Text ?? "").Trim();
        var pass = _password.Text ?? "";
        // The checks run in order and stop at the first empty field. The username and password
        // boxes get focus when they fail, but the server box does not.
        if (string.IsNullOrWhiteSpace(server)) { ShowError("Vui lòng nhập địa chỉ máy chủ."); return; }
        if (string.IsNullOrWhiteSpace(user)) { ShowError("Vui lòng nhập tài khoản."); _username.Focus(); return; }
        if (string.IsNullOrWhiteSpace(pass)) { ShowError("Vui lòng nhập mật khẩu."); _password.Focus(); return; }

        // The checkbox value is stored before signing in, and it is read back further down to
        // decide whether to clear the saved tokens.
        _session.Settings.RememberLogin = _remember.IsChecked == true;
        SetBusy(true, "Đang đăng nhập…");
        try
        {
            // The staff flag is true only when the staff radio button is checked.
            await _session.SignInAsync(server, user, pass, _modeStaff.IsChecked == true);
            await _session.LoadBusinessContextAsync();

            // The picker appears only for more than one business. With zero or one, sign-in goes
            // straight on.
            if (_session.Businesses.Count > 1)
            {
                var picked = await PickBusinessAsync(_session.Businesses);
                // A null result means the picker was closed without a choice. The local session is
                // signed out and the user stays on the form. The finally block calls
                // SetBusy(false) again, which has no further effect.
                if (picked == null) { _session.SignOutLocal(); SetBusy(false); return; }
                await _session.SwitchBusinessAsync(picked);
            }

            // When "remember" is off, the tokens and saved email are blanked and saved only after
            // sign-in succeeds. On the next launch TryAutoLoginAsync then finds no tokens and
            // skips the restore.
            if (!_session.Settings.RememberLogin)
            {
                _session.Settings.AccessToken = "";
                _session.Settings.RefreshToken = "";
                _session.Settings.SavedEmail = "";
                _session.Settings.Save();
            }
            await OpenMainWindowAsync();
        }
        catch (ApiException ex)
        {
            // Network and timeout errors show their own message. Any other status 401 shows the
            // fixed wrong-credentials text, and everything else shows the exception message. For
            // example, code "NETWORK" with status 401 still shows ex.Message.
            ShowError(ex.Code == "NETWORK" || ex.Code == "TIMEOUT" ? ex.Message
                : ex.StatusCode == 401 ? "Sai tài khoản hoặc mật khẩu." : ex.Message);
        }
        catch (Exception ex) { ShowError("Lỗi không xác định: " + ex.Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Builds one button per business. A click records that business and closes the dialog, and the
    /// result is null if the dialog is closed any other way.
    /// </summary>
    private async Task<BusinessInfo?> PickBusinessAsync(List<BusinessInfo> list)
    {
        BusinessInfo? selected = null;
        Window? win = null;
        var col = Col(8, Array.Empty<Control>());
        foreach (var b in list)
        {
            // Each button's click handler captures its own item.
            var item = b;
            // The icon comes from the business type after MenuRegistry.NormalizeVertical.
            var iconBox = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(11), Background = BrandSoft,
                Child = Icons.Get(Icons.ForVertical(MenuRegistry.NormalizeVertical(item.BusinessType)), 22, Brand),
                VerticalAlignment = VerticalAlignment.Center
            };
            var texts = Col(4, new Control[]
            {
                Text(item.Name, 14, FontWeight.Bold),
                Muted(MenuRegistry.VerticalDisplayName(item.BusinessType) + " · Vai trò: " + MenuRegistry.RoleDisplayName(item.Role)),
            });
            texts.VerticalAlignment = VerticalAlignment.Center;
            texts.Margin = new Thickness(12, 0, 0, 0);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(iconBox, 0); Grid.SetColumn(texts, 1);
            row.Children.Add(iconBox); row.Children.Add(texts);

            var btn = new Button
            {
                Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 12),
                Background = Surface, BorderBrush = Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11), Cursor = new Cursor(StandardCursorType.Hand)
            };
            // win is assigned before the dialog is shown, so it is never null when a button is
            // clicked.
            btn.Click += (_, _) => { selected = item; win!.Close(); };
            col.Children.Add(btn);
        }

        // The height follows the content, up to 680, and the width is fixed at 540.
        win = new Window
        {
            Title = "Chọn cơ sở kinh doanh",
            Width = 540, SizeToContent = SizeToContent.Height, MaxHeight = 680,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = UI.Canvas,
            Content = new Border { Padding = new Thickness(22), Child = Col(14,
                Text("Bạn có quyền trên nhiều cơ sở", 16, FontWeight.Bold),
                Muted("Chọn cơ sở muốn làm việc. Giao diện sẽ hiển thị theo loại hình của cơ sở đó."),
                col) }
        };
        // ShowDialog is modal to the login window, and the await resumes only after the dialog
        // closes, so selected is final by then.
        await win.ShowDialog(this);
        return selected;
    }

    private async Task ForgotPasswordAsync()
    {
        // The email field is prefilled with the trimmed username.
        var email = Input("email@congty.vn", (_username.Text ?? "").Trim());
        var ok = await Dialog.FormAsync(this, "Quên mật khẩu",
            Col(10, Wrap("Nhập email đã đăng ký. Hệ thống sẽ gửi mã xác thực để đặt lại mật khẩu.", 13), Field("Email", email)),
            "Gửi mã", 460, async () =>
            {
                // The callback returns null when the request succeeds and an error text otherwise,
                // including when the email is empty. Only ApiException is turned into text.
                var e = (email.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(e)) return "Vui lòng nhập email.";
                try
                {
                    // The API base URL is set from whatever is in the server box, so a reset
                    // request can go out without signing in first.
                    _session.Api.BaseUrl = AppSettings.NormalizeUrl(_server.Text ?? "");
                    await _session.Service.ForgotPasswordAsync(e);
                    return null;
                }
                catch (ApiException ex) { return ex.Message; }
            });
        // The success notice appears only when the form dialog reports true.
        if (ok) await Dialog.SuccessAsync(this, "Đã gửi hướng dẫn đặt lại mật khẩu tới email của bạn.");
    }

    private async Task OpenMainWindowAsync()
    {
        // The main window is shown before this one closes, so one of them is always open.
        var main = new MainWindow(_session);
        main.Show();
        // StartAsync is awaited on the UI thread, so this window closes only after the main window
        // has started.
        await Dispatcher.UIThread.InvokeAsync(async () => await main.StartAsync());
        Close();
    }

    private void ShowError(string message)
    {
        _errorText.Text = message;
        // The message stays visible until the next SetBusy(true) hides it.
        _errorBox.IsVisible = true;
    }

    /// <summary>
    /// This is the only place that switches the busy state. Disabling the form panel also disables
    /// the submit button and the forgot link inside it.
    /// </summary>
    private void SetBusy(bool busy, string? label = null)
    {
        _working = busy;
        _busy.IsVisible = busy;
        // While busy, the button shows the caller's label or a default one, and it shows the
        // sign-in label again afterwards.
        _submit.Content = busy ? (label ?? "Đang xử lý…") : "Đăng nhập";
        _formPanel.IsEnabled = !busy;
        // Starting a new attempt hides any error left from the previous one.
        if (busy) _errorBox.IsVisible = false;
    }
}
