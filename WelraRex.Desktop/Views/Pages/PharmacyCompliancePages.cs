/*
 * Four pharmacy screens built on PageBase, each loading back-end data in FetchAsync into private
 * fields that Build then turns into controls. The expiry page works from typed DrugBatch lists and
 * computes stock value itself. The controlled-drug register and sync queue pages keep the raw
 * JsonElement and show whichever known arrays it contains, falling back to a plain JSON card. The
 * settings page loads server settings, promotions and drugs, and builds a form that posts changed
 * values back and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using WelraRex.Core.Models;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages
{
    // ─────────────────────────────────────────────────────────────────── Hạn dùng
    public sealed class PharmacyExpiryPage : PageBase
    {
        /// <summary>
        /// Replaced on every fetch; Build reads it and splits it into expired and not-yet-expired
        /// groups.
        /// </summary>
        private List<DrugBatch> _batches = new();
        public PharmacyExpiryPage(SessionService s) : base(s) { }
        protected override string PageTitle => "Cận date / Hết hạn";
        protected override string PageSubtitle => "Lô thuốc sắp hết hạn cần xử lý sớm để tránh thiệt hại";
        protected override Control[] HeaderActions() => new[] { RefreshButton() };

        protected override async Task FetchAsync(CancellationToken ct)
        {
            _batches = await Api.PExpiringBatchesAsync(ct);
        }

        protected override Control Build()
        {
            // An empty list shows a success message instead of zero-valued tiles and an empty
            // table.
            if (_batches.Count == 0) return UI.Empty("Không có lô nào cận date", "Toàn bộ tồn kho còn hạn dùng an toàn.", "success");
            var expired = _batches.Where(b => b.IsExpired).ToList();
            var near = _batches.Where(b => !b.IsExpired).ToList();

            // Value at risk is quantity times unit cost per batch, summed: 20 units at 5,000 plus
            // 4 units at 12,500 gives 150,000. The third tile adds both groups together.
            var kpi = UI.Row(20, UI.StatTile("Đã hết hạn", Fmt.Number(expired.Count), Fmt.Money(expired.Sum(b => b.QtyBase * b.UnitCost)), UI.Danger),
                UI.StatTile("Sắp hết hạn", Fmt.Number(near.Count), Fmt.Money(near.Sum(b => b.QtyBase * b.UnitCost)), UI.Warning),
                UI.StatTile("Tổng giá trị rủi ro", Fmt.Money(_batches.Sum(b => b.QtyBase * b.UnitCost))));

            // Sorted by soonest expiry, and a batch with no expiry date is treated as
            // DateTimeOffset.MaxValue, so it sorts to the bottom.
            var table = UI.Table(_batches.OrderBy(b => b.ExpiryDate ?? DateTimeOffset.MaxValue).ToList(),
                UI.Column("Thuốc", nameof(DrugBatch.ProductName), 2, true),
                UI.Column("Số lô", nameof(DrugBatch.BatchNo), 140),
                UI.TemplateColumn<DrugBatch>("Hạn dùng",
                    PharmacyStockTakePage.ExpiryText, 190),
                UI.TemplateColumn<DrugBatch>("Còn lại",
                    b => UI.Text(b.DaysToExpiry == null ? "—" : b.IsExpired ? "Đã hết hạn" : $"{b.DaysToExpiry} ngày", 12.5, Avalonia.Media.FontWeight.Bold, b.IsExpired ? UI.Danger : UI.Warning),
                    130),
                UI.TemplateColumn<DrugBatch>("Tồn", b => UI.Text(Fmt.Qty(b.QtyBase), 12.5, Avalonia.Media.FontWeight.SemiBold), 100),
                UI.MoneyColumn<DrugBatch>("Giá trị tồn", b => b.QtyBase * b.UnitCost, 150, UI.Danger));
            table.MinHeight = 440;

            var guide = UI.Card(UI.Col(8, UI.Row(8, Icons.Get("clock-alert", 19, UI.Warning), UI.Heading("Xử lý thuốc cận date")),
                UI.Wrap("Thuốc đã hết hạn phải được huỷ và ghi vào sổ (mục “Lô & Hạn dùng” → Huỷ lô). Thuốc sắp hết hạn nên ưu tiên bán trước — hệ thống đã tự xuất theo nguyên tắc FEFO.", 12.5, UI.InkMuted)), 16);

            return UI.Scroll(UI.Col(16, kpi, guide, table));
        }
    }

    // ─────────────────────────────────────────────────────── Sổ thuốc kiểm soát + Đồng bộ
    public sealed class PharmacyControlledPage : PageBase
    {
        /// <summary>
        /// Holds the whole register response; reset to default when the request fails, and the
        /// error is then shown.
        /// </summary>
        private JsonElement _data;
        private string _from, _to;
        public PharmacyControlledPage(SessionService s) : base(s)
        {
            // The default range runs from the same day one month back up to today. Both ends are
            // kept as yyyy-MM-dd text because that is how they are passed to the API and shown in
            // the inputs.
            _from = DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd");
            _to = DateTime.Today.ToString("yyyy-MM-dd");
        }
        protected override string PageTitle => "Sổ kiểm soát đặc biệt";
        protected override string PageSubtitle => "Nhập – xuất – tồn thuốc gây nghiện, hướng thần, tiền chất";
        protected override Control[] HeaderActions() => new[] { RefreshButton() };

        protected override async Task FetchAsync(CancellationToken ct)
        {
            // A failed request clears _data rather than keeping the previous range's register, and
            // its error goes on to the page, so a failure is not read as a period without activity.
            try { _data = await Api.PControlledRegisterAsync(_from, _to, ct); } catch { _data = default; throw; }
        }

        protected override Control Build()
        {
            var fromBox = UI.Input("Từ ngày", _from, 150); var toBox = UI.Input("Đến ngày", _to, 150);
            // Typed dates are trimmed and stored in the fields before the reload starts, because
            // FetchAsync reads _from and _to. The refresh task is not awaited.
            var apply = UI.PrimaryButton("Xem sổ", () => { _from = (fromBox.Text ?? "").Trim(); _to = (toBox.Text ?? "").Trim(); _ = RefreshAsync(false); });
            var filters = UI.Card(UI.Row(10, UI.Field("Từ ngày", fromBox), UI.Field("Đến ngày", toBox), UI.Field(" ", apply)), 14);

            // The filter card stays visible even when there is no data, so the user can pick
            // another range.
            if (JsonView.IsEmpty(_data)) return UI.Scroll(UI.Col(16, filters, UI.Empty("Không có phát sinh trong kỳ", "Sổ chỉ ghi nhận thuốc được phân loại “Kiểm soát đặc biệt” trong danh mục.", "book-lock")));

            var col = UI.Col(16, filters);
            if (_data.TryGetProperty("movements", out var mv) && mv.ValueKind == JsonValueKind.Array) col.Children.Add(JsonView.ArrayTable("Phát sinh nhập – xuất", mv));
            if (_data.TryGetProperty("drugs", out var dr) && dr.ValueKind == JsonValueKind.Array) col.Children.Add(JsonView.ArrayTable("Thuốc kiểm soát đặc biệt", dr));
            // A count of one means only the filter card was added, so neither known array is
            // present and the whole response is shown as a generic card.
            if (col.Children.Count == 1) col.Children.Add(JsonView.Card("Sổ kiểm soát đặc biệt", _data));
            return UI.Scroll(col);
        }
    }

    public sealed class PharmacySyncPage : PageBase
    {
        /// <summary>
        /// Raw queue response; set to default when the request throws, and the error is shown.
        /// </summary>
        private JsonElement _data;
        public PharmacySyncPage(SessionService s) : base(s) { }
        protected override string PageTitle => "Liên thông Dược Quốc gia";
        protected override string PageSubtitle => "Hàng đợi đồng bộ dữ liệu bán thuốc lên hệ thống quốc gia";
        protected override Control[] HeaderActions() => new[]
        {
            UI.ButtonIf(Session.CanManage, "Đồng bộ ngay", () => _ = SyncNowAsync(), "primary"),
            RefreshButton(),
        };

        protected override async Task FetchAsync(CancellationToken ct)
        {
            try { _data = await Api.PSyncQueueAsync(ct); } catch { _data = default; throw; }
        }

        protected override Control Build()
        {
            var col = UI.Col(16);
            // An empty response is treated as the national link being switched off, and setup
            // guidance is shown instead of a queue.
            if (JsonView.IsEmpty(_data))
            {
                col.Children.Add(UI.Card(UI.Col(10,
                    UI.Heading("Chưa bật liên thông"),
                    UI.Wrap("Bật liên thông trong mục Thiết lập và nhập endpoint, mã cơ sở, token do Cục Quản lý Dược cấp. Sau khi bật, mỗi giao dịch bán thuốc sẽ vào hàng đợi và được đẩy lên hệ thống quốc gia.", 12.5, UI.InkMuted)), 16));
                return UI.Scroll(col);
            }
            if (_data.TryGetProperty("stats", out var st) && !JsonView.IsEmpty(st)) col.Children.Add(JsonView.Card("Tình trạng đồng bộ", st));
            if (_data.TryGetProperty("queue", out var q) && q.ValueKind == JsonValueKind.Array) col.Children.Add(JsonView.ArrayTable("Hàng đợi", q));
            // Neither a non-empty "stats" nor a "queue" array was found, so the raw response is
            // shown unchanged.
            if (col.Children.Count == 0) col.Children.Add(JsonView.Card("Liên thông", _data));
            return UI.Scroll(col);
        }

        /// <summary>
        /// The reload after RunAsync fetches the queue again, so the user sees the new state of the
        /// requests just sent.
        /// </summary>
        private async Task SyncNowAsync() => await RunAsync(() => Api.PSyncNowAsync(), "Đã gửi yêu cầu đồng bộ.", reload: true);
    }

    // ─────────────────────────────────────────────────────── Thiết lập nhà thuốc
    public sealed class PharmacySettingsPage : PageBase
    {
        /// <summary>
        /// The unparsed server response, shown as-is in the right column next to the editable form.
        /// </summary>
        private JsonElement _raw;
        private PharmacySettings _settings = new();
        private List<PromotionRule> _promotions = new();
        private List<DrugListItem> _drugs = new();
        public PharmacySettingsPage(SessionService s) : base(s) { }
        protected override string PageTitle => "Thiết lập nhà thuốc";
        protected override string PageSubtitle => "Ngưỡng cận date, quy tắc bán thuốc và cấu hình liên thông";
        protected override Control[] HeaderActions() => new[] { RefreshButton() };

        protected override async Task FetchAsync(CancellationToken ct)
        {
            _raw = await Api.PSettingsAsync(ct);
            try
            {
                // Settings can be nested under a "settings" property or sent at the top level. If
                // deserialization fails or returns null, defaults are used.
                var src = _raw.TryGetProperty("settings", out var s) ? s : _raw;
                _settings = JsonSerializer.Deserialize<PharmacySettings>(src.GetRawText(), Core.Api.ApiClient.Json) ?? new();
            }
            catch { _settings = new PharmacySettings(); }
            // Promotions and drugs are loaded separately, and a failure in either leaves only that
            // list empty. The empty string passed to PDrugsAsync is the search text.
            try { _promotions = await Api.PromotionsAsync(ct); } catch { _promotions = new(); }
            try { _drugs = await Api.PDrugsAsync("", ct); } catch { _drugs = new(); }
        }

        protected override Control Build()
        {
            var canManage = Session.CanManage;
            var nearDays = UI.MoneyBox(_settings.NearExpiryDays, 150);
            var blockExpired = new CheckBox { Content = "Chặn bán thuốc đã hết hạn", IsChecked = _settings.BlockExpiredSale };
            var requireRx = new CheckBox { Content = "Bắt buộc nhập thông tin bệnh nhân khi bán thuốc kê đơn", IsChecked = _settings.RequirePrescriptionInfo };
            var gpp = UI.Input("Mã GPP của nhà thuốc", _settings.GppCode);
            var loyalty = new CheckBox { Content = "Bật tích điểm khách hàng", IsChecked = _settings.LoyaltyEnabled };
            var connect = new CheckBox { Content = "Bật liên thông Dược Quốc gia", IsChecked = _settings.ConnectNationalDb };

            // Users who are not managers see every field disabled. The save button is also
            // replaced by a notice for them.
            foreach (var c in new Control[] { nearDays, blockExpired, requireRx, gpp, loyalty, connect }) c.IsEnabled = canManage;
            var saveBtn = UI.PrimaryButton("Lưu thiết lập", async () =>
            {
                // The payload uses snake_case keys. IsChecked is a nullable bool, so comparing
                // with true turns an unset box into false. The near-expiry days are parsed as a
                // money amount and cut to an int.
                await RunAsync(() => Api.PUpdateSettingsAsync(new
                {
                    near_expiry_days = (int)UI.ParseMoney(nearDays.Text),
                    block_expired_sale = blockExpired.IsChecked == true,
                    require_prescription_info = requireRx.IsChecked == true,
                    gpp_code = (gpp.Text ?? "").Trim(),
                    loyalty_enabled = loyalty.IsChecked == true,
                    connect_national_db = connect.IsChecked == true,
                }), "Đã lưu thiết lập nhà thuốc.", reload: true);
            });
            saveBtn.IsEnabled = canManage;

            var settingsForm = UI.Col(12,
                UI.Heading("Quy tắc vận hành"),
                UI.Field("Số ngày coi là cận date", nearDays),
                blockExpired, requireRx, loyalty,
                UI.Divider(),
                UI.Heading("Hồ sơ và liên thông"),
                UI.Field("Mã GPP", gpp), connect,
                UI.Faint("Endpoint và token liên thông được cấu hình trên bản web vì chứa thông tin nhạy cảm."),
                canManage ? saveBtn : UI.Muted("Chỉ chủ cơ sở và quản lý mới sửa được thiết lập này."));

            var settingsCard = UI.Card(settingsForm, 16);

            // Drugs are reduced to id and name pairs so the promotion editor can offer them as
            // products.
            var promoCard = PromotionCard(_promotions,
                _drugs.Select(d => new PromoProduct(d.Id, d.Name)).ToList());

            // The two columns have equal width. The 8-pixel inner margins on each side add up to a
            // 16-pixel gap, the same spacing the stacked cards use.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            var left = UI.Col(16, settingsCard, PrintSettingsCard(), LocalOptionsCard());
            var right = UI.Col(16, promoCard, JsonView.Card("Cấu hình hiện tại trên máy chủ", _raw));
            left.Margin = new Avalonia.Thickness(0, 0, 8, 0);
            right.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            Grid.SetColumn(left, 0); Grid.SetColumn(right, 1);
            grid.Children.Add(left); grid.Children.Add(right);
            return UI.Scroll(grid);
        }
    }
}
