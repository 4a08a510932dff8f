using System;
using System.IO;

namespace IxbeRia.Services;

/// <summary>
/// Emplacements des données relatives à l'exécutable.
/// Un portable déplacé ou renommé retrouve ainsi ses langues, scripts d'exemple et
/// outils sans qu'il reste une seule référence au dossier d'origine.
/// </summary>
public static class AppPaths
{
    public static string Base => AppContext.BaseDirectory;

    /// <summary>Documents techniques livrés avec l'application.</summary>
    public static string DocDir => Path.Combine(Base, "doc");

    /// <summary>Fichiers de langue.</summary>
    public static string LangDir => Path.Combine(Base, "Lang");

    /// <summary>Racine des outils externes.</summary>
    public static string ToolsDir => Path.Combine(Base, "tools");

    /// <summary>Racine des exemples utilisateur.</summary>
    public static string ExamplesDir => Path.Combine(Base, "examples");

    public static string BasicExamplesDir => Path.Combine(ExamplesDir, "basic");

    /// <summary>Scripts texte simples. Accepte l'ancienne installation portable dans scr/.</summary>
    public static string ScriptsDir
    {
        get
        {
            var bundled = Path.Combine(ExamplesDir, "script");
            var legacy = Path.Combine(Base, "scr");
            // The bundled folder wins whenever it exists. The old scr folder is used only when it
            // exists and the bundled one does not; if neither exists, the bundled path is returned
            // anyway.
            if (Directory.Exists(bundled) || !Directory.Exists(legacy))
                return bundled;
            return legacy;
        }
    }

    /// <summary>
    /// Dossier de configuration (dmct_cfg.xml) : config\ à côté de l'exécutable,
    /// créé au premier accès.
    /// Repli : le dossier de l'exécutable lui-même.
    /// </summary>
    public static string ConfigDir => _configDir.Value;
    /// <summary>
    /// Lazy runs the create-and-migrate step once, on first access, and caches the result for the
    /// process.
    /// </summary>
    static readonly Lazy<string> _configDir = new(PrepareConfigDir);

    /// <summary>Fichiers de configuration qui vivaient auprès de l'exécutable.</summary>
    static readonly string[] MigratedFiles = { "dmct_cfg.xml", "dmct_history.txt" };

    static string PrepareConfigDir()
    {
        var dir = Path.Combine(Base, "config");
        try
        {
            Directory.CreateDirectory(dir);
            // Récupération des fichiers de l'ancien emplacement. Ne réécrase rien.
            foreach (var name in MigratedFiles)
            {
                var old = Path.Combine(Base, name);
                var target = Path.Combine(dir, name);
                // A file is moved only when the new location has no copy, so existing config is
                // never overwritten. Any failure, such as a read-only install folder, makes the
                // whole step fall back to the executable folder.
                if (File.Exists(old) && !File.Exists(target))
                    File.Move(old, target);
            }
        }
        catch { return Base; }
        return dir;
    }

    public static string TempDir
    {
        get
        {
            var dir = Path.Combine(Path.GetTempPath(), "IxbeRia");
            // When the subfolder cannot be created, the shared system temp folder is used instead.
            try { Directory.CreateDirectory(dir); }
            catch { return Path.GetTempPath(); }
            return dir;
        }
    }

    /// <summary>
    /// Looks in tools\ first, then at the same relative path beside the executable. When neither
    /// exists it returns the tools\ path, so callers can report that path as missing.
    /// </summary>
    public static string Tool(params string[] relative)
    {
        var rel = Path.Combine(relative);
        var external = Path.Combine(ToolsDir, rel);
        if (File.Exists(external) || Directory.Exists(external))
            return external;

        var legacy = Path.Combine(Base, rel);
        return File.Exists(legacy) || Directory.Exists(legacy) ? legacy : external;
    }
}
