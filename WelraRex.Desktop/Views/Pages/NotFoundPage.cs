/*
 * Fallback page for a route with no desktop screen. It loads nothing and shows the requested route
 * in its subtitle, with an empty-state message pointing to the web app.
 */
using Avalonia.Controls;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;

namespace WelraRex.Desktop.Views.Pages;

public sealed class NotFoundPage : PageBase
{
    private readonly string _route;
    public NotFoundPage(SessionService s, string route) : base(s) { _route = route; }
    protected override string PageTitle => "Màn hình chưa khả dụng";
    protected override string PageSubtitle => "Route: " + _route;
    /// <summary>
    /// Returns an already completed task because there is no data to load.
    /// </summary>
    protected override Task FetchAsync(CancellationToken ct) => Task.CompletedTask;
    protected override Control Build() => UI.Empty("Màn hình này chưa có trong phiên bản desktop", "Bạn có thể dùng bản web tại /app cho tới khi tính năng được bổ sung.", "alert");
}
