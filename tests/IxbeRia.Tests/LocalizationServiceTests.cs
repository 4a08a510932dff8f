/*
 * Checks LocalizationService, whose static Instance and current language are shared by all tests,
 * and scans the source tree so every key the code asks for exists in both the French and English
 * files.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using IxbeRia.Services;
using Xunit;

namespace IxbeRia.Tests;

public class LocalizationServiceTests
{
    [Fact]
    public void SetLanguage_LoadsTheShippedFileAndFallsBackToFrench()
    {
        LocalizationService.SetLanguage("EN");
        Assert.Equal("en", LocalizationService.Instance.CurrentLanguage);
        Assert.Equal("Disconnected", LocalizationService.T("Main.Status.Disconnected"));

        // An unknown code falls back to French, and an unknown key comes back as the key itself.
        LocalizationService.SetLanguage("xx");
        Assert.Equal("Déconnecté", LocalizationService.T("Main.Status.Disconnected"));
        Assert.Equal("No.Such.Key", LocalizationService.T("No.Such.Key"));
    }

    [Fact]
    public void EveryKeyThatTheCodeUses_IsInBothLanguageFiles()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "IxbeRia.sln"))) dir = dir.Parent!;
        var src = Path.Combine(dir.FullName, "src");
        var used = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")))
        {
            // Matches keys in C# calls like T("A.B") and in XAML markup {l:Tr A.B}; a key needs at
            // least one dot, and only the group that matched is taken.
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"\bT\(""(\w+\.[\w.]+)""\)|\{l:Tr (\w+\.[\w.]+)\}"))
                used.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        }
        Assert.Contains("Common.Msg.NotConnected", used);

        foreach (var code in new[] { "fr", "en" })
        {
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Lang", code + ".json"));
            var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(json)!.Keys;
            Assert.Empty(used.Except(keys));
        }
    }
}
