/*
 * Checks FontInstaller.Register against an in-memory registry. The test registers the first
 * bundled font over an entry that already exists, then registers the last bundled file. An old
 * entry whose path differs only by padding and letter case is removed, while one for another
 * folder is kept.
 */
using TelveVan.Services;

namespace WitchCraft.Tests;

public class FontInstallerTests
{
    [Theory]
    [InlineData(" C:\\USERS\\ME\\Fonts\\Lorladex.ttf ", null)]
    [InlineData("C:\\Other\\Lorladex.ttf", "C:\\Other\\Lorladex.ttf")]
    public void RegisterRetiresOnlyTheFormerMappingOfTheSameFile(string former, string? left)
    {
        var registry = new MemoryRegistry { ["Lorladex (TrueType)"] = former };
        var target = "C:\\Users\\me\\Fonts\\Lorladex.ttf";

        FontInstaller.Register(registry, FontInstaller.BundledFiles[0], target);
        // The expected count shows that registering the last bundled file, a text file, adds no
        // registry entry.
        FontInstaller.Register(registry, FontInstaller.BundledFiles[^1], "C:\\Users\\me\\Fonts\\OFL.txt");

        Assert.Equal(target, registry.GetValue("WitchCraft (TrueType)"));
        Assert.Equal(left, registry.GetValue("Lorladex (TrueType)"));
        Assert.Equal(left is null ? 1 : 2, registry.Count);
    }

    /// <summary>
    /// A dictionary standing in for the registry, with missing names read as null.
    /// </summary>
    private sealed class MemoryRegistry : Dictionary<string, string>, FontInstaller.IFontRegistry
    {
        public string? GetValue(string name) => TryGetValue(name, out var path) ? path : null;
        public void SetValue(string name, string path) => this[name] = path;
        public void DeleteValue(string name) => Remove(name);
    }
}
