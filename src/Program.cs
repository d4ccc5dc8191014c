/*
 * Starts the launcher: Avalonia on the platform it finds, with the classic desktop lifetime that
 * ends when the main window closes.
 */
using Avalonia;

namespace TelveVan;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
