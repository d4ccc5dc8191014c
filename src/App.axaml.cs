/*
 * The application: loads its XAML and, on the desktop, opens MainWindow with a view model built
 * from the settings file beside the launcher.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TelveVan.Services;
using TelveVan.ViewModels;
using TelveVan.Views;

namespace TelveVan;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(LauncherSettings.Load(LauncherSettings.DefaultPath))
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
