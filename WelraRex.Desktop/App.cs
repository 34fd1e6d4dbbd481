/*
 * The Avalonia application, written in code (no .axaml). It holds the one SessionService that the
 * login window and remote images share, loads the Fluent theme in Light and the DataGrid theme, and
 * adds the style classes the screens set: button variants (primary, ghost, success, danger, link),
 * the dark sidebar list (nav), form fields and the TextBox border and focus ring. At start it either
 * runs the self-test (VH360_SELFTEST=1) and exits with its failure count, or opens the login window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using WelraRex.Core.Services;
using WelraRex.Desktop.Controls;
using WelraRex.Desktop.Views;

namespace WelraRex.Desktop;

public sealed class App : Application
{
    public static SessionService Session { get; } = new(AppSettings.Load());

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://WelraRex/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
        });

        // Button variants: UI.Button adds the variant name as a class.
        var white = Brushes.White;
        ButtonVariant("primary", UI.Brand, white, UI.Brand, UI.BrandDark);
        ButtonVariant("ghost", UI.Surface, UI.Ink, UI.Line, UI.LineSoft);
        ButtonVariant("success", UI.Success, white, UI.Success, UI.Success);
        ButtonVariant("danger", UI.Danger, white, UI.Danger, UI.Danger);
        ButtonVariant("link", Brushes.Transparent, UI.Brand, Brushes.Transparent, UI.BrandSoft);
        Add(x => x.OfType<Button>().Class("link"),
            (Button.PaddingProperty, new Thickness(6, 3)), (Button.BorderThicknessProperty, new Thickness(0)));

        // The sidebar menu (MainWindow): transparent list on the dark sidebar, white text,
        // a dim fill on hover and the brand colour on the selected entry.
        Add(x => x.OfType<ListBox>().Class("nav"),
            (ListBox.BackgroundProperty, Brushes.Transparent), (ListBox.BorderThicknessProperty, new Thickness(0)));
        Add(x => x.OfType<ListBox>().Class("nav").Descendant().OfType<ListBoxItem>(),
            (ListBoxItem.ForegroundProperty, white), (ListBoxItem.PaddingProperty, new Thickness(10, 8)),
            (ListBoxItem.MarginProperty, new Thickness(8, 2)), (ListBoxItem.CornerRadiusProperty, new CornerRadius(10)));
        NavItemState(":pointerover", new SolidColorBrush(Color.Parse("#1E293B")));
        NavItemState(":selected", UI.Brand);

        // Inputs inside a UI.Field take the field's width.
        Add(x => x.OfType<StackPanel>().Class("form-field").Child().Is<TemplatedControl>(),
            (Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch));

        // TextBox border and focus ring (UI.Input sets no local BorderBrush).
        Add(x => x.OfType<TextBox>(),
            (TextBox.BorderBrushProperty, UI.Line), (TextBox.CornerRadiusProperty, new CornerRadius(8)));
        Add(x => x.OfType<AutoCompleteBox>(),
            (AutoCompleteBox.BorderBrushProperty, UI.Line), (AutoCompleteBox.CornerRadiusProperty, new CornerRadius(8)));
        Add(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"),
            (Border.BorderBrushProperty, UI.InkFaint));
        Add(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"),
            (Border.BorderBrushProperty, UI.Brand), (Border.BorderThicknessProperty, new Thickness(1.5)));
    }

    private void Add(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (p, v) in setters) style.Setters.Add(new Setter(p, v));
        Styles.Add(style);
    }

    // Normal look on the button itself; hover and press on the template's presenter, where the
    // Fluent theme sets its own grey.
    private void ButtonVariant(string name, IBrush bg, IBrush fg, IBrush border, IBrush hoverBg)
    {
        Add(x => x.OfType<Button>().Class(name),
            (Button.BackgroundProperty, bg), (Button.ForegroundProperty, fg), (Button.BorderBrushProperty, border),
            (Button.CornerRadiusProperty, new CornerRadius(8)), (Button.FontWeightProperty, FontWeight.SemiBold));
        foreach (var state in new[] { ":pointerover", ":pressed" })
            Add(x => x.OfType<Button>().Class(name).Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                (ContentPresenter.BackgroundProperty, hoverBg), (ContentPresenter.ForegroundProperty, fg),
                (ContentPresenter.BorderBrushProperty, name == "ghost" ? UI.InkFaint : border));
    }

    private void NavItemState(string state, IBrush bg) =>
        Add(x => x.OfType<ListBox>().Class("nav").Descendant().OfType<ListBoxItem>().Class(state)
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, bg), (ContentPresenter.ForegroundProperty, Brushes.White));

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (SelfTest.Requested)
            {
                // The self-test opens and closes its own window, so only its result ends the app.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Dispatcher.UIThread.Post(() => desktop.Shutdown(SelfTest.Run(Session)));
            }
            else
            {
                desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
                desktop.MainWindow = new LoginWindow();
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
