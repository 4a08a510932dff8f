using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Markup;

namespace IxbeRia.Services;

/// <summary>
/// Singleton so that every binding created by TrExtension observes the same instance and its Item[]
/// notifications.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    public static LocalizationService Instance { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _fallbackFr = new();
    public string CurrentLanguage { get; private set; } = "fr";

    private LocalizationService() { }

    // Indexeur : le Binding WPF demande [clé] et reçoit le texte dans la
    // langue active, à défaut en français, à défaut la clé elle-même.
    public string this[string key] =>
        _current.TryGetValue(key, out var v) ? v :
        _fallbackFr.TryGetValue(key, out var f) ? f : key;

    public static string T(string key) => Instance[key];

    public static void SetLanguage(string code)
    {
        // Null or blank codes fall back to "fr"; codes are lower-cased so "FR" and "fr" pick the
        // same file.
        code = string.IsNullOrWhiteSpace(code) ? "fr" : code.Trim().ToLowerInvariant();
        // The French table is loaded once and kept as the fallback for keys missing from any other
        // language.
        if (Instance._fallbackFr.Count == 0)
            Instance._fallbackFr = Load("fr");
        // For French the fallback dictionary is reused instead of reading fr.json a second time.
        Instance._current = code == "fr" ? Instance._fallbackFr : Load(code);
        Instance.CurrentLanguage = code;
        // "Item[]" : rafraîchit tous les bindings sur l'indexeur.
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
    }

    private static Dictionary<string, string> Load(string code)
    {
        try
        {
            var path = Path.Combine(AppPaths.LangDir, code + ".json");
            // A missing or unreadable language file yields an empty table, so every lookup falls
            // through to French, then to the key itself.
            if (!File.Exists(path)) return new();
            using var fs = File.OpenRead(path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(fs) ?? new();
        }
        catch { return new(); }
    }
}

// {l:Tr Key} → la traduction de la clé, actualisée au changement de
// langue grâce au PropertyChanged de l'indexeur (Item[]).
[MarkupExtensionReturnType(typeof(object))]
public class TrExtension : MarkupExtension
{
    [ConstructorArgument("Key")]
    public string Key { get; set; } = string.Empty;

    public TrExtension() { }
    public TrExtension(string key) { Key = key; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binding path "[Key]" targets the indexer, which is what the Item[] notification
        // refreshes.
        var b = new Binding("[" + Key + "]")
        {
            Source = LocalizationService.Instance,
            Mode   = BindingMode.OneWay
        };
        return b.ProvideValue(serviceProvider);
    }
}
