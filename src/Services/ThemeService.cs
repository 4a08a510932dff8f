/*
 * Switches the application between light and dark looks by replacing the Theme and Icons resource
 * dictionaries. Only "dark" (case-insensitive) selects dark; anything else means light. The result
 * is stored in Current and Changed is raised.
 */
using System.Windows;

namespace IxbeRia.Services;

public static class ThemeService
{
    public static event Action? Changed;

    public static void Apply(string theme)
    {
        bool dark = string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase);
        string variant = dark ? "Dark" : "Light";
        Swap("Theme", variant);
        Swap("Icons", variant);
        Current = dark ? "dark" : "light";
        Changed?.Invoke();
    }

    static void Swap(string kind, string variant)
    {
        var uri = new Uri($"pack://application:,,,/Resources/{kind}.{variant}.xaml", UriKind.Absolute);
        var dict = new ResourceDictionary { Source = uri };
        var merged = Application.Current.Resources.MergedDictionaries;
        for (int i = 0; i < merged.Count; i++)
        {
            string? src = merged[i].Source?.OriginalString;
            // The matching dictionary is replaced at its own index, so its place in the lookup
            // order stays the same.
            if (src?.Contains(kind + ".Light.xaml", StringComparison.OrdinalIgnoreCase) == true
                || src?.Contains(kind + ".Dark.xaml", StringComparison.OrdinalIgnoreCase) == true)
            { merged[i] = dict; return; }   // l'ordre dans App.xaml est préservé
        }
        // At the front, every later merged dictionary takes precedence over it.
        merged.Insert(0, dict);             // fallback défensif
    }
    public static string Current { get; private set; } = "light";
}
