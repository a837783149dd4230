/*
 * Calls DbInit.Initialize, then starts the Avalonia App with platform detection and the classic
 * desktop lifetime.
 */
using Avalonia;
using QuateVel.Data;

namespace QuateVel.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        DbInit.Initialize();
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}
