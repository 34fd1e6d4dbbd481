/*
 * The desktop app's own self-test (what VH360_SELFTEST=1 runs), on Avalonia's headless platform:
 * every route renders and every built-in check passes.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using WelraRex.Desktop;

[assembly: AvaloniaTestApplication(typeof(WelraRex.Tests.Desktop.HeadlessApp))]

namespace WelraRex.Tests.Desktop;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class SelfTestTests
{
    [AvaloniaFact]
    public void Every_page_renders_and_every_check_passes() => Assert.Equal(0, SelfTest.Run(App.Session));
}
