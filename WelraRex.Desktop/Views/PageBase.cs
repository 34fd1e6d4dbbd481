/*
 * Base class for content pages. LoadAsync cancels any earlier token and shows a loading view. It
 * then awaits the subclass's FetchAsync, and Render wraps the output of Build in a header grid,
 * skipped when Embedded. Finally a DispatcherTimer is started that calls RefreshAsync silently.
 * RefreshAsync and RunAsync reuse the current token, so Leave, or a newer LoadAsync cancelling it,
 * keeps a pending fetch from rendering stale data. The shared cards read and save Session.Settings
 * per business id. Bills get a QR from Session.BuildBillQr before opening in a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using WelraRex.Desktop.Views.Pages;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views;

/// <summary>
/// Khung chung cho mọi trang nội dung: tiêu đề + nút tác vụ, vùng " đang tải / lỗi / nội dung",
/// khả năng tự làm mới định kỳ. Trang con chỉ việc khai báo tải gì và dựng nội dung gì trong Build().
/// </summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// One source shared by LoadAsync, RefreshAsync and RunAsync (through RefreshAsync). LoadAsync
    /// cancels the old source and creates a new one, so an earlier slow fetch sees cancellation
    /// instead of rendering over newer data.
    /// </summary>
    private CancellationTokenSource? _cts; // token hiện hành; huỷ khi rời trang
    /// <summary>
    /// Holds the running auto-refresh timer; null when auto refresh is off or after Leave.
    /// </summary>
    private DispatcherTimer? _timer;

    /// <summary>Tiêu đề hiển thị ở đầu trang</summary>
    protected abstract string PageTitle { get; }

    /// <summary>Dòng mô tả ngắn dưới tiêu đề</summary>
    protected abstract string PageSubtitle { get; }

    protected SessionService Session { get; }
    protected ApiService Api => Session.Service;
    /// <summary>
    /// Throws InvalidOperationException while the page is not attached, and fails the cast if the
    /// top level is not a Window. Every error dialog here goes through Owner, so those paths need
    /// the page to be in a window.
    /// </summary>
    protected Window Owner => (Window)(TopLevel.GetTopLevel(this)
        ?? throw new InvalidOperationException("Trang chưa gắn vào cửa sổ"));
    /// <summary>Vùng nội dung; Render nạp vào đây, còn khung bên ngoài (tiêu đề) không đổi</summary>
    protected ContentControl Host { get; private set; } = new ContentControl();

    /// <summary>
    /// Only shows the loading placeholder; nothing here starts a fetch, so the caller must call
    /// LoadAsync.
    /// </summary>
    protected PageBase(SessionService session)
    {
        Session = session;
        Content = Loading();
    }

    /// <summary>Nút tác vụ ở góc phải tiêu đề, vd nút nạp lại</summary>
    protected virtual Control[] HeaderActions() => Array.Empty<Control>();

    /// <summary>Số giây tự tải lại dữ liệu nền, 0 là tắt</summary>
    protected virtual int AutoRefreshSeconds => 0;

    /// <summary>
    /// Đang hiển thị bên trong một trang khác (vd sổ quỹ nằm trong trang Chi phí).
    /// Khi đó không tự tạo tiêu đề, để trang cha quản lý khung chung.
    /// </summary>
    public bool Embedded { get; init; }

    public Action<string>? Navigate { get; set; }

    /// <summary>
    /// Full load with a visible loading state. It shows Loading, awaits FetchAsync, renders, then
    /// starts the timer. Any failure replaces the content with an error box whose retry button
    /// calls LoadAsync again.
    /// </summary>
    public async Task LoadAsync()
    {
        // Cancels the previous load or refresh so its results are dropped once this call
        // supersedes it.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Replaces whatever was shown, including an error box from a failed attempt.
        Content = Loading();
        try
        {
            await FetchAsync(ct);
            // FetchAsync may finish normally even after cancellation. This check stops a load that
            // Leave or a newer LoadAsync cancelled from drawing its data.
            if (ct.IsCancellationRequested) return;
            Render();
            // The timer starts only after a successful render. StartAutoRefresh stops any earlier
            // timer first.
            StartAutoRefresh();
        }
        catch (OperationCanceledException) { }
        // A load that was superseded or left while it failed shows no error over the newer content.
        catch (ApiException ex) { if (!ct.IsCancellationRequested) Content = ErrorBox(ex.Message, () => _ = LoadAsync()); }
        catch (Exception ex) { if (!ct.IsCancellationRequested) Content = ErrorBox("Lỗi không xác định: " + ex.Message, () => _ = LoadAsync()); }
    }

    /// <summary>Nạp (hoặc nạp lại trong lúc đang hiển thị). Gán vào các trường để Build dùng.</summary>
    protected abstract Task FetchAsync(CancellationToken ct);

    /// <summary>Dựng nội dung từ dữ liệu vừa nạp thành công</summary>
    protected abstract Control Build();


    /// <summary>Nạp lại dữ liệu; <paramref name="silent"/> thì không báo lỗi, dùng cho tự làm mới nền</summary>
    public async Task RefreshAsync(bool silent = false)
    {
        // Reuses the current token and creates a source only when none exists, so an in-flight
        // LoadAsync is not cancelled. After Leave the token stays cancelled, and refreshes then
        // never render until LoadAsync creates a new source.
        var ct = (_cts ??= new CancellationTokenSource()).Token;
        try
        {
            await FetchAsync(ct);
            // Renders straight over the current content without the loading view, so the page does
            // not flash while data reloads.
            if (!ct.IsCancellationRequested) Render();
        }
        catch (OperationCanceledException) { }
        catch (ApiException ex)
        {
            // Silent mode is used by timer ticks and after writes. A failed background fetch then
            // keeps the last good content instead of opening a dialog every interval.
            if (!silent) await Dialog.ErrorAsync(Owner, ex.Message);
        }
        catch (Exception ex)
        {
            // Unexpected errors show the bare message here, without the prefix that LoadAsync and
            // RunAsync add.
            if (!silent) await Dialog.ErrorAsync(Owner, ex.Message);
        }
    }

    private void Render()
    {
        // A fresh Host is created before Build so Build can place it in the new tree. An Avalonia
        // control can have only one parent, so reusing the Host still attached to the old tree
        // would fail.
        Host = new ContentControl();

        var body = Build();
        // Embedded pages show only the body; the parent page supplies the header.
        if (Embedded) { Content = body; return; }

        // The Auto row sizes to the header and the star row gives the body the remaining height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        // HeaderActions is called on every render, so header buttons are rebuilt each time along
        // with the body.
        var header = PageHeader(PageTitle, PageSubtitle, HeaderActions());
        Grid.SetRow(header, 0); Grid.SetRow(body, 1);
        grid.Children.Add(header);
        grid.Children.Add(body);
        Content = grid;
    }

    private void StartAutoRefresh()
    {
        // Stopping first keeps repeated LoadAsync calls from stacking timers that would each
        // trigger refreshes.
        StopAutoRefresh();
        // Zero or a negative value leaves auto refresh off.
        if (AutoRefreshSeconds <= 0) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(AutoRefreshSeconds) };
        // Ticks always refresh silently.
        _timer.Tick += async (_, _) => await RefreshAsync(true);
        _timer.Start();
    }

    private void StopAutoRefresh()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>Rời trang: ngừng tự làm mới và huỷ mọi công việc còn treo</summary>
    public virtual void Leave()
    {
        // The timer stops before the token is cancelled, so no new tick starts a refresh after
        // cancellation.
        StopAutoRefresh();
        _cts?.Cancel();
    }

    /// <summary>Báo nhỏ ở góc màn hình; dùng cho thao tác thành công không cần chặn người dùng</summary>
    protected void Notify(string message) => Toast.Success(this, message);

    /// <summary>Chạy tác vụ ghi rồi nạp lại trang, tự bắt lỗi</summary>
    protected async Task RunAsync(Func<Task> action, string? successMessage = null, bool reload = true)
    {
        // Runs a write, then optionally reloads and shows a toast. If the action throws, the
        // reload and toast are skipped and an error dialog is shown. The reload is silent, so a
        // failed reload after a successful write shows no error and the toast still appears.
        try
        {
            await action();
            // The reload comes before the toast, so the message appears over updated content.
            if (reload) await RefreshAsync(true);
            if (!string.IsNullOrEmpty(successMessage)) Notify(successMessage!);
        }
        catch (ApiException ex)
        {
            await Dialog.ErrorAsync(Owner, ex.Message);
        }
        catch (Exception ex)
        {
            await Dialog.ErrorAsync(Owner, "Lỗi không xác định: " + ex.Message);
        }
    }

    // ---------- Các khối dùng chung giữa trang bán lẻ và khách sỉ ----------

    /// <summary>Nút nạp lại dữ liệu của trang, giống nhau ở mọi màn</summary>
    protected Control RefreshButton() => GhostButton("↻ Làm mới", () => _ = RefreshAsync());

    /// <summary>
    /// Ghim mã QR VietQR đúng số tiền vào bill rồi mở. Dùng cho hoá đơn máy chủ trả về chưa có QR,
    /// còn hoá đơn dựng trên máy thì dùng ShowLocalBillAsync.
    /// </summary>
    protected async Task ShowBackendBillAsync(string title, string html, string invoiceNo, double total, DateTimeOffset issuedAt, bool printNow = false)
    {
        // Builds a QR payload and caption from invoice number, total and issue time. It injects
        // them into the HTML from the server, makes the page auto-print, then opens the bill
        // dialog with the invoice number, or with printNow opens the page for printing at once.
        var (payload, caption) = Session.BuildBillQr(invoiceNo, total, issuedAt);
        html = BillHtml.InjectQr(html, payload, caption);
        html = BillHtml.EnsureAutoPrint(html);
        if (printNow) { if (BillPrinter.Print(html, invoiceNo) is { } error) await Dialog.ErrorAsync(Owner, error); return; }
        await Dialog.ShowBillAsync(Owner, title, html, invoiceNo);
    }

    /// <summary>Khổ giấy, bật tắt tự mở in sau khi thu tiền và khai báo ngân hàng cho mã QR</summary>
    protected Control PrintSettingsCard()
    {
        // Print and bank settings are stored locally. The bank account is looked up by the current
        // business id, so each business on this machine keeps its own account.
        var st = Session.Settings;
        var businessId = Session.Business?.Id ?? "";
        var bank = st.BankFor(businessId);

        var papers = new[] { "80mm (phổ biến)", "58mm (máy mini)" };
        // Any stored paper size other than "58mm" preselects the 80mm label, and saving then
        // writes "80mm".
        var paper = Combo(papers, st.PaperSize == BillHtml.Paper58 ? papers[1] : papers[0], 220);
        var autoPrint = new CheckBox { Content = "Tự mở trang in ngay sau khi thu tiền", IsChecked = st.AutoPrintAfterPayment };

        var bin = Input("Mã BIN 6 số, ví dụ 970436", bank.BankBin, 200);
        var bankName = Input("Tên ngân hàng", bank.BankName);
        var accNo = Input("Số tài khoản nhận tiền", bank.AccountNumber);
        var holder = Input("Tên chủ tài khoản (không dấu)", bank.AccountHolder);

        var preview = new ContentControl();

        // Builds the preview from the current text boxes, not from saved settings, so unsaved
        // edits show immediately. It always uses a fixed sample amount of 150000. With no account
        // it falls back to an invoice lookup code built from the business name.
        void refreshPreview()
        {
            var b = new BankAccountInfo
            {
                BankBin = (bin.Text ?? "").Trim(), BankName = (bankName.Text ?? "").Trim(),
                AccountNumber = (accNo.Text ?? "").Trim(), AccountHolder = (holder.Text ?? "").Trim()
            };
            // Chưa có tài khoản thì vẫn dựng mẫu QR tra cứu để người dùng thấy bill sẽ như thế nào
            var payload = b.IsEmpty
                ? VietQr.BuildInvoiceLookup(Session.Business?.Name ?? "", "HD-XEM-THU", 150000, DateTimeOffset.Now)
                : VietQr.BuildPayload(b.BankBin, b.AccountNumber, 150000, "HD XEM THU");
            // Renders at scale 4. An empty byte array means no QR could be drawn, and a message
            // replaces the image.
            var png = VietQr.RenderPng(payload, 4);
            if (png.Length == 0) { preview.Content = Muted("Chưa dựng được mã QR."); return; }
            // The PNG bytes are decoded into an Avalonia bitmap for the Image control.
            using var ms = new MemoryStream(png);
            var bmp = new Bitmap(ms);
            preview.Content = Col(6,
                new Border
                {
                    Width = 132, Height = 132, Background = Brushes.White,
                    BorderBrush = Line, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8),
                    Padding = new Avalonia.Thickness(6), HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new Image { Source = bmp, Stretch = Stretch.Uniform }
                },
                Faint(b.IsEmpty
                    ? "Chưa khai báo ngân hàng — bill in mã tra cứu hoá đơn."
                    : "Mã chuyển khoản mẫu 150.000đ — quét thử bằng app ngân hàng để kiểm tra."));
        }
        // The preview redraws when BIN, account number or holder loses focus; edits to the bank
        // name do not trigger it.
        foreach (var t in new[] { bin, accNo, holder }) t.LostFocus += (_, _) => refreshPreview();
        refreshPreview();

        var save = PrimaryButton("Lưu cấu hình in", () =>
        {
            var binV = (bin.Text ?? "").Trim();
            var accV = (accNo.Text ?? "").Trim();
            // An empty BIN is accepted, meaning no bank account. Any non-empty BIN must be exactly
            // 6 digits, so "97043" and "97043A" are rejected.
            if (binV.Length > 0 && (binV.Length != 6 || !binV.All(char.IsAsciiDigit)))
            { _ = Dialog.ErrorAsync(Owner, "Mã BIN ngân hàng phải đúng 6 chữ số. Ví dụ Vietcombank là 970436."); return; }
            // A BIN without an account number is rejected. An account number without a BIN passes
            // this check.
            if (binV.Length > 0 && accV.Length == 0)
            { _ = Dialog.ErrorAsync(Owner, "Đã nhập mã BIN thì phải nhập số tài khoản nhận tiền."); return; }
            // The selected label is mapped back to the stored value by comparing it with the
            // second label.
            st.PaperSize = paper.SelectedItem as string == papers[1] ? BillHtml.Paper58 : BillHtml.Paper80;
            st.AutoPrintAfterPayment = autoPrint.IsChecked == true;
            st.SetBankFor(businessId, new BankAccountInfo
            {
                BankBin = binV, BankName = (bankName.Text ?? "").Trim(),
                AccountNumber = accV, AccountHolder = (holder.Text ?? "").Trim()
            });
            // Paper size, auto-print and the bank account are saved together, then the preview is
            // redrawn from the same values.
            st.Save();
            refreshPreview();
            Notify("Đã lưu cấu hình in hoá đơn.");
        });

        return Card(Col(12,
            Row(8, Icons.Get("printer", 18, Brand), Heading("In hoá đơn")),
            Field("Khổ giấy máy in", paper), autoPrint,
            Divider(),
            Heading("Mã QR chuyển khoản trên hoá đơn"),
            Wrap("Khai báo tài khoản nhận tiền để bill in kèm mã VietQR đúng số tiền và mã hoá đơn — khách quét là chuyển được ngay. Bỏ trống thì bill in mã tra cứu hoá đơn.", 12, InkMuted),
            FormRow(Field("Mã BIN ngân hàng", bin), Field("Tên ngân hàng", bankName)),
            FormRow(Field("Số tài khoản", accNo), Field("Chủ tài khoản", holder)),
            preview, save,
            Faint("Cấu hình này lưu trên máy hiện tại, áp dụng cho cơ sở đang đăng nhập.")), 16);
    }

    /// <summary>Các tuỳ chọn chỉ áp trên riêng máy này (không đổi dữ liệu trên máy chủ)</summary>
    protected Control LocalOptionsCard()
    {
        var st = Session.Settings;
        // MoneyBox is reused here as a numeric box for seconds.
        var floorRefresh = MoneyBox(st.FloorRefreshSeconds, 140);
        var kdsRefresh = MoneyBox(st.KdsRefreshSeconds, 140);
        var rememberChk = new CheckBox { Content = "Ghi nhớ đăng nhập trên máy này", IsChecked = st.RememberLogin };
        var save = PrimaryButton("Lưu tuỳ chọn máy", () =>
        {
            // Clamps to 5–300 seconds: "2" becomes 5 and "900" becomes 300. The boxes are
            // rewritten just below, so they show the clamped values.
            st.FloorRefreshSeconds = Math.Clamp((int)ParseMoney(floorRefresh.Text), 5, 300);
            st.KdsRefreshSeconds = Math.Clamp((int)ParseMoney(kdsRefresh.Text), 5, 300);
            st.RememberLogin = rememberChk.IsChecked == true;
            // Turning off remember-login clears the stored tokens and email when Save is pressed,
            // not when the box is unchecked.
            if (!st.RememberLogin) { st.AccessToken = ""; st.RefreshToken = ""; st.SavedEmail = ""; }
            st.Save();
            floorRefresh.Text = Fmt.Number(st.FloorRefreshSeconds);
            kdsRefresh.Text = Fmt.Number(st.KdsRefreshSeconds);
            Notify("Đã lưu tuỳ chọn trên máy này.");
        });

        var autoCheck = new CheckBox
        {
            Content = "Tự kiểm tra bản mới khi mở phần mềm",
            IsChecked = st.AutoCheckUpdate
        };
        // Unlike the other options, this setting is saved as soon as it is toggled, without the
        // Save button.
        autoCheck.IsCheckedChanged += (_, _) => { st.AutoCheckUpdate = autoCheck.IsChecked == true; st.Save(); };

        var checkNow = GhostButton("Kiểm tra bản mới", () =>
        {
            st.SkippedVersion = "";   // kiểm tra tay thì muốn hỏi lại dù trước đây đã bỏ qua
            st.Save();
            // The update check runs only when the owner is a MainWindow; otherwise the button just
            // clears the skipped version.
            if (Owner is MainWindow mw) _ = mw.CheckUpdateManuallyAsync();
        });

        var updateSection = Col(8,
            Row(8, Icons.Get("box-down", 16, Brand), Heading("Cập nhật phần mềm")),
            SalesHistoryPage.Row("Phiên bản đang dùng", UpdateService.CurrentVersion),
            autoCheck,
            checkNow,
            Faint(UpdateService.CanSelfInstall
                ? "Bản mới sẽ tự tải, kiểm tra mã SHA-256 rồi cài đè và mở lại phần mềm."
                : "Máy đang chạy bản cài từ gói .deb: phần mềm tải file về rồi mở trình cài đặt của hệ thống để bạn xác nhận."));

        // The order of children matters: refresh fields are inserted at index 3 below, after the
        // heading and the two info rows and before the first divider.
        var body = Col(12,
            Heading("Tuỳ chọn phần mềm trên máy này"),
            SalesHistoryPage.Row("Máy chủ đang kết nối", Session.Api.BaseUrl),
            SalesHistoryPage.Row("Tệp cấu hình", AppSettings.ConfigPath),
            Divider(),
            rememberChk, save,
            Faint("Tuỳ chọn này chỉ áp dụng cho máy tính hiện tại, không đồng bộ lên máy chủ."),
            Divider(),
            updateSection);

        var refreshFields = new List<Control>();
        // Each refresh field appears only if the session can access the matching screen; with
        // neither, no form row is added.
        if (Session.CanAccess("r-floor") || Session.CanAccess("b-floor"))
            refreshFields.Add(Field("Tự làm mới sơ đồ bàn (giây)", floorRefresh));
        if (Session.CanAccess("r-kds"))
            refreshFields.Add(Field("Tự làm mới màn hình bếp (giây)", kdsRefresh));
        if (refreshFields.Count > 0)
            body.Children.Insert(3, FormRow(refreshFields.ToArray()));

        return Card(body, 16);
    }

    /// <summary>
    /// Danh sách khuyến mãi tổng và công tắc bật tắt ngay trên từng dòng. Công tắc áp dụng cho
    /// mọi thu ngân cùng cơ sở, nên trong lúc bán khỏi mở lại trang này mới thấy khuyến mãi vừa tắt biến mất.
    /// </summary>
    protected Control PromotionCard(IReadOnlyList<PromotionRule> promotions, IReadOnlyList<PromoProduct> products)
    {
        // Zero spacing, because each row draws its own padding and bottom border.
        var rows = Col(0);
        if (promotions.Count == 0)
        {
            rows.Children.Add(Muted("Chưa có chương trình khuyến mãi nào."));
        }
        else
        {
            // Rules are ordered by SortOrder, then by name, for a stable display.
            foreach (var p in promotions.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList())
            {
                // Users who cannot manage can see the state but cannot change it.
                var toggle = new CheckBox
                {
                    IsChecked = p.IsActive,
                    Content = p.IsActive ? "Bật" : "Tắt",
                    VerticalAlignment = VerticalAlignment.Center,
                    IsEnabled = Session.CanManage
                };
                toggle.IsCheckedChanged += (_, _) =>
                {
                    var on = toggle.IsChecked == true;
                    // Skips the call when the box already matches the loaded state. After a
                    // toggle, RunAsync reloads and the whole card is rebuilt from fresh data,
                    // which also updates the Bật/Tắt label. A refused toggle puts the box back.
                    if (on == p.IsActive) return;
                    _ = RunAsync(async () =>
                    {
                        try { await Api.TogglePromotionAsync(p.Id, on); }
                        catch { toggle.IsChecked = p.IsActive; throw; }
                    }, on ? $"Đã bật “{p.Name}”." : $"Đã tắt “{p.Name}”.");
                };

                // An empty Panel stands in for the badge so Row always gets two children.
                var info = Col(2,
                    Row(8, Text(p.Name, 12.5, FontWeight.SemiBold), p.ForAllProducts ? Badge("Tất cả SP", BrandSoft, Brand) : new Panel()),
                    Faint(p.TypeLabel + " · " + p.Detail));

                var actions = Row(4,
                    toggle,
                    ButtonIf(Session.CanManage, "Sửa", () => _ = EditPromotionAsync(p, products), "link"),
                    ButtonIf(Session.CanManage, "Xoá", () => _ = DeletePromotionAsync(p), "link"));

                // The info column stretches and the actions column takes only the width it needs.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                Grid.SetColumn(info, 0); Grid.SetColumn(actions, 1);
                row.Children.Add(info); row.Children.Add(actions);

                rows.Children.Add(new Border { Child = row, Padding = new Avalonia.Thickness(0, 9), BorderBrush = LineSoft, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) });
            }
        }

        // The add button appears only for managers and only when at least one product exists,
        // since a rule needs a trigger product.
        var body = Col(12, Row(8, Heading("Chương trình khuyến mãi"), Spacer(),
                ButtonIf(Session.CanManage && products.Count > 0, "+ Thêm chương trình", () => _ = EditPromotionAsync(null, products), "primary")),
            Muted("Thu ngân chọn chương trình muốn áp ngay trên màn hình bán hàng."),
            Divider(), rows);

        // When there are no products, the hint is added at the end of the card.
        if (products.Count == 0) body.Children.Add(Faint("Cần tạo sản phẩm trước khi thiết lập khuyến mãi."));

        return Card(body, 16);
    }

    /// <summary>Popup thêm / sửa một chương trình khuyến mãi</summary>
    private async Task EditPromotionAsync(PromotionRule? p, IReadOnlyList<PromoProduct> products)
    {
        // The card already hides the add button without products. This check also covers the edit
        // path and keeps the trigger and gift combos from having nothing to select.
        if (products.Count == 0)
        {
            await Dialog.ErrorAsync(Owner, "Cần tạo sản phẩm trước khi thiết lập khuyến mãi.");
            return;
        }
        // A null rule means create; otherwise the existing rule is updated by its Id.
        var isNew = p == null;

        var name = Input("VD: Mua 2 tặng 1 nước ngọt", p?.Name ?? "");
        var types = new[] { "Mua X tặng Y (cùng sản phẩm)", "Mua X tặng Y (sản phẩm khác)", "Mua X giảm Y%" };
        // Chỉ loại "tặng Y (sản phẩm khác)" mới cần chọn sản phẩm tặng; các loại còn lại ẩn ô này
        // để người dùng khỏi phải đoán loại nào dùng đến nó.
        var type = Combo(types, p?.RuleType switch
        {
            "buy_x_get_y_other" => types[1],
            "buy_x_discount_pct" => types[2],
            _ => types[0]
        }, 260);
        var applyAll = new CheckBox { Content = "Áp dụng cho tất cả sản phẩm (không cần chọn sản phẩm cụ thể)", IsChecked = p?.ForAllProducts == true };
        // Preselects the rule's trigger product by Id, or the first product. The guard above
        // ensures the list is not empty.
        var trigger = Combo(products, products.FirstOrDefault(x => x.Id == p?.TriggerProductId) ?? products.FirstOrDefault()!, 260);
        var gift = Combo(products, products.FirstOrDefault(x => x.Id == p?.GiftProductId) ?? products.FirstOrDefault()!, 260);
        var triggerQty = MoneyBox(p?.TriggerQty ?? 2, 160);
        // A single box holds either the discount percent (discount rules) or the gift quantity
        // (the other types). A new rule defaults to buying 2 and getting 1.
        var isDiscount = p?.RuleType == "buy_x_discount_pct";
        var value = MoneyBox(isDiscount ? (p?.DiscountPct ?? 0) : (p?.GiftQty ?? 1), 160);

        var triggerField = Field("Sản phẩm kích hoạt (khách mua)", trigger);
        var giftField = Field("Sản phẩm tặng", gift);
        var valueLabel = Muted("Số lượng tặng");
        var valueField = Col(4, valueLabel, value);

        // The trigger product is hidden when the rule applies to all products. The value label
        // switches to percent for the discount type.
        void applyVisibility()
        {
            var ti = Array.IndexOf(types, type.SelectedItem as string);
            triggerField.IsVisible = applyAll.IsChecked != true;
            giftField.IsVisible = ti == 1;
            valueLabel.Text = ti == 2 ? "Phần trăm giảm (%)" : "Số lượng tặng";
        }
        type.SelectionChanged += (_, _) => applyVisibility();
        applyAll.IsCheckedChanged += (_, _) => applyVisibility();
        applyVisibility();

        var body = Col(12,
            Field("Tên chương trình *", name),
            Field("Loại khuyến mãi *", type),
            applyAll,
            triggerField,
            FormRow(Field("Số lượng mua tối thiểu *", triggerQty), valueField),
            giftField,
            Faint("Khuyến mãi không tự cộng vào hoá đơn — thu ngân chọn khi bán."));

        // The validator returns an error message, or null only after the API call succeeds. ok is
        // used below to decide whether to reload.
        var ok = await Dialog.FormAsync(Owner, isNew ? "Thêm chương trình khuyến mãi" : "Sửa chương trình " + p!.Name, body, "Lưu", 560, async () =>
        {
            var nameV = (name.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nameV)) return "Vui lòng nhập tên chương trình.";
            var ti = Array.IndexOf(types, type.SelectedItem as string);
            // Maps the combo index back to the rule type. No selection gives index -1 and falls to
            // the same-product type.
            var ruleType = ti switch { 1 => "buy_x_get_y_other", 2 => "buy_x_discount_pct", _ => "buy_x_get_y_same" };
            // The quantity is truncated to an int; zero or negative is rejected.
            var triggerQtyV = (int)ParseMoney(triggerQty.Text);
            if (triggerQtyV <= 0) return "Số lượng mua tối thiểu phải lớn hơn 0.";
            var allProducts = applyAll.IsChecked == true;
            // Rules for all products send an empty trigger id. Otherwise a trigger product must be
            // selected.
            var triggerId = allProducts ? "" : ((trigger.SelectedItem as PromoProduct)?.Id ?? "");
            if (!allProducts && string.IsNullOrEmpty(triggerId)) return "Chọn sản phẩm kích hoạt.";
            var valueV = ParseMoney(value.Text);
            // Loại giảm % không gửi số lượng tặng, loại tặng không gửi phần trăm giảm.
            object payload;
            if (ruleType == "buy_x_discount_pct")
            {
                // Values above 0 up to 100 pass; 0 and 150 are rejected.
                if (valueV <= 0 || valueV > 100) return "Phần trăm giảm phải trong khoảng 1 – 100.";
                // Gift fields are sent empty or null. is_active and sort_order keep the existing
                // rule's values; a new rule starts active with sort order 0.
                payload = new { name = nameV, rule_type = ruleType, trigger_product_id = triggerId, trigger_qty = triggerQtyV, gift_product_id = "", gift_qty = (int?)null, discount_pct = (double?)valueV, is_active = p?.IsActive ?? true, sort_order = p?.SortOrder ?? 0 };
            }
            else
            {
                // The gift quantity must be above 0 and is cast to int in the payload, dropping
                // any fraction.
                if (valueV <= 0) return "Số lượng tặng phải lớn hơn 0.";
                // Only the other-product type sends a gift product id, and that type requires one
                // to be selected.
                var giftId = ruleType == "buy_x_get_y_other" ? ((gift.SelectedItem as PromoProduct)?.Id ?? "") : "";
                if (ruleType == "buy_x_get_y_other" && string.IsNullOrEmpty(giftId)) return "Chọn sản phẩm tặng.";
                payload = new { name = nameV, rule_type = ruleType, trigger_product_id = triggerId, trigger_qty = triggerQtyV, gift_product_id = giftId, gift_qty = (int?)(int)valueV, discount_pct = (double?)null, is_active = p?.IsActive ?? true, sort_order = p?.SortOrder ?? 0 };
            }
            try
            {
                // API errors are returned as the form message below, so the dialog stays open for
                // correction.
                if (isNew) await Api.CreatePromotionAsync(payload);
                else await Api.UpdatePromotionAsync(p!.Id, payload);
                return null;
            }
            catch (ApiException ex) { return ex.Message; }
        });

        // A cancelled form changes nothing and skips the reload.
        if (!ok) return;
        // The card is reloaded silently before the toast, so the list already shows the change.
        await RefreshAsync(true);
        Notify(isNew ? "Đã thêm chương trình khuyến mãi." : "Đã lưu chương trình khuyến mãi.");
    }

    private async Task DeletePromotionAsync(PromotionRule p)
    {
        // Nothing is deleted unless the user confirms.
        if (!await Dialog.ConfirmDeleteAsync(Owner, $"chương trình “{p.Name}”")) return;
        // RunAsync deletes, reloads silently and shows the toast; an API error opens a dialog
        // instead.
        await RunAsync(() => Api.DeletePromotionAsync(p.Id), $"Đã xoá chương trình “{p.Name}”.");
    }

    /// <summary>
    /// Mã QR VietQR để khách quét chuyển khoản, dựng hoàn toàn trên máy bằng tài khoản cơ sở đã
    /// khai ở Cài đặt. Trả về null khi cơ sở chưa khai tài khoản hoặc không dựng được mã. Số tiền và
    /// mã hoá đơn chèn vào mã QR nên bên chuyển chỉ cần quét rồi bấm xác nhận, không phải gõ lại.
    /// </summary>
    protected Control? TransferQrBlock(double amount, string invoiceHint)
    {
        // Uses the bank account saved on this machine for the current business.
        var bank = Session.Settings.BankFor(Session.Business?.Id ?? "");
        // Returns null when there is no account, when the payload is empty, or when no PNG was
        // rendered. Callers must leave the QR block out in those cases.
        if (bank.IsEmpty) return null;
        var payload = VietQr.BuildPayload(bank.BankBin, bank.AccountNumber, amount, invoiceHint);
        if (string.IsNullOrEmpty(payload)) return null;
        var png = VietQr.RenderPng(payload, 4);
        if (png.Length == 0) return null;

        using var ms = new MemoryStream(png);
        var bmp = new Bitmap(ms);
        var qrBox = new Border
        {
            Width = 150, Height = 150, Background = Brushes.White,
            BorderBrush = Line, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Avalonia.Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Image { Source = bmp, Stretch = Stretch.Uniform }
        };
        // The holder is appended with a separator only when one was entered.
        var holderPart = string.IsNullOrWhiteSpace(bank.AccountHolder) ? "" : " · " + bank.AccountHolder;
        var account = Wrap($"{bank.BankName} {bank.AccountNumber}{holderPart}", 11.5, InkMuted);
        account.TextAlignment = TextAlignment.Center;
        // The caption shows the same amount that was encoded into the payload.
        var caption = Text($"Quét mã để chuyển khoản {Fmt.Money(amount)}", 12.5, FontWeight.SemiBold, Brand);
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        var hint = Faint("Đợi khách chuyển xong rồi mới bấm hoàn tất.");
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border
        {
            Background = BrandSoft, CornerRadius = new Avalonia.CornerRadius(12), Padding = new Avalonia.Thickness(14, 12),
            Child = Col(8,
                caption,
                qrBox,
                account,
                hint)
        };
    }

    /// <summary>Dựng bill từ dữ liệu đã chốt trên đây rồi mở, QR đọc lại từ chính hoá đơn đó để đối soát được</summary>
    protected async Task ShowLocalBillAsync(string title, BillData bill)
    {
        // Uses the same QR builder as backend bills. The payload and caption are written into the
        // caller's BillData before Build, so the generated HTML embeds them.
        var (payload, caption) = Session.BuildBillQr(bill.InvoiceNo, bill.Total, bill.IssuedAt);
        bill.QrPayload = payload;
        bill.QrCaption = caption;
        // The layout follows the paper size saved in local settings.
        var html = BillHtml.Build(bill, Session.Settings.PaperSize);
        await Dialog.ShowBillAsync(Owner, title, html, bill.InvoiceNo);
    }
}
