/*
 * Lists the business's staff accounts and lets a manager create, re-role, reset or remove them,
 * showing for each role the menus it opens under the current business type. FetchAsync fills
 * _staff from the API, and Build renders that list as either an empty-state card or a grid. Each
 * row action and the create button open a dialog whose submit callback validates input and calls
 * the API. That callback returns null on success, or an error text from validation or from an
 * ApiException. After a confirmed create, role change or removal the list is reloaded so the grid
 * reflects the server.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WelraRex.Core.Models;
using WelraRex.Core.Navigation;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using static WelraRex.Desktop.Controls.UI;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>Cấp tài khoản đăng nhập cho nhân viên + phân quyền (role) cho từng người.</summary>
public sealed class StaffAccountsPage : PageBase
{
    /// <summary>
    /// Starts empty so Build can run before any fetch and show the empty state; each fetch replaces
    /// it wholesale.
    /// </summary>
    private List<StaffMember> _staff = [];

    /// <summary>
    /// Pairs the role code sent to the API with the label shown in the combo boxes; dialogs map
    /// back from label to code by exact label match.
    /// </summary>
    private static readonly (string Value, string Label)[] Roles =
    [
        ("manager", "Quản lý"),
        ("accountant", "Kế toán"),
        ("cashier", "Thu ngân"),
        ("warehouse_staff", "Nhân viên kho"),
        ("staff", "Nhân viên"),
    ];

    public StaffAccountsPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Tài khoản nhân viên";
    protected override string PageSubtitle => "Cấp tài khoản đăng nhập và phân quyền theo vai trò";

    /// <summary>
    /// The create button is only added when Session.CanManage; the same flag gates every row action
    /// in the grid.
    /// </summary>
    protected override Control[] HeaderActions() =>
        [
            ButtonIf(Session.CanManage, "+ Tạo tài khoản", () => CreateAsync(), "primary"),
            RefreshButton(),
        ];

    protected override async Task FetchAsync(CancellationToken ct)
    {
        _staff = await Api.ListStaffAsync(ct);
    }

    protected override Control Build()
    {
        var intro = Card(Col(8, Heading("Vai trò quyết định màn hình nhân viên nhìn thấy"),
            Wrap($"Cơ sở đang ở loại hình “{MenuRegistry.VerticalDisplayName(Session.BusinessType)}”. Mỗi vai trò chỉ mở được một phần menu tương ứng — ví dụ thu ngân không vào được báo cáo, nhân viên kho không thấy màn hình bán hàng.", 12.5, InkMuted)), 16);

        if (_staff.Count == 0)
        {
            return Scroll(Col(16, intro, Empty("Chưa có tài khoản nhân viên", "Tạo tài khoản để nhân viên đăng nhập bằng chế độ “Tài khoản nhân viên”.", "key")), 20);
        }

        var grid = Table(_staff,
            Column("Họ tên", nameof(StaffMember.FullName), 2, true),
            Column("Email / tài khoản", nameof(StaffMember.Email), 2, true),
            Column("Điện thoại", nameof(StaffMember.Phone), 140),
            TemplateColumn<StaffMember>("Vai trò", m => Badge(MenuRegistry.RoleDisplayName(m.Role), BrandSoft, Brand), 150),
            TemplateColumn<StaffMember>("Số menu thấy được", m => Text($"{MenuRegistry.MenusFor(Session.BusinessType, m.Role).Count} mục", 12, FontWeight.Normal), 140),
            TemplateColumn<StaffMember>("", m => Row(4,
                ButtonIf(Session.CanManage, "Đổi vai trò", () => ChangeRoleAsync(m), "link"),
                ButtonIf(Session.CanManage, "Đặt lại MK", () => ResetPasswordAsync(m), "link"),
                ButtonIf(Session.CanManage, "Gỡ", () => RemoveAsync(m), "link")), 240));
        // Keeps the grid at least 420 tall so the table keeps room even when it holds only a few
        // rows.
        grid.MinHeight = 420;

        return Scroll(Col(16, intro, grid), 20);
    }

    private async Task CreateAsync()
    {
        var name = Input("Họ và tên");
        var email = Input("Email đăng nhập");
        var pass = new TextBox { PasswordChar = '●', Watermark = "Mật khẩu (ít nhất 6 ký tự)" };
        pass.MinHeight = 36;
        var phone = Input("Số điện thoại");
        // Defaults to the "Nhân viên" label, which maps to the "staff" code.
        var role = Combo(Roles.Select(r => r.Label).ToList(), "Nhân viên");
        var preview = Muted("");
        void upd()
        {
            // If the selection is null or matches no label, FirstOrDefault yields a tuple with a
            // null Value, so the code falls back to "staff".
            var v = Roles.FirstOrDefault(r => r.Label == role.SelectedItem as string).Value ?? "staff";
            var menus = MenuRegistry.MenusFor(Session.BusinessType, v);
            preview.Text = "Sẽ thấy: " + string.Join(", ", menus.Select(m => m.Title));
        }
        role.SelectionChanged += (_, _) => upd();
        // Called once up front so the preview is filled before the user touches the combo.
        upd();

        if (!await Dialog.FormAsync(Owner, "Tạo tài khoản nhân viên",
            Col(12, FormRow(Field("Họ tên *", name), Field("Điện thoại", phone)),
                Field("Email đăng nhập *", email), Field("Mật khẩu *", pass), Field("Vai trò *", role), preview), "Tạo tài khoản", 580, async () =>
            {
                // Name and email are trimmed, but the password is kept as typed so spaces count
                // toward its length.
                var n = (name.Text ?? "").Trim();
                var em = (email.Text ?? "").Trim();
                var pw = pass.Text ?? "";
                if (string.IsNullOrWhiteSpace(n)) return "Vui lòng nhập họ tên.";
                if (string.IsNullOrWhiteSpace(em)) return "Vui lòng nhập email đăng nhập.";
                // Length check only: "12345" (5) is rejected, "123456" (6) passes.
                if (pw.Length < 6) return "Mật khẩu phải có ít nhất 6 ký tự.";
                var v = Roles.FirstOrDefault(r => r.Label == role.SelectedItem as string).Value ?? "staff";
                // A blank phone is sent as an empty string, never null.
                try { await Api.CreateStaffAsync(n, em, (phone.Text ?? "").Trim(), pw, v); return null; }
                catch (Core.Api.ApiException ex) { return ex.Message; }
            }))
            return;
        // Only reached when the dialog reports success; a cancelled dialog returns early above.
        await RefreshAsync(true);
        Notify("Đã tạo tài khoản nhân viên.");
    }

    private async Task ChangeRoleAsync(StaffMember m)
    {
        // Preselects by the display name of the member's current role; if that name is not among
        // the Roles labels, upd still falls back to "staff".
        var role = Combo(Roles.Select(r => r.Label).ToList(), MenuRegistry.RoleDisplayName(m.Role));
        var preview = Muted("");
        void upd()
        {
            var v = Roles.FirstOrDefault(r => r.Label == role.SelectedItem as string).Value ?? "staff";
            preview.Text = "Sẽ thấy: " + string.Join(", ", MenuRegistry.MenusFor(Session.BusinessType, v).Select(x => x.Title));
        }
        role.SelectionChanged += (_, _) => upd();
        upd();

        if (!await Dialog.FormAsync(Owner, "Đổi vai trò — " + m.FullName, Col(12, Field("Vai trò mới", role), preview), "Lưu", 520, async () =>
        {
            var v = Roles.FirstOrDefault(r => r.Label == role.SelectedItem as string).Value ?? "staff";
            // Updates by m.Id, so the row object captured when the grid was built identifies the
            // account.
            try { await Api.UpdateStaffRoleAsync(m.Id, v); return null; }
            catch (Core.Api.ApiException ex) { return ex.Message; }
        }))
            return;
        await RefreshAsync(true);
        Notify($"Đã đổi vai trò của {m.FullName}.");
    }

    private async Task ResetPasswordAsync(StaffMember m)
    {
        var pass = new TextBox { PasswordChar = '●', Watermark = "Mật khẩu mới" };
        pass.MinHeight = 36;
        // No refresh follows here because no grid column shows anything a password reset changes.
        if (await Dialog.FormAsync(Owner, "Đặt lại mật khẩu — " + m.FullName, Col(12, Field("Mật khẩu mới *", pass), Faint("Nhớ báo mật khẩu mới cho nhân viên sau khi đặt lại.")), "Đặt lại", 460, async () =>
        {
            var pw = pass.Text ?? "";
            if (pw.Length < 6) return "Mật khẩu phải có ít nhất 6 ký tự.";
            try { await Api.ResetStaffPasswordAsync(m.Id, pw); return null; }
            catch (Core.Api.ApiException ex) { return ex.Message; }
        }))
            Notify("Đã đặt lại mật khẩu.");
    }

    private async Task RemoveAsync(StaffMember m)
    {
        // Removal runs only after an explicit confirmation.
        if (!await Dialog.ConfirmAsync(Owner, "Gỡ tài khoản", $"Gỡ “{m.FullName}” khỏi cơ sở này? Tài khoản sẽ không đăng nhập được nữa.", "Gỡ", "danger"))
            return;
        // Hands the API call and its success message to RunAsync instead of handling errors inline
        // like the dialogs do.
        await RunAsync(() => Api.RemoveStaffAsync(m.Id), "Đã gỡ tài khoản khỏi cơ sở.", true);
    }
}
