/*
 * Builds the whole shell in code. The constructor lays out a sidebar (brand block, menu list, user
 * footer) and a content column (top bar, hidden update banner, page host), and subscribes to
 * session events. StartAsync must be called afterwards: it fills the menu from the session and
 * opens the saved route, or else the first allowed one. NavigateAsync is the single path for
 * changing pages: it checks access, reuses or creates a page from a per-route cache, saves the
 * route and syncs the menu selection, while a suppression flag keeps the selection handler from
 * navigating again. Business switch, sign-out and session expiry all tear the cache down, and a
 * delayed background check can reveal the update banner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WelraRex.Core.Models;
using WelraRex.Core.Navigation;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using WelraRex.Desktop.Views.Pages;

namespace WelraRex.Desktop.Views;

/// <summary>
/// Shell window: a dark sidebar (brand panel + menu + user/account), a top bar
/// showing the active business, an update banner and the active page.
/// </summary>
public sealed class MainWindow : Window
{
    // Sidebar palette
    static readonly IBrush SidebarBg = new SolidColorBrush(Color.Parse("#0F172A"));
    /// <summary>
    /// Divider and button fill on the dark sidebar; SidebarText is used for the user name and
    /// footer buttons, SidebarMuted for secondary lines such as the brand subtitle, role and menu
    /// subtitles.
    /// </summary>
    static readonly IBrush SidebarLine = new SolidColorBrush(Color.Parse("#1E293B"));
    static readonly IBrush SidebarText = new SolidColorBrush(Color.Parse("#E2E8F0"));
    static readonly IBrush SidebarMuted = new SolidColorBrush(Color.Parse("#94A3B8"));

    readonly SessionService _session;
    /// <summary>
    /// Menu list whose items are the session's MenuEntry objects; selecting one by user action
    /// navigates to that entry's route.
    /// </summary>
    readonly ListBox _nav = new();
    readonly ContentControl _host = new();
    /// <summary>
    /// Pages keyed by route and kept alive across navigation, so returning to a route reuses the
    /// same instance; emptied only on business switch and on return to login.
    /// </summary>
    readonly Dictionary<string, PageBase> _cache = new();
    /// <summary>
    /// Null until the first navigation and again right after a business switch; RebuildNavigation
    /// uses this to tell whether a page is on screen.
    /// </summary>
    PageBase? _current;

    readonly TextBlock _brandSub = new();
    /// <summary>
    /// Created once here; RebuildNavigation reassigns their Text each time the menu is rebuilt.
    /// </summary>
    readonly TextBlock _bizName = new(), _bizBadgeText = new(), _userName = new(), _userRole = new(), _userAvatar = new(), _statusLine = new();
    readonly ContentControl _bizIcon = new();
    readonly Border _bizBadge;
    /// <summary>
    /// Empty means no page has been shown since start or since the last business switch; it is
    /// compared with menu routes to see whether a rebuilt menu still holds the current page.
    /// </summary>
    string CurrentRoute { get; set; } = "";
    /// <summary>
    /// True while this code itself replaces the menu items or sets the selection, so the
    /// SelectionChanged handler does not mistake that for a user click and start a second
    /// navigation.
    /// </summary>
    bool _navSuppressed;

    public MainWindow(SessionService session)
    {
        _session = session;
        Title = "Vận Hành 360";
        Width = 1440; Height = 900; MinWidth = 1120; MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = UI.Canvas;
        TrySetIcon();

        _bizBadgeText.FontSize = 11; _bizBadgeText.FontWeight = FontWeight.Bold; _bizBadgeText.Foreground = UI.Brand;
        // A corner radius of 999 is larger than any height the pill gets, so the vertical-name
        // badge always draws with fully rounded ends.
        _bizBadge = new Border { Child = _bizBadgeText, Background = UI.BrandSoft, CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 4), VerticalAlignment = VerticalAlignment.Center };
        // The update service and banner are created before the layout is built because
        // BuildContentArea places _updateBanner into its grid.
        _updates = new UpdateService(session);
        _updateBanner = BuildUpdateBanner();

        // Fixed 284-pixel sidebar column; the content column takes all remaining width.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("284,*") };
        var sidebar = BuildSidebar();
        var content = BuildContentArea();
        Grid.SetColumn(sidebar, 0); Grid.SetColumn(content, 1);
        root.Children.Add(sidebar); root.Children.Add(content);
        Content = root;

        // Both handlers go through the UI dispatcher, so control updates run on the UI thread
        // whichever thread raises the session event. The session outlives this window, so a window
        // already closed by a sign-out leaves the expiry to the one now open.
        _session.SessionExpired += () => Avalonia.Threading.Dispatcher.UIThread.Post(async () => { if (IsVisible) await HandleSessionExpiredAsync(); });
        _session.BusinessChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(RebuildNavigation);
        KeyDown += OnShortcut;
    }

    void TrySetIcon()
    {
        // A missing or unreadable icon asset is ignored and the window keeps its default icon.
        try
        {
            using var s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://WelraRex/Assets/app.png"));
            Icon = new WindowIcon(new Bitmap(s));
        }
        catch { /* icon optional */ }
    }

    // ---------- sidebar ----------

    Control BuildSidebar()
    {
        var mark = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(11), Background = UI.Brand,
            Child = new TextBlock { Text = "360", FontSize = 13.5, FontWeight = FontWeight.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        // The brand subtitle wraps instead of trimming, so a long vertical-specific subtitle grows
        // the brand block downward.
        _brandSub.FontSize = 10.5; _brandSub.Foreground = SidebarMuted; _brandSub.TextWrapping = TextWrapping.Wrap;
        var brand = UI.Col(1, new TextBlock { Text = "Vận Hành 360", FontSize = 14.5, FontWeight = FontWeight.Bold, Foreground = Brushes.White }, _brandSub);
        brand.VerticalAlignment = VerticalAlignment.Center;
        brand.Margin = new Thickness(11, 0, 0, 0);
        var brandRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(mark, 0); Grid.SetColumn(brand, 1);
        brandRow.Children.Add(mark); brandRow.Children.Add(brand);
        var brandBlock = new Border { Padding = new Thickness(16, 16, 14, 14), BorderBrush = SidebarLine, BorderThickness = new Thickness(0, 0, 0, 1), Child = brandRow };

        _nav.Classes.Add("nav");
        // Both user clicks and programmatic selection changes arrive here; only the suppression
        // flag tells them apart.
        _nav.SelectionChanged += (_, _) =>
        {
            if (_navSuppressed) return;
            // The returned task is discarded because the event handler cannot await it.
            if (_nav.SelectedItem is MenuEntry entry) _ = NavigateAsync(entry.Route);
        };
        // Horizontal scrolling is disabled so long menu titles are trimmed with an ellipsis
        // instead of widening the sidebar.
        var navScroll = new ScrollViewer
        {
            Content = new Border { Child = _nav, Padding = new Thickness(0, 6, 0, 10) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        var footer = BuildSidebarFooter();
        // Brand block on top, scrollable menu in the star row, footer pinned to the bottom
        // whatever the menu length.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Grid.SetRow(brandBlock, 0); Grid.SetRow(navScroll, 1); Grid.SetRow(footer, 2);
        grid.Children.Add(brandBlock); grid.Children.Add(navScroll); grid.Children.Add(footer);
        return new Border { Background = SidebarBg, Child = grid };
    }

    Control BuildSidebarFooter()
    {
        _userAvatar.FontSize = 13; _userAvatar.FontWeight = FontWeight.Bold; _userAvatar.Foreground = Brushes.White;
        _userAvatar.HorizontalAlignment = HorizontalAlignment.Center; _userAvatar.VerticalAlignment = VerticalAlignment.Center;
        var avatar = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(999), Background = UI.Brand, Child = _userAvatar, VerticalAlignment = VerticalAlignment.Center };
        _userName.FontSize = 12.5; _userName.FontWeight = FontWeight.SemiBold; _userName.Foreground = SidebarText; _userName.TextTrimming = TextTrimming.CharacterEllipsis;
        _userRole.FontSize = 11; _userRole.Foreground = SidebarMuted;
        var who = UI.Col(1, _userName, _userRole);
        who.VerticalAlignment = VerticalAlignment.Center;
        who.Margin = new Thickness(10, 0, 0, 0);
        var whoRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(avatar, 0); Grid.SetColumn(who, 1);
        whoRow.Children.Add(avatar); whoRow.Children.Add(who);

        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // Each button discards the task of its async action, since Click handlers cannot await.
        var switchBtn = SidebarButton("swap", "Đổi cơ sở", () => _ = SwitchBusinessAsync());
        var logoutBtn = SidebarButton("logout", "Đăng xuất", () => _ = LogoutAsync());
        logoutBtn.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(switchBtn, 0); Grid.SetColumn(logoutBtn, 1);
        actions.Children.Add(switchBtn); actions.Children.Add(logoutBtn);

        var box = UI.Col(11, whoRow, actions);
        return new Border { Padding = new Thickness(14, 12), BorderBrush = SidebarLine, BorderThickness = new Thickness(0, 1, 0, 0), Child = box };
    }

    /// <summary>
    /// Builds a full-width, centred icon-and-label button in the sidebar palette; onClick runs on
    /// every Click.
    /// </summary>
    static Button SidebarButton(string iconKey, string text, Action onClick)
    {
        var content = UI.Row(7, Icons.Get(iconKey, 15, SidebarText), new TextBlock { Text = text, FontSize = 11.5, Foreground = SidebarText, VerticalAlignment = VerticalAlignment.Center });
        content.HorizontalAlignment = HorizontalAlignment.Center;
        var b = new Button
        {
            Content = content,
            Background = SidebarLine, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 9), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    // ---------- content area ----------

    Control BuildContentArea()
    {
        // Business name and status line trim with an ellipsis so a long name or base URL never
        // pushes the top bar wider.
        _bizName.FontSize = 14.5; _bizName.FontWeight = FontWeight.Bold; _bizName.VerticalAlignment = VerticalAlignment.Center; _bizName.TextTrimming = TextTrimming.CharacterEllipsis;
        _statusLine.FontSize = 11.5; _statusLine.Foreground = UI.InkMuted; _statusLine.VerticalAlignment = VerticalAlignment.Center; _statusLine.TextTrimming = TextTrimming.CharacterEllipsis;

        var biz = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(10), Background = UI.BrandSoft, Child = _bizIcon, VerticalAlignment = VerticalAlignment.Center };
        var left = UI.Row(10, biz, _bizName, _bizBadge);
        // Right-aligned in the Auto column, so the status line keeps its width and the left group
        // shrinks first.
        var right = UI.Row(12, _statusLine);
        right.HorizontalAlignment = HorizontalAlignment.Right;

        var topGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(left, 0); Grid.SetColumn(right, 1);
        topGrid.Children.Add(left); topGrid.Children.Add(right);

        var topBar = new Border { Background = UI.Surface, BorderBrush = UI.Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 11), Child = topGrid };

        // Rows are top bar, update banner, page host; the banner starts hidden and so takes no
        // space until an update is found.
        var area = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetRow(topBar, 0);
        Grid.SetRow(_updateBanner, 1);
        Grid.SetRow(_host, 2);
        area.Children.Add(topBar);
        area.Children.Add(_updateBanner);
        area.Children.Add(_host);
        return area;
    }

    // ---------- navigation / flow ----------

    public async Task StartAsync()
    {
        // The menu is built before navigating so NavigateAsync can select the matching entry. A
        // saved route is reused only while the current role may still open it; otherwise the first
        // menu route is used, or "dashboard" when the menu is empty.
        RebuildNavigation();
        var route = _session.Settings.LastRoute;
        if (string.IsNullOrEmpty(route) || !_session.CanAccess(route))
            route = _session.Menus.FirstOrDefault()?.Route ?? "dashboard";
        await NavigateAsync(route);

        // A few seconds after the shell is up, check whether a newer build
        // exists. The check is quiet on purpose — only the update banner
        // appears.
        _ = Task.Run(async () =>
        {
            // The wait runs on the thread pool, and the check is invoked on the UI thread because
            // it changes the banner and can show dialogs.
            await Task.Delay(TimeSpan.FromSeconds(3));
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => CheckUpdateAsync(false));
        });
    }

    /// <summary>Manual check — always shows a result.</summary>
    public Task CheckUpdateManuallyAsync() => CheckUpdateAsync(true);

    void RebuildNavigation()
    {
        // One snapshot of the session menus feeds both the list and the redirect check at the end,
        // so both see the same entries.
        var entries = _session.Menus.ToList();
        // Replacing ItemsSource resets the selection, which would otherwise fire SelectionChanged
        // and navigate.
        _navSuppressed = true;
        _nav.ItemsSource = entries;
        _nav.ItemTemplate = new FuncDataTemplate<MenuEntry>((entry, _) =>
        {
            // Guards the template against a null item by rendering an empty text block.
            if (entry is null) return new TextBlock();
            var icon = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 0.10),
                Child = Icons.Get(entry.Icon, 18, Brushes.White),
                VerticalAlignment = VerticalAlignment.Center
            };
            var titles = UI.Col(1,
                new TextBlock { Text = entry.Title, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = entry.Subtitle, FontSize = 10, Foreground = SidebarMuted, LineHeight = 13, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
            titles.VerticalAlignment = VerticalAlignment.Center;
            titles.Margin = new Thickness(11, 0, 0, 0);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(icon, 0); Grid.SetColumn(titles, 1);
            grid.Children.Add(icon); grid.Children.Add(titles);
            // The tooltip carries the full text because the title trims and the subtitle is capped
            // at two lines.
            ToolTip.SetTip(grid, entry.Title + " — " + entry.Subtitle);
            return grid;
        }, true);
        _navSuppressed = false;

        var b = _session.Business;
        // The normalized vertical picks the top-bar icon, while the raw business type feeds the
        // display names.
        var vertical = MenuRegistry.NormalizeVertical(b?.BusinessType);
        _brandSub.Text = MenuRegistry.BrandSubtitle(b?.BusinessType);
        _bizName.Text = b?.Name ?? "—";
        _bizBadgeText.Text = MenuRegistry.VerticalDisplayName(b?.BusinessType);
        _bizIcon.Content = Icons.Get(Icons.ForVertical(vertical), 19, UI.Brand);
        // Falls back from full name to email to a dash.
        var who = _session.User?.FullName ?? _session.User?.Email ?? "—";
        _userName.Text = who;
        _userRole.Text = MenuRegistry.RoleDisplayName(_session.Role);
        _userAvatar.Text = InitialOf(who);
        // With a subscription end date the line reads plan, formatted expiry and API base URL
        // separated by middle dots; without one it shows only the base URL.
        _statusLine.Text = b?.SubscriptionExpiresAt is { } exp
            ? $"Gói {b.SubscriptionPlan} · hết hạn {Fmt.Date(exp)} · {_session.Api.BaseUrl}"
            : _session.Api.BaseUrl;

        // After a business or role change the current page may no longer be in the menu, so the
        // shell moves to the first entry. It is skipped before any page is shown, when _current is
        // null, because StartAsync or SwitchBusinessAsync navigates next.
        if (_current is not null && entries.All(m => m.Route != CurrentRoute))
            _ = NavigateAsync(entries.FirstOrDefault()?.Route ?? "dashboard");
    }

    /// <summary>First letter of the account name, uppercased for the avatar disc.</summary>
    static string InitialOf(string name)
    {
        // Leading non-letters are skipped: "  9minh" gives "M", and a name with no letter, such as
        // the dash placeholder, gives "?".
        var trimmed = name.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            if (char.IsLetter(c)) return char.ToUpperInvariant(c).ToString();
        }
        return "?";
    }

    async Task NavigateAsync(string route)
    {
        // Every request is checked, including links raised from inside pages, so a forbidden route
        // shows an error and the current page stays.
        if (!_session.CanAccess(route))
        {
            await Dialog.ErrorAsync(this, "Vai trò của bạn không được phép mở màn hình này.");
            return;
        }
        // Choosing the route already shown does nothing; the _current check lets a reset state
        // always load a page.
        if (CurrentRoute == route && _current is not null) return;

        // The outgoing page is told to leave before the new one replaces it, whether the new one
        // is cached or fresh.
        _current?.Leave();
        if (!_cache.TryGetValue(route, out var page))
        {
            // Pages are created lazily on first visit; their Navigate callback routes back through
            // this method, so in-page links get the same access check and caching.
            page = PageFactory.Create(route, _session);
            page.Navigate = target => _ = NavigateAsync(target);
            _cache[route] = page;
        }
        CurrentRoute = route;
        _current = page;
        _host.Content = page;
        // Persisted on every navigation; StartAsync reads this on the next launch.
        _session.Settings.LastRoute = route;
        _session.Settings.Save();
        // The menu highlight is synced under suppression so it does not trigger another
        // navigation; a route missing from the menu leaves nothing selected.
        _navSuppressed = true;
        _nav.SelectedItem = _session.Menus.FirstOrDefault(m => m.Route == route);
        _navSuppressed = false;
        // LoadAsync runs on every visit, cached or not, after the page is already on screen.
        await page.LoadAsync();
    }

    void OnShortcut(object? sender, KeyEventArgs e)
    {
        // F5 refreshes the active page; before the first page is shown it does nothing but still
        // marks the key handled.
        if (e.Key == Key.F5)
        {
            _ = _current?.RefreshAsync();
            e.Handled = true;
        }
    }

    async Task SwitchBusinessAsync()
    {
        // With zero or one business there is nothing to choose, so an info dialog replaces the
        // picker.
        if (_session.Businesses.Count <= 1)
        {
            await Dialog.InfoAsync(this, "Đổi cơ sở", "Tài khoản của bạn chỉ gắn với một cơ sở kinh doanh.");
            return;
        }

        // chosen stays null unless a business button is clicked, so closing the picker any other
        // way cancels; win is declared first because the click handlers close it.
        BusinessInfo? chosen = null;
        Window? win = null;
        var panel = UI.Col(8);
        foreach (var b in _session.Businesses)
        {
            var item = b;
            // The business in use gets a badge, the soft brand background and a disabled button,
            // so it cannot be picked again.
            var current = item.Id == _session.Business?.Id;
            var icon = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(11), Background = UI.BrandSoft, Child = Icons.Get(Icons.ForVertical(MenuRegistry.NormalizeVertical(item.BusinessType)), 22, UI.Brand), VerticalAlignment = VerticalAlignment.Center };
            var titles = UI.Col(4, UI.Row(8, UI.Text(item.Name, 13.5, FontWeight.Bold), current ? UI.Badge("Đang dùng", UI.SuccessSoft, UI.Success) : new Panel()), UI.Muted(MenuRegistry.VerticalDisplayName(item.BusinessType) + " · " + MenuRegistry.RoleDisplayName(item.Role)));
            titles.VerticalAlignment = VerticalAlignment.Center;
            titles.Margin = new Thickness(12, 0, 0, 0);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(icon, 0); Grid.SetColumn(titles, 1);
            row.Children.Add(icon); row.Children.Add(titles);
            var btn = new Button
            {
                Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 11),
                Background = current ? UI.BrandSoft : UI.Surface, BorderBrush = UI.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
                Cursor = new Cursor(StandardCursorType.Hand), IsEnabled = !current
            };
            btn.Click += (_, _) => { chosen = item; win?.Close(); };
            panel.Children.Add(btn);
        }
        // The picker grows with the number of businesses up to 640 pixels high and opens centred
        // on this window.
        win = new Window
        {
            Title = "Đổi cơ sở kinh doanh", Width = 540, SizeToContent = SizeToContent.Height, MaxHeight = 640,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = UI.Canvas,
            Content = new Border { Padding = new Thickness(22), Child = UI.Col(12, UI.Heading("Chọn cơ sở muốn làm việc"), panel) }
        };
        // Modal: the rest of this method runs only after the picker closes.
        await win.ShowDialog(this);
        if (chosen is null) return;

        try
        {
            // The teardown below runs only if the switch succeeds; on failure the old pages and
            // cache stay as they were and an error is shown.
            await _session.SwitchBusinessAsync(chosen);
            // Every cached page is told to leave and dropped, along with the RemoteImage cache,
            // because they were built for the previous business.
            foreach (var page in _cache.Values) page.Leave();
            _cache.Clear();
            RemoteImage.Clear();
            // Clearing these makes RebuildNavigation skip its own redirect and lets the next
            // NavigateAsync load a fresh page even for a route with the same name.
            _current = null;
            CurrentRoute = "";
            RebuildNavigation();
            await NavigateAsync(_session.Menus.FirstOrDefault()?.Route ?? "dashboard");
        }
        catch (Exception ex)
        {
            await Dialog.ErrorAsync(this, "Không đổi được cơ sở: " + ex.Message);
        }
    }

    async Task LogoutAsync()
    {
        // Nothing happens unless the user confirms.
        var ok = await Dialog.ConfirmAsync(this, "Đăng xuất", "Bạn muốn thoát khỏi phiên làm việc hiện tại?", "Đăng xuất", "primary");
        if (!ok) return;
        // Sign-out is awaited before the window is replaced; the expiry path calls SignOutLocal
        // instead.
        await _session.SignOutAsync();
        BackToLogin();
    }

    async Task HandleSessionExpiredAsync()
    {
        // The user must dismiss the notice before the local sign-out and the return to login.
        await Dialog.InfoAsync(this, "Phiên hết hạn", "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại để tiếp tục làm việc.", "shield");
        _session.SignOutLocal();
        BackToLogin();
    }

    void BackToLogin()
    {
        // Same teardown as a business switch, then the login window is shown before this window
        // closes.
        foreach (var page in _cache.Values) page.Leave();
        _cache.Clear();
        RemoteImage.Clear();
        var login = new LoginWindow();
        login.Show();
        Close();
    }

    // ---------- software updates ----------
    //
    // The shell shows a quiet banner as soon as a newer build is seen on the
    // server; the full flow lives in UpdateDialog.

    readonly UpdateService _updates;
    /// <summary>
    /// Starts hidden; shown only when a check finds a build the user has not skipped.
    /// </summary>
    readonly Border _updateBanner;
    /// <summary>
    /// Assigned in BuildUpdateBanner, which the constructor calls before any check can run.
    /// </summary>
    TextBlock _updateBannerText;
    /// <summary>
    /// Latest result that had an update; OpenUpdateDialogAsync does nothing while this is null.
    /// </summary>
    UpdateCheckResult? _pendingUpdate;

    Border BuildUpdateBanner()
    {
        var text = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = UI.Ink, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _updateBannerText = text;
        var view = UI.Button("Xem và cập nhật", () => _ = OpenUpdateDialogAsync(), "primary", true);
        // Hiding only collapses the banner; _pendingUpdate stays set, so a later check can show it
        // again.
        var hide = UI.IconButton("close", () => _updateBanner.IsVisible = false, "Ẩn thông báo", UI.InkMuted, 15);
        var row = UI.Row(10, Icons.Get("box-down", 18, UI.Brand), text, UI.Spacer(), view, hide);
        return new Border { IsVisible = false, Background = UI.BrandSoft, BorderBrush = UI.Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 9), Child = row };
    }

    /// <param name="manual">Triggered by the user: always reports a result,
    /// and opens the dialog directly when a build exists. A quiet startup
    /// check stays silent unless there IS an update.</param>
    async Task CheckUpdateAsync(bool manual)
    {
        // Quiet checks honour the auto-check setting; manual checks always run.
        if (!manual && !_session.Settings.AutoCheckUpdate) return;
        try
        {
            var info = await _updates.CheckAsync();
            // With no update, a manual check shows either the current version or the result's
            // Problem text, with a matching dialog style; a quiet check says nothing.
            if (!info.HasUpdate)
            {
                if (manual)
                    await Dialog.InfoAsync(this, "Cập nhật phần mềm",
                        info.Problem is null
                            ? $"Bạn đang dùng phiên bản mới nhất ({info.CurrentVersion})."
                            : info.Problem,
                        info.Problem is null ? "success" : "info");
                return;
            }

            // LastUpdateCheck is recorded only when a newer build was found.
            _session.Settings.LastUpdateCheck = DateTimeOffset.Now;
            _session.Settings.Save();

            // A quiet check stays quiet once the user has dismissed this
            // version — the banner returns for the next one.
            if (!manual && _session.Settings.SkippedVersion == info.LatestVersion) return;

            // Stored before the banner appears so its button and the manual path open the dialog
            // with this result.
            _pendingUpdate = info;
            _updateBannerText.Text = $"Đã có phiên bản {info.LatestVersion} — bạn đang dùng {info.CurrentVersion}";
            _updateBanner.IsVisible = true;
            // A manual check opens the dialog at once even for a skipped version; a quiet one only
            // shows the banner.
            if (manual) await OpenUpdateDialogAsync();
        }
        catch (Exception ex)
        {
            // Errors from a quiet check are swallowed so startup is never interrupted by a dialog.
            if (manual) await Dialog.ErrorAsync(this, "Không kiểm tra được bản mới: " + ex.Message);
        }
    }

    async Task OpenUpdateDialogAsync()
    {
        if (_pendingUpdate is null) return;
        // UpdateDialog returns true when the app should relaunch.
        var relaunch = await UpdateDialog.ShowAsync(this, _updates, _pendingUpdate);
        if (relaunch)
        {
            // Under the classic desktop lifetime the whole app shuts down; otherwise only this
            // window closes.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
                life.Shutdown();
            else
                Close();
        }
        else if (_session.Settings.SkippedVersion == _pendingUpdate.LatestVersion)
        {
            // The banner hides only when the user skipped exactly this version in the dialog;
            // other outcomes leave it showing.
            _updateBanner.IsVisible = false;
        }
    }
}
