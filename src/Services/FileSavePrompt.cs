/*
 * Shows a save dialog, asks its own overwrite confirmation only when the chosen file is not the
 * current one, then hands the path to the caller's writeAction and returns it, or returns null
 * when nothing was written. Save skips the dialog whenever a current path exists.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace IxbeRia.Services;

/// <summary>
/// Boîtes « Enregistrer » / « Enregistrer sous ».
/// </summary>
public static class FileSavePrompt
{
    /// <summary>« Enregistrer sous… » avec confirmation de remplacement.</summary>
    public static string? SaveAs(Window owner, string currentPath, string filter, string defaultExt,
        Action<string> writeAction, string? suggestedFileName = null)
    {
        // The dialog's own overwrite prompt is off because the method asks for confirmation
        // itself, and skips it when the user re-saves over the current file.
        var dlg = new SaveFileDialog
        {
            Filter           = filter,
            DefaultExt       = defaultExt,
            FileName         = suggestedFileName ?? currentPath,
            OverwritePrompt  = false,
        };
        // If deriving the folder throws, the dialog simply opens in its default folder.
        try
        {
            string? dir = Path.GetDirectoryName(currentPath);
            if (!string.IsNullOrEmpty(dir)) dlg.InitialDirectory = dir;
        }
        catch { /* ignore */ }

        // Cancelling or closing the dialog returns null and nothing is written.
        if (dlg.ShowDialog(owner) != true) return null;

        // With no current path, any existing file needs confirmation. Otherwise only a different
        // file does.
        if (string.IsNullOrEmpty(currentPath) || !PathsEqual(dlg.FileName, currentPath))
        {
            if (File.Exists(dlg.FileName) &&
                MessageBox.Show(owner,
                    $"Le fichier « {Path.GetFileName(dlg.FileName)} » existe déjà. Le remplacer ?",
                    "Confirmer le remplacement",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return null;
        }

        // Exceptions thrown by writeAction are not caught here and reach the caller.
        writeAction(dlg.FileName);
        return dlg.FileName;
    }

    /// <summary>
    /// « Enregistrer » : écrase directement si le fichier a déjà un chemin,
    /// sinon bascule sur « Enregistrer sous… ».
    /// </summary>
    public static string? Save(Window owner, string currentPath, string filter, string defaultExt,
        Action<string> writeAction)
    {
        // A null or empty path means the document was never saved, so the dialog is shown.
        if (!string.IsNullOrEmpty(currentPath))
        {
            writeAction(currentPath);
            return currentPath;
        }
        return SaveAs(owner, currentPath, filter, defaultExt, writeAction);
    }

    private static bool PathsEqual(string a, string b)
    {
        // Full paths are compared ignoring case, so "C:\a\..\Doc.txt" equals "c:\doc.txt". If
        // normalisation throws, the raw strings are compared instead.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }
}
