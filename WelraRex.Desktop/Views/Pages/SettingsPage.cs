/*
 * Shows a settings page: the business profile, editable VAT and return-window settings, and
 * promotion, print and local-option cards. FetchAsync loads tax settings, reference data and
 * promotions into fields, and Build then reads those fields to lay out two columns. Saving sends a
 * new TaxSettings built from the current control values.
 */
using Avalonia.Controls;
using WelraRex.Core.Models;
using WelraRex.Core.Navigation;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class SettingsPage : PageBase
{
    private TaxSettings _tax = new();
    private List<PromotionRule> _promotions = new();
    private ReferenceData _ref = new();

    public SettingsPage(SessionService s) : base(s) { }

    protected override string PageTitle => "Thiết lập";
    protected override string PageSubtitle => "Thuế VAT, khuyến mãi, thời hạn hoàn trả và tuỳ chọn phần mềm";
    protected override Control[] HeaderActions() => new[] { RefreshButton() };

    /// <summary>
    /// The three loads run one after another. Tax settings have no fallback, so a failure there
    /// escapes this method, while reference data and promotions fall back to empty values through
    /// Safe.
    /// </summary>
    protected override async Task FetchAsync(CancellationToken ct)
    {
        _tax = await Api.GetTaxSettingsAsync(ct);
        _ref = await Safe(() => Api.ReferenceAsync(ct), new ReferenceData());
        _promotions = await Safe(() => Api.PromotionsAsync(ct), new List<PromotionRule>());
    }

    /// <summary>
    /// Catches every exception, cancellation included, and returns the fallback, so a failed
    /// optional load leaves an empty section instead of failing the page.
    /// </summary>
    private static async Task<T> Safe<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); } catch { return fallback; }
    }

    protected override Control Build()
    {
        // Business may be null, so each profile row falls back to "—".
        var b = Session.Business;
        var biz = UI.Card(UI.Col(10,
            UI.Heading("Cơ sở kinh doanh"),
            SalesHistoryPage.Row("Tên cơ sở", b?.Name ?? "—"),
            SalesHistoryPage.Row("Loại hình", MenuRegistry.VerticalDisplayName(b?.BusinessType)),
            SalesHistoryPage.Row("Vai trò của bạn", MenuRegistry.RoleDisplayName(Session.Role)),
            SalesHistoryPage.Row("Mã số thuế", b?.TaxCode ?? "—"),
            SalesHistoryPage.Row("Điện thoại", b?.Phone ?? "—"),
            SalesHistoryPage.Row("Địa chỉ", b?.Address ?? "—"),
            SalesHistoryPage.Row("Gói dịch vụ", string.IsNullOrEmpty(b?.SubscriptionPlan) ? "—" : b!.SubscriptionPlan!),
            SalesHistoryPage.Row("Hết hạn", b?.SubscriptionExpiresAt.HasValue == true ? Fmt.Date(b.SubscriptionExpiresAt!.Value) : "—"),
            UI.Faint("Thông tin cơ sở được sửa trên bản web hoặc do quản trị viên cập nhật.")));

        var enabled = new CheckBox { Content = "Bật tính thuế VAT cho cơ sở này", IsChecked = _tax.TaxEnabled };
        var outRate = UI.MoneyBox(_tax.OutputRate, 140);
        var inRate = UI.MoneyBox(_tax.InputRate, 140);
        var expRate = UI.MoneyBox(_tax.ExpenseRate, 140);
        var included = new CheckBox { Content = "Giá bán đã bao gồm thuế", IsChecked = _tax.PricesIncludeTax };
        var returnDays = UI.MoneyBox(_tax.ReturnWindowDays, 140);
        // Without management rights every tax input is disabled, and the save button is replaced
        // by a notice, so these values can only be viewed.
        var canEdit = Session.CanManage;
        foreach (var c in new Control[] { enabled, outRate, inRate, expRate, included, returnDays }) c.IsEnabled = canEdit;

        // This is async void because it is a button handler. It reads the controls when clicked,
        // so edits made after Build are what get saved.
        async void Save()
        {
            // The (int) cast truncates any fractional day count, so "7.9" becomes 7; the field
            // label describes 0 as turning the window off.
            await RunAsync(() => Api.UpdateTaxSettingsAsync(new TaxSettings
            {
                TaxEnabled = enabled.IsChecked == true,
                OutputRate = UI.ParseMoney(outRate.Text),
                InputRate = UI.ParseMoney(inRate.Text),
                ExpenseRate = UI.ParseMoney(expRate.Text),
                PricesIncludeTax = included.IsChecked == true,
                ReturnWindowDays = (int)UI.ParseMoney(returnDays.Text),
            }), "Đã lưu thiết lập.", reload: true);
        }
        var save = UI.PrimaryButton("Lưu thiết lập", Save);
        save.IsEnabled = canEdit;
        var taxCard = UI.Card(UI.Col(12,
            UI.Heading("Thuế VAT và hoàn trả"),
            enabled,
            UI.FormRow(UI.Field("VAT đầu ra mặc định (%)", outRate), UI.Field("VAT đầu vào mặc định (%)", inRate), UI.Field("VAT chi phí mặc định (%)", expRate)),
            included,
            UI.Field("Số ngày cho phép hoàn trả hoá đơn (0 = tắt)", returnDays),
            UI.Faint("Thuế suất mặc định được áp sẵn khi lập hoá đơn, vẫn sửa được trên từng dòng hàng."),
            canEdit ? save : UI.Muted("Chỉ chủ cơ sở và quản lý mới sửa được thiết lập này.")));

        // Two equal-width star columns hold the settings on the left and the business and
        // promotion cards on the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var left = UI.Col(16, taxCard, PrintSettingsCard(), LocalOptionsCard());
        // Promotions get id and name pairs from reference products; if reference data failed to
        // load, this list is empty.
        var promoCard = PromotionCard(_promotions, _ref.Products.Select(p => new PromoProduct(p.Id, p.Name)).ToList());
        var right = UI.Col(16, biz, promoCard);
        Grid.SetColumn(left, 0); Grid.SetColumn(right, 1);
        grid.Children.Add(left); grid.Children.Add(right);
        return UI.Scroll(grid);
    }
}
