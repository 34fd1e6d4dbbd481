/*
 * "In hoá đơn" on Linux: the bill is written to a file and opened by the first launcher found. On a
 * machine without xdg-open, gio must get "open" and the file as two arguments.
 */
using WelraRex.Desktop.Controls;

namespace WelraRex.Tests.Desktop;

public sealed class BillPrinterTests
{
    [Fact]
    public async Task Print_without_xdg_open_opens_the_file_with_gio()
    {
        if (!OperatingSystem.IsLinux()) return;
        var bin = Directory.CreateTempSubdirectory("welrarex-bin").FullName;
        var gio = Path.Combine(bin, "gio");
        File.WriteAllText(gio, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        File.SetUnixFileMode(gio, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin);
        try { Assert.Null(BillPrinter.Print("<html>Hoá đơn</html>", "HD 01")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        for (var i = 0; i < 50 && !File.Exists(gio + ".args"); i++) await Task.Delay(100);
        await Task.Delay(100);
        var args = File.ReadAllLines(gio + ".args");
        Assert.Equal("open", args[0]);
        Assert.Equal("<html>Hoá đơn</html>", File.ReadAllText(args[1]));
    }
}
