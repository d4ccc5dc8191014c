/*
 * Copies fonts embedded in the launcher assembly into the per-user fonts folder, records each one
 * under the current user's font registry key, loads it into the session, and then broadcasts a
 * font-change notice. InstallBundledFontsAsync drives the work: for each BundledFiles entry,
 * ExtractAsync writes the file, then Register records its mapping through IFontRegistry and
 * AddFontResource loads it. Entries with no registry name are only extracted. Register works
 * through the IFontRegistry interface, so it can run against an in-memory table; UserFontRegistry
 * is the registry-backed version and does nothing off Windows.
 */
using System.Reflection;

namespace TelveVan.Services;

public sealed class FontInstaller
{
    /// <summary>
    /// Each entry gives an embedded resource name, the file name on disk and the registry value
    /// name. A null registry name means the file is copied but never registered.
    /// FormerRegistryNames lists value names that earlier mappings used for the same file.
    /// </summary>
    internal static readonly IReadOnlyList<BundledFile> BundledFiles =
    [
        new("TelveVan.Assets.Lorladex.ttf", "Lorladex.ttf", "WitchCraft (TrueType)",
            FormerRegistryNames: ["Lorladex (TrueType)"]),
        new("TelveVan.Assets.ARIALUNI.TTF", "ARIALUNI.TTF", "Arial Unicode MS (TrueType)"),
        new("TelveVan.Fonts.NotoNaskhArabic-Regular.ttf", "NotoNaskhArabic-Regular.ttf", "Noto Naskh Arabic (TrueType)"),
        new("TelveVan.Fonts.NotoNaskhArabic-Bold.ttf", "NotoNaskhArabic-Bold.ttf", "Noto Naskh Arabic Bold (TrueType)"),
        new("TelveVan.Fonts.NotoNaskhArabic-OFL.txt", "NotoNaskhArabic-OFL.txt", null)
    ];

    internal sealed record BundledFile(
        string ResourceName,
        string FileName,
        string? RegistryName,
        string[]? FormerRegistryNames = null);

    // Record a file's font mapping, and retire the exact mapping an older build wrote, but never
    // another program's (local seam for table tests).
    internal static void Register(IFontRegistry registry, BundledFile file, string targetPath)
    {
        // Non-font entries, such as the licence text, have no mapping to record.
        if (file.RegistryName is null)
            return;

        registry.SetValue(file.RegistryName, targetPath);
        foreach (var former in file.FormerRegistryNames ?? [])
        {
            // Example: if the former value holds the same path with different letter case or a
            // trailing space, the trimmed, case-insensitive comparison matches and the value is
            // deleted. If it points anywhere else, or is missing (null), it is kept.
            if (string.Equals(registry.GetValue(former)?.Trim(), targetPath, StringComparison.OrdinalIgnoreCase))
                registry.DeleteValue(former);
        }
    }

    internal interface IFontRegistry
    {
        string? GetValue(string name);
        void SetValue(string name, string path);
        void DeleteValue(string name);
    }

    private sealed class UserFontRegistry(Microsoft.Win32.RegistryKey key) : IFontRegistry
    {
        /// <summary>
        /// Returns null for non-string values and off Windows, so Register treats those names as
        /// not matching.
        /// </summary>
        public string? GetValue(string name) => OperatingSystem.IsWindows() ? key.GetValue(name) as string : null;

        public void SetValue(string name, string path)
        {
            if (OperatingSystem.IsWindows())
                key.SetValue(name, path, Microsoft.Win32.RegistryValueKind.String);
        }

        public void DeleteValue(string name)
        {
            // Passing false makes deleting an absent value a no-op instead of an exception.
            if (OperatingSystem.IsWindows())
                key.DeleteValue(name, false);
        }
    }

    public async Task InstallBundledFontsAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Font installation is only supported on Windows.");

        // The per-user fonts folder under LocalApplicationData, so no machine-wide write access is
        // needed.
        var fontDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(fontDirectory);

        // CreateSubKey opens the key if it exists and creates it otherwise.
        var fontsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                           @"Software\Microsoft\Windows NT\CurrentVersion\Fonts")
                       ?? throw new InvalidOperationException("Could not open the user font registry key.");
        try
        {
            var registry = new UserFontRegistry(fontsKey);
            foreach (var file in BundledFiles)
            {
                var targetPath = Path.Combine(fontDirectory, file.FileName);
                // Extraction completes before registration, so a mapping is only written once its
                // file is on disk.
                await ExtractAsync(file, targetPath, cancellationToken);
                if (file.RegistryName is not null)
                {
                    Register(registry, file, targetPath);
                    AddFontResource(targetPath); // makes the game notice the newly installed face
                }
            }

            // A single broadcast after all files are in place tells running windows that the font
            // set changed.
            SendMessage(HwndBroadcast, WmFontChange, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            fontsKey.Dispose();
        }
    }

    private static async Task ExtractAsync(BundledFile file, string targetPath, CancellationToken cancellationToken)
    {
        var assembly = Assembly.GetExecutingAssembly();
        await using var input = assembly.GetManifestResourceStream(file.ResourceName)
                                ?? throw new InvalidOperationException(
                                    $"The embedded font was not found in the launcher: {file.FileName}");

        // Equal length means the file was already extracted by this or an earlier build.
        if (File.Exists(targetPath) && new FileInfo(targetPath).Length == input.Length)
            return;

        // The copy goes to a side file first and is moved over the target only when complete, so a
        // cancelled or failed copy never replaces the target with a partial file.
        var temporaryPath = targetPath + ".tmp";
        await using (var output = File.Create(temporaryPath))
            await input.CopyToAsync(output, cancellationToken);

        // Overwrite replaces an existing target whose length differs from the embedded resource.
        File.Move(temporaryPath, targetPath, overwrite: true);
    }

    private const int HwndBroadcast = 0xffff;
    private const int WmFontChange = 0x001d;

    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "AddFontResourceW",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern int AddFontResource(string lpFileName);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
}
