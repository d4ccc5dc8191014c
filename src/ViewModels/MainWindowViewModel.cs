/*
 * Serves every binding of MainWindow: the labels and status lines in the chosen language, the
 * language row and cycle button, the play, update, repair, launcher-update and font commands under
 * one busy state, and the update progress. Commands run from the UI thread, so every await resumes
 * there and every property changes on it.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelveVan.Models;
using TelveVan.Services;

namespace TelveVan.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// These three strings are both the values the language buttons pass in and the values saved in
    /// settings.Language. A saved value that is not one of them makes the constructor show the
    /// language row again.
    /// </summary>
    private const string Arabic = "العربية";
    private const string English = "EN";
    private const string Russian = "RU";

    /// <summary>The languages in the order of the window's row, keyed as its buttons pass them.</summary>
    private static readonly string[] Languages = [Arabic, English, Russian];

    /// <summary>Every label and status message, in the order of <see cref="Languages"/>.</summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["Title"] = ["ويتش كرافت", "WitchCraft", "WitchCraft"],
        ["Menu"] = ["القائمة", "Menu", "Меню"],
        ["InstallFont"] = ["تثبيت الخطوط", "Install fonts", "Установить шрифты"],
        ["LauncherUpdate"] = ["تحديث المشغّل", "Update launcher", "Обновить лаунчер"],
        ["Version"] = ["الإصدار {0}", "Version {0}", "Версия {0}"],
        ["Play"] = ["العب", "Play", "Играть"],
        ["CheckUpdate"] = ["التحقق من التحديثات", "Check for updates", "Обновления"],
        ["Repair"] = ["إصلاح", "Repair", "Восстановить"],
        ["Starting"] = ["جارٍ تشغيل اللعبة…", "Starting the game…", "Запуск игры…"],
        ["Running"] = ["اللعبة تعمل", "The game is running", "Игра запущена"],
        ["ShownAgain"] = ["لم تبدأ اللعبة، فأُعيد إظهار المشغّل القديم", "No game started, so the old launcher was shown again",
            "Игра не запустилась, старый лаунчер снова показан"],
        ["Exited"] = ["أُغلقت اللعبة (رمز الخروج {0})", "The game exited (exit code {0})", "Игра завершилась (код выхода {0})"],
        ["ExitUnknown"] = ["تعذّرت معرفة رمز خروج اللعبة", "The game's exit code could not be read",
            "Не удалось узнать код выхода игры"],
        ["GameMissing"] = ["لم يُعثر على AOgame.exe", "AOgame.exe was not found", "AOgame.exe не найден"],
        ["GameNotStarted"] = ["لم تبدأ اللعبة", "The game did not start", "Игра не запустилась"],
        ["FontsInstalled"] = ["تم تثبيت الخطوط", "The fonts are installed", "Шрифты установлены"],
        ["FontsNeedWindows"] = ["تثبيت الخطوط متاح على ويندوز فقط", "Installing the fonts needs Windows",
            "Установка шрифтов доступна только в Windows"],
        ["Failed"] = ["حدث خطأ", "Something went wrong", "Произошла ошибка"],
        ["NoManifest"] = ["لم يُضبط عنوان التحديثات (ManifestUrl)", "No update address is set (ManifestUrl)",
            "Адрес обновлений не задан (ManifestUrl)"],
        ["Checking"] = ["جارٍ التحقق من التحديثات…", "Checking for updates…", "Проверка обновлений…"],
        ["UpToDate"] = ["اللعبة محدّثة (الإصدار {0})", "The game is up to date (version {0})", "Игра обновлена (версия {0})"],
        ["Updated"] = ["تم تحديث {0} من الملفات", "{0} file(s) updated", "Обновлено файлов: {0}"],
        ["Repaired"] = ["تم إصلاح {0} من الملفات", "{0} file(s) repaired", "Восстановлено файлов: {0}"],
        ["LauncherUpdated"] = ["تم تحديث المشغّل، ويُستخدم عند إعادة تشغيله", "The launcher is updated; a restart uses it",
            "Лаунчер обновлён; новая версия запустится после перезапуска"],
        ["LauncherUpToDate"] = ["المشغّل محدّث", "The launcher is up to date", "Лаунчер не требует обновления"],
        ["UpdateFailed"] = ["فشل التحديث", "The update failed", "Обновление не удалось"],
        ["Progress"] = ["{0} — {1}/ث — متبقٍ {2}", "{0} — {1}/s — {2} left", "{0} — {1}/с — осталось {2}"],
    };

    /// <summary>
    /// Shared with the commands: SaveLanguage writes Language into it and saves it, and the launch
    /// and update commands read the client directory, game arguments and manifest address from it
    /// at each run.
    /// </summary>
    private readonly LauncherSettings _settings;
    /// <summary>
    /// One updater serves both the game update and the launcher update commands.
    /// </summary>
    private readonly GameUpdater _updater = new();
    /// <summary>
    /// Holds the key into Texts rather than the rendered text, so StatusLine renders the last
    /// status again in the new language when the language changes. _statusArgument is kept
    /// alongside it for the format placeholder.
    /// </summary>
    private string? _status;
    private object? _statusArgument;

    /// <summary>
    /// A saved language that is null or not in Languages shows the row of buttons and starts in
    /// English. Otherwise the row stays hidden and the saved language is used, so "RU" starts
    /// hidden and in Russian.
    /// </summary>
    public MainWindowViewModel(LauncherSettings settings)
    {
        _settings = settings;
        ShowLanguageButtons = !Languages.Contains(settings.Language);
        _selectedLanguage = ShowLanguageButtons ? English : settings.Language!;
    }

    /// <summary>The launcher's own version, as the update manifest names launcher versions.</summary>
    internal static string LauncherVersion => typeof(MainWindowViewModel).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Stays true until SaveLanguage runs once. The attribute raises the change for
    /// ShowLanguageCycleButton too, so exactly one of the two controls is visible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLanguageCycleButton))]
    private bool _showLanguageButtons;

    public bool ShowLanguageCycleButton => !ShowLanguageButtons;

    /// <summary>
    /// Text picks its column from this value's position in Languages, so every label depends on it
    /// holding one of the three keys.
    /// </summary>
    [ObservableProperty]
    private string _selectedLanguage;

    /// <summary>
    /// Holds the second line under the status: an exception message, a file path, or the progress
    /// text from ReportProgress. Status clears it whenever no detail is passed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailFlowDirection))]
    private string _detailLine = "";

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _progressText = "";

    /// <summary>
    /// Set and cleared only by RunAsync. Every command's CanExecute reads it, and the attribute
    /// re-queries them all on each change, so language changes are blocked during a launch or an
    /// update as well.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SelectLanguageCommand), nameof(ToggleLanguageCommand), nameof(LaunchCommand),
        nameof(InstallFontCommand), nameof(CheckUpdateCommand), nameof(RepairCommand), nameof(UpdateLauncherCommand))]
    private bool _isBusy;

    public bool IsArabic => SelectedLanguage == Arabic;
    public bool IsArabicSelected => IsArabic;
    public bool IsEnglishSelected => SelectedLanguage == English;
    public bool IsRussianSelected => SelectedLanguage == Russian;
    /// <summary>
    /// The layout follows the chosen language. The two status lines instead follow their own
    /// characters through FlowOf, because a detail line can be a Latin path or exception text while
    /// the interface is in Arabic.
    /// </summary>
    public FlowDirection ContentFlowDirection => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public FlowDirection StatusFlowDirection => FlowOf(StatusLine);
    public FlowDirection DetailFlowDirection => FlowOf(DetailLine);

    public string TitleText => Text("Title");
    public string MenuLabel => Text("Menu");
    public string InstallFontLabel => Text("InstallFont");
    public string LauncherUpdateLabel => Text("LauncherUpdate");
    /// <summary>
    /// The template's placeholder takes the three-part assembly version, so English reads "Version
    /// 1.0.0" for version 1.0.0.0.
    /// </summary>
    public string VersionText => string.Format(Text("Version"), LauncherVersion);
    public string PlayLabel => Text("Play");
    public string CheckUpdateLabel => Text("CheckUpdate");
    public string RepairLabel => Text("Repair");
    /// <summary>
    /// Rendered at each read from the stored key and argument in the current language. Keys whose
    /// template has no placeholder ignore the argument.
    /// </summary>
    public string StatusLine => _status is null ? "" : string.Format(Text(_status), _statusArgument);

    private bool CanRun => !IsBusy;

    // Every label and line follows the language, so all bindings are refreshed at once.
    partial void OnSelectedLanguageChanged(string value) => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Saves on every pick, and the save hides the row for good.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private void SelectLanguage(string language)
    {
        SelectedLanguage = language;
        SaveLanguage();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private void ToggleLanguage()
    {
        // Steps to the next language and wraps around: from "EN" at index 1 it goes to index 2,
        // "RU"; from "RU" it goes to (2 + 1) % 3 = 0, Arabic.
        SelectedLanguage = Languages[(Array.IndexOf(Languages, SelectedLanguage) + 1) % Languages.Length];
        SaveLanguage();
    }

    /// <summary>
    /// There are three outcomes before the wait. A missing executable throws, a null result means
    /// nothing started, and otherwise the command waits for the game's exit while two watchers
    /// update the status in between.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task Launch() => RunAsync(async () =>
    {
        StartedGame? game;
        try
        {
            // GameLauncher reports a missing executable by throwing FileNotFoundException, as its
            // tests show. Only that exception is turned into its own status here; any other one
            // reaches RunAsync's generic "Failed".
            game = new GameLauncher().Launch(_settings.ClientDirectory, _settings.GameArguments);
        }
        catch (FileNotFoundException missing)
        {
            Status("GameMissing", detail: missing.FileName ?? missing.Message);
            return;
        }

        if (game is null)
        {
            // The detail names the executable path that the launcher expects under the client
            // directory.
            Status("GameNotStarted", detail: Path.Combine(_settings.ClientDirectory, "bin", "AOgame.exe"));
            return;
        }

        Status("Starting");
        // Neither watcher is awaited, so each one sets its status when its task completes. Since
        // they resume on the UI thread, whichever finishes last wins, and the "Exited" status set
        // after the await below replaces them.
        _ = WhenRunning();
        _ = WhenShownAgain();
        try
        {
            // The exit code awaited here becomes the format argument, giving "The game exited
            // (exit code 2)" for code 2.
            Status("Exited", await game.Exited);
        }
        catch (Exception exit)
        {
            // A faulted Exited task is caught here, so it ends in ExitUnknown with its message
            // rather than RunAsync's generic failure.
            Status("ExitUnknown", detail: exit.Message);
        }

        async Task WhenRunning()
        {
            await game.GameRunning;
            Status("Running");
        }

        async Task WhenShownAgain()
        {
            // The result is true only when the old launcher's hidden windows were shown again
            // because no game appeared.
            if (await game.ShownAgain)
                Status("ShownAgain");
        }
    });

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task InstallFont() => RunAsync(async () =>
    {
        try
        {
            // A PlatformNotSupportedException gets its own localized status. Every other failure
            // ends in RunAsync's "Failed" with the exception message as detail.
            await new FontInstaller().InstallBundledFontsAsync(CancellationToken.None);
            Status("FontsInstalled");
        }
        catch (PlatformNotSupportedException notWindows)
        {
            Status("FontsNeedWindows", detail: notWindows.Message);
        }
    });

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task CheckUpdate() => UpdateGameAsync(repair: false);

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task Repair() => UpdateGameAsync(repair: true);

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task UpdateLauncher() => UpdateAsync(async manifest =>
    {
        // The updater gets the folder the launcher runs from and its own version, and decides from
        // the manifest whether to replace it. A true result means a new file was put in place.
        var updated = await _updater.UpdateLauncherAsync(manifest, AppContext.BaseDirectory, LauncherVersion,
            ReportProgress(), CancellationToken.None);
        Status(updated ? "LauncherUpdated" : "LauncherUpToDate");
    });

    private Task UpdateGameAsync(bool repair) => UpdateAsync(async manifest =>
    {
        var count = await _updater.UpdateGameAsync(manifest, _settings.ClientDirectory, repair, ReportProgress(),
            CancellationToken.None);
        // With no files changed the status shows the manifest version; otherwise it shows the
        // count. For example, 0 gives "The game is up to date (version 1.1)", and 3 with repair
        // gives "3 file(s) repaired".
        Status(count == 0 ? "UpToDate" : repair ? "Repaired" : "Updated", count == 0 ? manifest.Version : count);
    });

    /// <summary>Loads the manifest from the settings and hands it to one update job.</summary>
    private Task UpdateAsync(Func<UpdateManifest, Task> job) => RunAsync(async () =>
    {
        // This check runs inside RunAsync, so the busy state is already set and is cleared again
        // after the early return.
        if (string.IsNullOrWhiteSpace(_settings.ManifestUrl))
        {
            Status("NoManifest");
            return;
        }

        // Resets the bar and its text from any earlier run before the manifest is fetched.
        Progress = 0;
        ProgressText = "";
        Status("Checking");
        // A failing manifest load ends in "UpdateFailed" the same way a failing job does, because
        // both run inside this delegate.
        await job(await _updater.LoadManifestAsync(_settings.ManifestUrl, CancellationToken.None));
    }, failure: "UpdateFailed");

    /// <summary>Created on the UI thread, so every report arrives there.</summary>
    private Progress<UpdateProgress> ReportProgress() => new(report =>
    {
        // Percent is used directly as the bar value, so it runs from 0 to 100. ProgressText rounds
        // it, so 42.6 shows "43%".
        Progress = report.Percent;
        ProgressText = $"{report.Percent:0}%";
        // An unknown estimate shows as 0:00. Minutes are not capped at 59, so 3725 seconds show
        // "62:05".
        var left = report.EstimatedRemaining ?? TimeSpan.Zero;
        DetailLine = string.Format(Text("Progress"), report.CurrentFile, SizeOf(report.BytesPerSecond),
            $"{(int)left.TotalMinutes}:{left.Seconds:00}");
    });

    /// <summary>Runs one command under the shared busy state; a failure ends in its status.</summary>
    private async Task RunAsync(Func<Task> work, string failure = "Failed")
    {
        // Every command goes through here, which is what keeps them mutually exclusive through
        // IsBusy.
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception error)
        {
            // The exception message becomes the detail line under the localized failure key.
            Status(failure, detail: error.Message);
        }
        finally
        {
            // The finally block frees the commands again even when the work throws.
            IsBusy = false;
        }
    }

    private void SaveLanguage()
    {
        // The choice is persisted before the row is hidden, so a reopened window starts in this
        // language with the row hidden.
        _settings.Language = SelectedLanguage;
        _settings.Save();
        ShowLanguageButtons = false;
    }

    private void Status(string key, object? argument = null, string detail = "")
    {
        _status = key;
        _statusArgument = argument;
        DetailLine = detail;
        // _status is a plain field, so the two dependent properties have to be raised by hand.
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(StatusFlowDirection));
    }

    /// <summary>
    /// 1 &lt;&lt; 20 is 1048576. So 1572864 bytes per second reads "1.5 MB", 512000 reads "500 KB",
    /// and 500 rounds to "0 KB".
    /// </summary>
    private static string SizeOf(double bytes) =>
        bytes >= 1 << 20 ? $"{bytes / (1 << 20):0.0} MB" : $"{bytes / 1024:0} KB";

    /// <summary>
    /// The column is the language's index in Languages, which matches the order of every row in
    /// Texts.
    /// </summary>
    private string Text(string key) => Texts[key][Array.IndexOf(Languages, SelectedLanguage)];

    /// <summary>
    /// Any character in the Arabic block from U+0600 to U+06FF makes the whole line right to left.
    /// A line with only a Latin path stays left to right.
    /// </summary>
    private static FlowDirection FlowOf(string line) =>
        line.Any(character => character is >= '\u0600' and <= '\u06FF')
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
}
