using System.Diagnostics;

namespace IxbeRia.Services;

/// <summary>
/// Lance un outil de programmation en ligne de commande (sflash, STM32_Programmer_CLI…)
/// sans fenêtre et remonte sa sortie ligne par ligne.
/// </summary>
public sealed class FirmwareCliRunner
{
    /// <summary>
    /// One call per line of standard output or standard error, raised on a thread-pool thread.
    /// </summary>
    public event Action<string>? Output;

    /// <summary>
    /// Returns the tool's exit code once it has ended and its output has been read to the end.
    /// A tool that cannot start throws; the caller logs the message.
    /// </summary>
    public async Task<int> RunAsync(string exe, string args, string workingDirectory)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }
        };
        // Data null marks the end of a stream, not a line.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Output?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Output?.Invoke(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // WaitForExitAsync also waits for both redirected streams to be drained.
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    /// <summary>
    /// Puts value in place of placeholder. A value holding a space is quoted, unless the
    /// template already quotes the placeholder: "-w {BIN}" with C:\My fw\a.bin gives
    /// -w "C:\My fw\a.bin".
    /// </summary>
    public static string ReplacePlaceholder(string template, string placeholder, string value)
    {
        string bare = value.Contains(' ') ? "\"" + value + "\"" : value;
        // Les occurrences déjà entre guillemets d'abord, pour ne pas doubler les guillemets.
        return template
            .Replace("\"" + placeholder + "\"", "\"" + value + "\"")
            .Replace(placeholder, bare);
    }
}
