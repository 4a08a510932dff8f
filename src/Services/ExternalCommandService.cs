/*
 * Passes a file path from a second launch of the program to the instance already running, over a
 * named pipe. The pipe name comes from the user name, so each account gets its own pipe. ParseSend
 * pulls the path from the command line, and TrySendToRunningInstance writes it as one send line.
 * StartListening, in the running instance, reads one line per connection and hands the path to a
 * callback on the UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace IxbeRia.Services;

/// <summary>
/// Commandes reçues d'une autre instance de IxbeRia :
///     IxbeRia.exe --send &lt;chemin_du_fichier&gt;
/// Une seconde instance transmet un simple chemin local et peut quitter aussitôt ;
/// l'instance déjà lancée reçoit ce chemin.
/// </summary>
public static class ExternalCommandService
{
    /// <summary>
    /// Characters other than letters and digits become underscores, so user a.b gives IxbeRia_a_b.
    /// </summary>
    static readonly string PipeName = "IxbeRia_" + Sanitize(Environment.UserName);

    public static string? PendingSendPath { get; set; }

    public static string? ParseSend(string[] args)
    {
        // The loop stops one before the end, so a trailing --send with no value gives null.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--send", StringComparison.OrdinalIgnoreCase))
                return args[i + 1].Trim().Trim('"');
        }
        return null;
    }

    public static bool TrySendToRunningInstance(string path)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // With no listener, Connect throws after 800 ms and the method returns false.
            client.Connect(timeout: 800);
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.WriteLine("send\t" + path);
            writer.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void StartListening(Action<string> onSend)
    {
        // The dispatcher is captured before the background loop starts, and each received path is
        // later queued to it.
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                NamedPipeServerStream server;
                try
                {
                    // Only one server instance may exist, so a new one is made after each
                    // connection is disposed. Creation fails while another process holds the name,
                    // and that ends the loop.
                    server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                }
                catch
                {
                    // Un tube déjà tenu par une autre instance : écoute inutile.
                    break;
                }

                try
                {
                    using (server)
                    {
                        await server.WaitForConnectionAsync().ConfigureAwait(false);
                        using var reader = new StreamReader(server, Encoding.UTF8);
                        string? line = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (line is not null && line.StartsWith("send\t", StringComparison.Ordinal))
                        {
                            // Substring(5) drops the five characters of the send prefix and its
                            // tab.
                            string path = line.Substring(5);
                            dispatcher.BeginInvoke(
                                new Action(() => onSend(path)),
                                System.Windows.Threading.DispatcherPriority.Normal);
                        }
                    }
                }
                catch
                {
                    // Une tentative de connexion avortée ne met pas fin à l'écoute.
                }
            }
        });
    }

    static string Sanitize(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        return sb.ToString();
    }
}
