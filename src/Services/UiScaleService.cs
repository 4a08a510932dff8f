using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;

namespace IxbeRia.Services;

/// <summary>
/// Taille d'objets ergonomique.
///
/// Mode « large » (100 %) ou « compact » (75 %), appliqué par WPF
/// (LayoutTransform sur le contenu de chaque fenêtre attachée), avec en
/// option la compensation de la mise à l'échelle DPI de Windows.
/// </summary>
public static class UiScaleService
{
    public const double CompactScale = 0.75;

    /// «large» ou «compact».
    public static string Mode { get; private set; } = "large";
    /// Compense la mise à l'échelle de Windows (division par l'échelle DPI).
    public static bool IgnoreWindowsScaling { get; private set; }

    /// Réglage initial, avant Attach.
    public static void Configure(string mode, bool ignoreWindowsScaling)
    {
        // Any value other than "compact" (case-insensitive) means "large", including null.
        Mode = string.Equals(mode, "compact", StringComparison.OrdinalIgnoreCase) ? "compact" : "large";
        IgnoreWindowsScaling = ignoreWindowsScaling;
    }

    /// Changement en cours d'exécution (menu, ou réglage qui change).
    public static void Set(string? mode = null, bool? ignoreWindowsScaling = null)
    {
        if (mode != null) Mode = string.Equals(mode, "compact", StringComparison.OrdinalIgnoreCase) ? "compact" : "large";
        if (ignoreWindowsScaling != null) IgnoreWindowsScaling = ignoreWindowsScaling.Value;
        // ToArray so a window closing during Apply cannot alter the list being iterated.
        foreach (var e in Entries.ToArray()) Apply(e, false);
    }

    // Remet la fenêtre à ses dimensions de base, à l'échelle courante.
    public static void ResetSize(Window w)
    {
        var e = Entries.Find(x => x.Win == w);
        if (e == null) return;
        double eff = Effective(w);
        if (!double.IsNaN(e.BaseWidth)) w.Width = e.BaseWidth * eff;
        if (!double.IsNaN(e.BaseHeight)) w.Height = e.BaseHeight * eff;
    }

    public static void Attach(Window w)
    {
        var e = new Entry
        {
            Win = w, BaseWidth = w.Width, BaseHeight = w.Height,
            BaseMinWidth = w.MinWidth, BaseMinHeight = w.MinHeight,
            BaseCaption = WindowChrome.GetWindowChrome(w)?.CaptionHeight ?? 0
        };
        Entries.Add(e);
        // The entry is removed on Closed so closed windows are not kept alive or rescaled.
        w.Closed += (_, _) => Entries.Remove(e);
        // Without IgnoreWindowsScaling, Windows DPI scaling applies unmodified and no rescale is
        // needed.
        w.DpiChanged += (_, _) => { if (IgnoreWindowsScaling) Apply(e, false); };
        Apply(e, true);
    }

    static double WindowsScale(Window w)
    {
        try
        {
            var dpi = VisualTreeHelper.GetDpi(w);
            // Floor of 0.5 bounds the division in Effective, at most doubling the target.
            return Math.Max(0.5, dpi.DpiScaleX);
        }
        catch { return 1.0; }
    }

    static double Effective(Window w)
    {
        double target = Mode == "compact" ? CompactScale : 1.0;
        // Mode « ignorer windows » : on divise par l'échelle DPI de Windows
        // pour annuler son agrandissement.
        if (IgnoreWindowsScaling) target /= WindowsScale(w);
        // Values within 0.005 of 1 snap to exactly 1 so the identity branch below is used, e.g.
        // 0.75 / 0.75 at 75 % DPI.
        return Math.Abs(target - 1.0) < 0.005 ? 1.0 : target;
    }

    static void Apply(Entry e, bool first)
    {
        var w = e.Win;
        double eff = Effective(w);
        // Relative to the last applied factor: going from 0.75 to 1.0 gives ratio 1.333, restoring
        // the current size rather than the base size.
        double ratio = eff / e.Applied;
        if (first)
        {
            // Première application : dimensions de base mises à l'échelle.
            if (!double.IsNaN(e.BaseWidth)) w.Width = e.BaseWidth * eff;
            if (!double.IsNaN(e.BaseHeight)) w.Height = e.BaseHeight * eff;
        }
        else if (w.WindowState == WindowState.Normal && Math.Abs(ratio - 1.0) > 1e-6)
        {
            // Changement d'échelle : taille actuelle ajustée proportionnellement.
            double cw = w.IsLoaded ? w.ActualWidth : w.Width;
            double ch = w.IsLoaded ? w.ActualHeight : w.Height;
            if (cw > 0) w.Width = cw * ratio;
            if (ch > 0) w.Height = ch * ratio;
        }
        // Minimums always come from the base values, so repeated changes do not accumulate
        // rounding.
        w.MinWidth = e.BaseMinWidth * eff;
        w.MinHeight = e.BaseMinHeight * eff;
        var chr = WindowChrome.GetWindowChrome(w);
        if (chr != null && e.BaseCaption > 0) chr.CaptionHeight = e.BaseCaption * eff;

        // Contenu mis à l'échelle par LayoutTransform ; hors 100 %, le
        // formatage du texte est fixé à « Ideal ».
        var content = w.Content as FrameworkElement;
        if (content != null)
        {
            // Exact equality is reliable because Effective returns the literal 1.0 near unity.
            content.LayoutTransform = eff == 1.0 ? Transform.Identity : new ScaleTransform(eff, eff);
            if (eff == 1.0)
                content.ClearValue(TextOptions.TextFormattingModeProperty);
            else
                TextOptions.SetTextFormattingMode(content, TextFormattingMode.Ideal);
        }
        // Stored even when the size was not changed, so the next ratio uses the scale now shown by
        // the content.
        e.Applied = eff;
    }

    sealed class Entry
    {
        public Window Win = null!;
        public double BaseWidth, BaseHeight, BaseMinWidth, BaseMinHeight, BaseCaption;
        public double Applied = 1.0;
    }
    static readonly List<Entry> Entries = new();
}
