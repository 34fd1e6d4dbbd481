/*
 * Shows a product's current picture with buttons to choose or remove one, and uploads a chosen
 * local file through ApiService, keeping the returned server path in ImageUrl. The constructor
 * builds the layout and calls RenderPreview, and both the remove and upload paths call it again
 * after changing ImageUrl. Nothing here saves the item: ImageUrl changes only in memory, so the
 * hosting form must read it when the user saves, which is why every success message asks the user
 * to press Save.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Controls
{
    /// <summary>
    /// Mục ảnh mặt hàng cho form cấu hình: ảnh đang có + nút chọn/bỏ. Nhận diện bằng mắt đẩy
    /// nhanh hơn quét vạch trong lúc thu ngân nên vẫn là dữ liệu đáng nhập.
    ///
    /// Ảnh chọn được tải lên máy chủ; đường dẫn trả về giữ ở ImageUrl.
    /// </summary>
    public sealed class ImagePicker : UserControl
    {
        private readonly ApiService _api;
        private readonly ContentControl _preview = new();
        private readonly TextBlock _status = new();
        private readonly Button _pick;
        private readonly Button _clear;

        /// <summary>
        /// An empty string, never null, means no image. Only the constructor, Clear and a
        /// successful upload set it, so a failed upload keeps the previous value.
        /// </summary>
        public string ImageUrl { get; private set; }

        public ImagePicker(ApiService api, string currentUrl = null, double size = 96)
        {
            _api = api;
            ImageUrl = currentUrl ?? "";

            _preview.Width = size;
            _preview.Height = size;
            _status.FontSize = 11;
            _status.Foreground = UI.InkFaint;
            _status.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            _status.MaxWidth = 220;

            // The lambda discards the returned task. PickAsync catches its own upload errors and
            // writes them to the status line.
            _pick = UI.Button("Chọn ảnh", () => PickAsync(), "ghost", compact: true);
            _clear = UI.Button("Bỏ ảnh", Clear, "link", compact: true);

            var btns = UI.Col(6, _pick, _clear, _status);
            btns.VerticalAlignment = VerticalAlignment.Center;
            btns.Margin = new Thickness(12, 0, 0, 0);

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(_preview, 0);
            Grid.SetColumn(btns, 1);
            row.Children.Add(_preview);
            row.Children.Add(btns);

            Content = row;
            RenderPreview();
        }

        private void RenderPreview()
        {
            // A whitespace-only URL counts as no image. The thumbnail gets an empty fallback text,
            // so it shows a question mark while loading or after a failure. When an image is
            // present the status text is left alone, so an upload message stays visible.
            var has = !string.IsNullOrWhiteSpace(ImageUrl);
            _clear.IsVisible = has;
            _preview.Content = has
                ? RemoteImage.Thumb(ImageUrl, "", _preview.Width, _preview.Height, 10)
                : new Border
                {
                    Background = UI.LineSoft,
                    BorderBrush = UI.Line,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Child = Icons.Get("box", 26, UI.InkFaint),
                };
            if (!has) _status.Text = "Chưa có ảnh. Ảnh giúp thu ngân nhận diện hàng nhanh hơn.";
        }

        private void Clear()
        {
            ImageUrl = "";
            // RenderPreview runs first because it writes the no-image hint, and the message set
            // after it replaces that hint.
            RenderPreview();
            _status.Text = "Đã bỏ ảnh. Bấm Lưu để áp dụng.";
            _status.Foreground = UI.InkMuted;
        }

        private async Task PickAsync()
        {
            var top = TopLevel.GetTopLevel(this);
            // There is no top level while the control is not attached to a window, so no picker
            // can be opened.
            if (top == null) return;

            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Chọn ảnh mặt hàng",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Ảnh") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp", "*.gif", "*.bmp" } },
                },
            });
            var file = files.FirstOrDefault();
            var path = file?.TryGetLocalPath();
            // Cancelling the dialog, or choosing a file that has no local path, ends here with
            // nothing changed.
            if (string.IsNullOrEmpty(path)) return;

            // Disabling the button keeps a second upload from starting before this one ends, and
            // the finally block turns it back on for every outcome.
            _pick.IsEnabled = false;
            _status.Foreground = UI.InkMuted;
            _status.Text = "Đang tải ảnh lên máy chủ…";
            try
            {
                var url = await _api.UploadImageAsync(path);
                // An empty reply is turned into an exception so it reaches the general catch and
                // is shown with the same prefix as other failures.
                if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("Máy chủ không trả về đường dẫn ảnh.");
                ImageUrl = url;
                RenderPreview();
                _status.Foreground = UI.Success;
                _status.Text = "Đã tải ảnh lên. Bấm Lưu để áp dụng.";
            }
            catch (Core.Api.ApiException ex)
            {
                // ApiException messages are shown as they are, while other errors get a leading
                // explanation.
                _status.Foreground = UI.Danger;
                _status.Text = ex.Message;
            }
            catch (Exception ex)
            {
                _status.Foreground = UI.Danger;
                _status.Text = "Không tải được ảnh: " + ex.Message;
            }
            finally
            {
                _pick.IsEnabled = true;
            }
        }
    }
}
