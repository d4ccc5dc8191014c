/*
 * Tests MainWindowViewModel through its commands and bound properties: the language row, the save
 * and cycle buttons, and the busy state during a launch. It also checks the statuses for a missing
 * game and for fonts without Windows, that the bundled fonts are embedded, and that MainWindow
 * opens headless with its labels. Each model gets its own temporary settings file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using TelveVan;
using TelveVan.Services;
using TelveVan.ViewModels;
using TelveVan.Views;

[assembly: AvaloniaTestApplication(typeof(WitchCraft.Tests.MainWindowViewModelTests))]

namespace WitchCraft.Tests;

public class MainWindowViewModelTests
{
    /// <summary>
    /// The assembly attribute names this class, so the headless test runner builds the app from
    /// this method. Skia with UseHeadlessDrawing off renders real content.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Each call creates its own temporary folder, so no two tests share a settings file.
    /// </summary>
    internal static string SettingsPath() =>
        Path.Combine(Directory.CreateTempSubdirectory("witchcraft-").FullName, "WitchCraft.json");

    internal static MainWindowViewModel Model(string client)
    {
        var settings = LauncherSettings.Load(SettingsPath());
        settings.ClientDirectory = client;
        // Fixed arguments, so launches in these tests pass two arguments.
        settings.GameArguments = "-a -b";
        return new MainWindowViewModel(settings);
    }

    [Fact]
    public void LanguageRowPicksASavedLanguageThenTheButtonCyclesIt()
    {
        var path = SettingsPath();
        var model = new MainWindowViewModel(LauncherSettings.Load(path));
        Assert.Equal((true, true, "Play", FlowDirection.LeftToRight),
            (model.ShowLanguageButtons, model.IsEnglishSelected, model.PlayLabel, model.ContentFlowDirection));

        // Selecting a language switches the labels and layout direction at once, and saves the
        // choice to the settings file.
        model.SelectLanguageCommand.Execute("العربية");
        Assert.Equal(("العب", FlowDirection.RightToLeft), (model.PlayLabel, model.ContentFlowDirection));

        var reopened = new MainWindowViewModel(LauncherSettings.Load(path));
        // The reopened model reads the saved Arabic, so the row is hidden and the cycle button
        // shown.
        Assert.Equal((true, false, true), (reopened.IsArabicSelected, reopened.ShowLanguageButtons, reopened.ShowLanguageCycleButton));
        // Two toggles go from Arabic to English and then to Russian. The third wraps back to
        // Arabic, and each one saves, so the file finally holds Arabic.
        reopened.ToggleLanguageCommand.Execute(null);
        reopened.ToggleLanguageCommand.Execute(null);
        Assert.Equal(("RU", "Играть", "Версия 1.0.0"), (reopened.SelectedLanguage, reopened.PlayLabel, reopened.VersionText));
        reopened.ToggleLanguageCommand.Execute(null);
        Assert.True(reopened.IsArabic);
        Assert.Equal("العربية", LauncherSettings.Load(path).Language);
    }

    [Fact]
    public async Task PlayRunsTheStandInGameUnderTheBusyStateAndShowsItsExitCode()
    {
        // Climbs from the test output folder up to the stubs folder to read a shell script used as
        // the game.
        var stub = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "client", "bin", "AOgame.exe");
        var model = Model(GameLauncherTests.NewClient(File.ReadAllText(stub)));

        // ExecuteAsync returns at the first await inside RunAsync, the wait for the game's exit.
        // At that point the status reads "Starting" and IsBusy is still true.
        var play = model.LaunchCommand.ExecuteAsync(null);
        Assert.Equal("Starting the game…", model.StatusLine);
        // While busy, every other command is disabled too.
        Assert.False(model.SelectLanguageCommand.CanExecute("RU") || model.InstallFontCommand.CanExecute(null));
        await play.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("The game exited (exit code 2)", model.StatusLine);
        // After the exit, RunAsync has cleared the busy state.
        Assert.True(model.LaunchCommand.CanExecute(null));
    }

    [Fact]
    public async Task PlayWithoutTheGameSaysSoAndNamesThePath()
    {
        var client = GameLauncherTests.NewClient(null);
        var model = Model(client);

        await model.LaunchCommand.ExecuteAsync(null);

        Assert.Equal(("AOgame.exe was not found", Path.Combine(client, "bin", "AOgame.exe")), (model.StatusLine, model.DetailLine));
    }

    [Fact]
    public async Task InstallFontsOffWindowsEndsInItsLocalizedStatus()
    {
        // The temporary folder only fills ClientDirectory, which installing fonts does not use.
        // The expected status assumes the test runs outside Windows.
        var model = Model(Path.GetTempPath());
        model.SelectLanguageCommand.Execute("العربية");

        await model.InstallFontCommand.ExecuteAsync(null);

        Assert.Equal("تثبيت الخطوط متاح على ويندوز فقط", model.StatusLine);
        // The localized status holds Arabic letters and flows right to left. The exception message
        // in the detail line flows left to right.
        Assert.Equal((FlowDirection.RightToLeft, FlowDirection.LeftToRight), (model.StatusFlowDirection, model.DetailFlowDirection));
    }

    [Fact]
    public void EveryBundledFontIsEmbedded()
    {
        var embedded = typeof(FontInstaller).Assembly.GetManifestResourceNames();
        // Every bundled file has to be among the embedded resource names.
        Assert.All(FontInstaller.BundledFiles, file => Assert.Contains(file.ResourceName, embedded));
    }

    [AvaloniaFact]
    public void MainWindowOpensWithTheViewModelAndShowsThePlayLabel()
    {
        // Showing the window runs its bindings against the model, so the title and the Play button
        // come from the view model's texts.
        var window = new MainWindow { DataContext = Model(Path.GetTempPath()) };
        window.Show();

        Assert.Equal("WitchCraft", window.Title);
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), button => Equals(button.Content, "Play"));
    }
}
