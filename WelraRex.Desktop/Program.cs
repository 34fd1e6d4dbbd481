/*
 * Entry point: builds the Avalonia app for the current platform with the Inter font and runs it
 * under the classic desktop lifetime; the process exit code is the one the app shuts down with
 * (the self-test failure count when VH360_SELFTEST=1).
 */
using Avalonia;

namespace WelraRex.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
