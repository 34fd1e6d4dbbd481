/*
 * Builds fixed-size image tiles that show a letter placeholder at once and swap in a downloaded
 * bitmap when it arrives. Thumb resolves the address with Absolute and answers from the shared
 * Cache when it can; otherwise it starts LoadAsync without awaiting it. LoadAsync runs FetchAsync
 * off the UI thread and applies the result back on the UI thread. FetchAsync uses the one shared
 * HttpClient, lets at most four downloads run at once through Gate, and records failures in Cache
 * as null, so a failed address is not requested again until Clear runs.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace WelraRex.Desktop.Controls
{
    /// <summary>
    /// Ảnh lấy qua mạng, hiển thị như phần còn lại của UI – tải băng thông chậm hay URL hỏng đều
    /// là việc có thể xảy ra bình thường, nên chỉ lấy ảnh trên luồng nền, cache lại và gán trên
    /// luồng UI. Trả lại một khung chữ cái trong lúc tải/khi lỗi để lưới danh mục không bị thủng
    /// chỗ chưa có hình.
    /// </summary>
    public static class RemoteImage
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // Chỉ chạm mạng một lần mỗi ảnh trong suốt phiên thay vì mỗi lúc dựng lại danh mục;
        // quá 400 ảnh thì bỏ hết khỏi cache (không huỷ ảnh đang hiển thị).
        private static readonly ConcurrentDictionary<string, Bitmap> Cache = new ConcurrentDictionary<string, Bitmap>();
        /// <summary>
        /// The initial count and the maximum are both four, limiting concurrent downloads across
        /// every tile.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(4, 4);

        /// <summary>Xóa cache, vd khi đổi máy chủ vì key chứa host cũ.</summary>
        public static void Clear()
        {
            foreach (var kv in Cache) kv.Value?.Dispose();
            Cache.Clear();
        }

        public static Control Thumb(string url, string fallbackText, double width, double height, double corner = 9, IBrush accent = null)
        {
            var color = accent ?? UI.Brand;
            var placeholder = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(corner),
                Background = UI.BrandSoft,
                Child = new TextBlock
                {
                    Text = Initial(fallbackText),
                    FontSize = Math.Max(14, height * 0.36),
                    FontWeight = FontWeight.Black,
                    Foreground = color,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            var src = Absolute(url);
            if (string.IsNullOrEmpty(src)) return placeholder;

            var image = new Image
            {
                Width = width,
                Height = height,
                Stretch = Stretch.UniformToFill,
                IsVisible = false,
            };
            var tile = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(corner),
                ClipToBounds = true,
                Background = UI.LineSoft,
                Child = new Panel { Children = { placeholder, image } },
            };

            if (Cache.TryGetValue(src, out var hit))
            {
                // A cached null marks an earlier failure, so the tile keeps its placeholder and no
                // new request is made.
                if (hit != null) { image.Source = hit; image.IsVisible = true; placeholder.IsVisible = false; }
                return tile;
            }

            // The task is discarded because FetchAsync catches download and decode errors itself
            // and returns null.
            _ = LoadAsync(src, image, placeholder);
            return tile;
        }

        private static async Task LoadAsync(string url, Image image, Border placeholder)
        {
            var bitmap = await FetchAsync(url).ConfigureAwait(false);
            if (bitmap == null) return;
            // ConfigureAwait(false) means the fetch resumes off the UI thread, so the Image
            // properties are set only inside this dispatcher call.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Control đã thoát cây thì bỏ qua – không gây lỗi khi người dùng vừa rời màn.
                if (image.GetVisualRoot() == null) return;
                image.Source = bitmap;
                image.IsVisible = true;
                placeholder.IsVisible = false;
            });
        }

        private static async Task<Bitmap> FetchAsync(string url)
        {
            if (Cache.TryGetValue(url, out var hit)) return hit;
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The cache is checked again after waiting because another tile for the same
                // address may have finished downloading while this one waited at Gate.
                if (Cache.TryGetValue(url, out hit)) return hit;
                using var response = await Http.GetAsync(url).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Cache[url] = null; // biết là lỗi luôn, thử lại vô hạn là phí băng thông
                    return null;
                }
                // The body is read into a byte array and decoded from a MemoryStream here, on the
                // background thread.
                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                using var stream = new MemoryStream(bytes);
                var bitmap = new Bitmap(stream);
                // Once the cache holds more than 400 entries it is emptied before the new one is
                // added. The bitmaps are not disposed: tiles still on screen may show them.
                if (Cache.Count > 400) Cache.Clear();
                Cache[url] = bitmap;
                return bitmap;
            }
            catch
            {
                Cache[url] = null;
                return null;
            }
            finally
            {
                // Releasing in finally means a failure or an early return never leaves a slot
                // taken.
                Gate.Release();
            }
        }

        // Đường dẫn tương đối như "/uploads/..." được gắn vào địa chỉ máy chủ đang trỏ.
        private static string Absolute(string url)
        {
            var raw = (url ?? "").Trim();
            if (raw.Length == 0) return null;
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return raw;
            if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return null; // không hỗ trợ
            // For a server address ending in a slash and a path written as uploads/a.png, the
            // trailing slash is removed and one slash is added, giving base/uploads/a.png.
            var baseUrl = App.Session.Api.BaseUrl.TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl)) return null;
            return baseUrl + (raw.StartsWith('/') ? raw : "/" + raw);
        }

        // Chữ cái đầu tiên trong tên để khung ảnh vẫn nhìn ra được mặt hàng; tên rỗng thì dấu hỏi,
        // không có chữ cái thì ký tự đầu chuỗi.
        private static string Initial(string name)
        {
            var s = (name ?? "").Trim();
            if (s.Length == 0) return "?";
            foreach (var ch in s)
                if (char.IsLetter(ch)) return char.ToUpperInvariant(ch).ToString();
            // When the name has no letter, such as a code made only of digits, its first character
            // is used; leading spaces were already trimmed.
            return s.Substring(0, 1).ToUpperInvariant();
        }
    }
}
