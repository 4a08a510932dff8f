using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Media;

namespace IxbeRia.Services;

/// <summary>
/// Bootloader série « DM maison » : le PC attrape la carte pendant son reset avec un magic
/// number, fait effacer la flash, programme le firmware par pages de 512 octets avec checksum,
/// puis lance le nouveau firmware.
/// </summary>
public sealed class HomemadeFirmwareUpdater
{
    const byte Ack = 0x06, Nak = 0x15;
    const byte CmdErase = (byte)'E', CmdPage = (byte)'P', CmdGo = (byte)'G';
    const int PageSize = 512;
    const int CatchMs = 10_000, CatchSlotMs = 50, EraseMs = 10_000, PageMs = 2_000, PageTries = 3;
    static readonly byte[] Magic = { 0x5A, 0xA5, 0x3C, 0xC3 };

    readonly SerialService _serial;
    CancellationTokenSource? _cts;

    /// <summary>Raised on the transfer's thread; handlers marshal to the UI themselves.</summary>
    public event Action<string, Color>? Log;
    public event Action? Finished;
    public event Action? Failed;

    public HomemadeFirmwareUpdater(SerialService serial) => _serial = serial;

    /// <summary>
    /// Returns at once; the transfer runs on a background task and ends with Finished or Failed,
    /// or with neither after Abort.
    /// </summary>
    public void Start(byte[] image, string resetCommand)
    {
        // Liaison déjà tenue (Moniteur ou transfert en cours) : deux lecteurs se voleraient les octets.
        if (_serial.ExternallyLocked)
        {
            Log?.Invoke("Mise à jour firmware : ÉCHEC — liaison série déjà occupée\r\n", Colors.Red);
            Failed?.Invoke();
            return;
        }
        // Pris ici, sur le thread appelant, pour qu'un second Start voie la liaison occupée.
        _serial.ExternallyLocked = true;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => Run(image, resetCommand, cts.Token));
    }

    /// <summary>Stops the transfer at its next step or wait; raises neither Finished nor Failed.</summary>
    public void Abort() => _cts?.Cancel();

    void Run(byte[] image, string resetCommand, CancellationToken ct)
    {
        bool? ok = null;   // null : annulé
        try
        {
            int pages = (image.Length + PageSize - 1) / PageSize;
            Say($"Mise à jour firmware : démarrée ({image.Length} octets, {pages} pages)\r\n", Colors.Gray);

            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(resetCommand))
            {
                Write(Encoding.ASCII.GetBytes(resetCommand + "\r"));
                Say("Reset : " + resetCommand + "\r\n", Colors.Gray);
            }
            else Say("Mettez la carte sous tension maintenant\r\n", Colors.Black);

            Say("Magic number toutes les 50 ms (10 s max)…\r\n", Colors.Gray);
            var clock = Stopwatch.StartNew();
            do
            {
                if (clock.ElapsedMilliseconds >= CatchMs) throw new TimeoutException("le bootloader n'a pas répondu en 10 s");
                Write(Magic);
            } while (WaitReply(CatchSlotMs, ct) != Ack);
            Say("Bootloader détecté\r\n", Colors.Green);

            // Un ACK en retard pour un magic number répété ne doit pas passer pour celui de l'effacement.
            Drain();
            Say("Effacement de la flash (E)…\r\n", Colors.Gray);
            Write(new[] { CmdErase });
            if (WaitReply(EraseMs, ct) != Ack) throw new TimeoutException("effacement non acquitté en 10 s");
            Say("Flash effacée\r\n", Colors.Green);

            Say($"Programmation de {pages} pages de {PageSize} octets…\r\n", Colors.Gray);
            int lastTenth = 0;
            for (int page = 0; page < pages; page++)
            {
                SendPage(image, page, ct);
                int tenth = (page + 1) * 10 / pages;
                if (tenth > lastTenth)
                {
                    lastTenth = tenth;
                    Say($"Programmation : {tenth * 10} %\r\n", Colors.Gray);
                }
            }

            ct.ThrowIfCancellationRequested();
            Write(new[] { CmdGo });
            Say("Démarrage du nouveau firmware (G)\r\n", Colors.Gray);
            Say("Mise à jour firmware : terminée\r\n", Colors.Green);
            ok = true;
        }
        catch (OperationCanceledException)
        {
            Say("Mise à jour firmware : annulée\r\n", Colors.Red);
        }
        catch (Exception ex)
        {
            Say("Mise à jour firmware : ÉCHEC — " + ex.Message + "\r\n", Colors.Red);
            ok = false;
        }
        finally
        {
            _serial.ExternallyLocked = false;
        }
        // Après la libération de la liaison, pour que les abonnés la trouvent disponible.
        if (ok == true) Finished?.Invoke();
        else if (ok == false) Failed?.Invoke();
    }

    /// <summary>
    /// Frame: 'P', page number (2 bytes little-endian), 512 bytes padded with 0xFF, then the sum
    /// of those 512 bytes modulo 256. NAK or silence resends it, PageTries times at most.
    /// </summary>
    void SendPage(byte[] image, int page, CancellationToken ct)
    {
        var frame = new byte[1 + 2 + PageSize + 1];
        frame[0] = CmdPage;
        frame[1] = (byte)page;
        frame[2] = (byte)(page >> 8);
        var data = frame.AsSpan(3, PageSize);
        data.Fill(0xFF);
        int offset = page * PageSize;
        image.AsSpan(offset, Math.Min(PageSize, image.Length - offset)).CopyTo(data);
        byte sum = 0;
        foreach (byte b in data) sum += b;
        frame[^1] = sum;

        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            Drain();   // un vieil octet ne doit pas être pris pour la réponse
            Write(frame);
            int reply = WaitReply(PageMs, ct);
            if (reply == Ack) return;
            string why = reply == Nak ? "NAK" : "pas de réponse";
            if (attempt == PageTries) throw new IOException($"page {page} : {why} après {PageTries} essais");
            Say($"Page {page} : {why}, nouvel essai\r\n", Colors.Red);
        }
    }

    /// <summary>
    /// Returns ACK or NAK, or -1 after timeoutMs; other bytes are skipped. Throws as soon as Abort
    /// is called.
    /// </summary>
    int WaitReply(int timeoutMs, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            int b = _serial.ReadByteRaw();
            if (b == Ack || b == Nak) return b;
            // WaitOne rend la main dès l'Abort, contrairement à Thread.Sleep.
            if (b < 0) ct.WaitHandle.WaitOne(2);
            ct.ThrowIfCancellationRequested();
        }
        return -1;
    }

    void Drain() { while (_serial.ReadByteRaw() >= 0) { } }

    void Write(byte[] data) => _serial.WriteBytes(data, 0, data.Length);

    void Say(string text, Color color) => Log?.Invoke(text, color);
}
