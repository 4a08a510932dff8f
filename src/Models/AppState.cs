using System.Globalization;
using System.Reflection;
using IxbeRia.Services;

namespace IxbeRia.Models;

/// <summary>
/// Réglages partagés par toutes les fenêtres, conservés dans dmct_cfg.xml
/// (un élément par propriété).
/// </summary>
public sealed class AppState
{
    public string RemoteAddress { get; set; } = "01";
    public bool UsePacketFlag { get; set; }
    public int PacketSize { get; set; } = 64;
    /// <summary>Pause entre deux paquets, en ms.</summary>
    public int PacketDelay { get; set; } = 10;
    public string Osc1Reg { get; set; } = "";
    public string Osc2Reg { get; set; } = "";
    public string OscTReg { get; set; } = "";
    public string ScriptOpenPath { get; set; } = "";
    public string FirmwarePath { get; set; } = "";
    /// <summary>Dossier où la mise à jour TI copie localcopy.bin et lance sflash.</summary>
    public string LocalPath { get; set; } = AppPaths.TempDir;

    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public int SearchDelayMs { get; set; } = 300;
    public bool AllowBluetooth { get; set; }
    public string Theme { get; set; } = "light";
    public string Language { get; set; } = "fr";
    public string UiScale { get; set; } = "large";
    public bool IgnoreWindowsScaling { get; set; }

    static IEnumerable<PropertyInfo> Settings => typeof(AppState).GetProperties();

    /// <summary>
    /// Reads every setting; a missing or unparsable value keeps its default. Names no WPF type, so
    /// it also runs where WPF does not.
    /// </summary>
    public static AppState Load(string xmlPath)
    {
        var cfg = new ConfigService(xmlPath);
        var state = new AppState();
        foreach (var p in Settings)
        {
            string text = cfg.ReadOne(p.Name, "");
            if (text.Length == 0) continue;
            if (p.PropertyType == typeof(string)) p.SetValue(state, text);
            else if (p.PropertyType == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) p.SetValue(state, i);
            else if (p.PropertyType == typeof(bool) && bool.TryParse(text, out bool b)) p.SetValue(state, b);
        }
        return state;
    }

    public void Save(string xmlPath)
    {
        var cfg = new ConfigService(xmlPath);
        foreach (var p in Settings)
            cfg.WriteOne(p.Name, Convert.ToString(p.GetValue(this), CultureInfo.InvariantCulture) ?? "");
    }
}
