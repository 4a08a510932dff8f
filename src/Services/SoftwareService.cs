/*
 * Sends a text file to the remote device over SerialService and reads one back from it. An upload
 * sends the address plus "ul", waits, streams the content in packets or in about twenty chunks,
 * then ends with the 0x1C separator. ComBusy is held for the whole upload, so ordinary SendString
 * calls from elsewhere stay silent meanwhile. A read sends "pr" and arms a 60 s timeout. The
 * caller must route DataReceived into Feed, which raises ReadCompleted once the framed text has
 * arrived; otherwise the timeout raises ReadFailed.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Threading;
using IxbeRia.Models;

namespace IxbeRia.Services;

/// <summary>
/// Protocole mise a jour/lecture logiciel (CR dans les trames de controle,
/// separateur 0x1C en fin d'envoi).
/// </summary>
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable")]
public sealed class SoftwareService
{
    const char VT = '\v', LF = '\n', CR = '\r', FS = (char)0x1C;

    readonly SerialService _serial;
    readonly AppState _state;

    public SoftwareService(SerialService serial, AppState state)
    {
        _serial = serial; _state = state;
        // The tick fires only once and reports a failure only if a read is still pending.
        _readTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _readTimeout.Tick += (_, _) => { _readTimeout.Stop(); if (_reading) { _reading = false; ReadFailed?.Invoke(); } };
    }

    // ---- upload ----
    public event Action<int>? UploadProgress;        // 0..100

    public async Task<bool> UploadAsync(string filePath)
    {
        if (!_serial.IsOpen || _serial.ExternallyLocked) return false;
        var info = new FileInfo(filePath);
        // Files of 129000 bytes or more are refused before anything is sent.
        if (info.Length >= MaxUploadSize) return false;
        string content;
        try { content = File.ReadAllText(filePath); } catch { return false; }

        // The finally block resets ComBusy even if sending throws.
        _serial.ComBusy = 1;
        try
        {
            // SendStringForce bypasses the ComBusy guard that this method has just set.
            _serial.SendStringForce(_state.RemoteAddress + "ul\r\n");   // "01ul"
            // The device gets 2 s after the command before the content starts.
            await Task.Delay(2000);
            UploadProgress?.Invoke(0);

            if (_state.UsePacketFlag) await SendPacketized(content);
            else SendChunked(content);

            // WriteRaw ignores ComBusy but still writes nothing while the link is externally
            // locked.
            _serial.WriteRaw(FS.ToString());     // séparateur de fichier
            UploadProgress?.Invoke(100);
            return true;
        }
        finally { _serial.ComBusy = 0; }
    }

    void SendChunked(string content)
    {
        int size = content.Length;
        if (size > 20)
        {
            // Example with 1005 chars: chunk is 50, the first send covers 0–49, the loop covers
            // 50–949, and the last send takes the remaining 55 chars from 950, including the
            // remainder of the division. Progress goes 5, 10 … 90, then 95.
            int chunk = size / 20;
            _serial.SendStringForce(content.Substring(0, chunk));
            for (int i = 1; i <= 18; i++)
            {
                UploadProgress?.Invoke(i * 5);
                _serial.SendStringForce(content.Substring(i * chunk, chunk));
            }
            UploadProgress?.Invoke(95);
            _serial.SendStringForce(content.Substring(19 * chunk));
        }
        else _serial.SendStringForce(content);
    }

    async Task SendPacketized(string content)
    {
        int size = content.Length; int idx = 0;
        while (idx < size)
        {
            var pkt = new System.Text.StringBuilder();
            // Each packet takes up to PacketSize characters. The last one may be shorter.
            for (int k = 0; k < _state.PacketSize && idx < size; k++) { pkt.Append(content[idx]); idx++; }
            _serial.SendStringForce(pkt.ToString());
            // With 250 chars and PacketSize 100, progress reports 40, 80, then 100.
            UploadProgress?.Invoke(size == 0 ? 100 : 100 * idx / size);
            // The delay is used only between packets and lasts at least 1 ms.
            if (idx < size) await Task.Delay(Math.Max(1, _state.PacketDelay));
        }
    }

    // ---- taille maximale d'un envoi ----
    const long MaxUploadSize = 129 * 1000;

    // ---- lecture ----
    public event Action<string>? ReadCompleted;      // contenu normalisé
    public event Action? ReadFailed;

    readonly System.Text.StringBuilder _rxBuf = new();
    bool _reading;
    readonly DispatcherTimer _readTimeout;

    public bool IsReading => _reading;

    public void StartRead()
    {
        if (!_serial.IsOpen) return;
        _rxBuf.Clear(); _reading = true;
        // SendString is silent while ComBusy is set. The read then stays armed, and only the
        // timeout ends it.
        _serial.SendString(_state.RemoteAddress + "pr\r");   // "01pr"
        // Stopping before starting restarts the full 60 s countdown.
        _readTimeout.Stop(); _readTimeout.Start();
    }

    /// <summary>À rediriger vers SerialService.DataReceived tant que IsReading.</summary>
    public void Feed(string? chunk)
    {
        if (!_reading) return;
        _rxBuf.Append(chunk);
        string s = _rxBuf.ToString();
        // Trace: buffer "xx\v\nABC\r\v\v" gives p=2 and q=8, so the cut is "\nABC\r\v". The LF is
        // stripped, the trailing two characters go, leaving "ABC", and a CR is appended, giving
        // "ABC\r".
        int p = s.IndexOf(VT);
        if (p < 0) return;                           // 1er VT pas encore recu
        string endVt = "" + VT + VT;
        int q = s.IndexOf(endVt, StringComparison.Ordinal);
        if (q < 0) return;                           // fin pas encore recue

        string f;
        try { f = s.Substring(p + 1, q - p); } catch { f = ""; }
        if (f.StartsWith(VT)) f = f[1..];
        if (f.StartsWith(LF)) f = f[1..];
        if (f.EndsWith(VT) && f.Length >= 2) f = f[..^2];
        if (f.EndsWith(VT) && f.Length >= 2) f = f[..^2];
        if (!f.Contains(CR)) f += CR;

        // The flag is cleared and the timer stopped before raising the event, so later chunks are
        // ignored and no ReadFailed follows.
        _reading = false; _readTimeout.Stop();
        ReadCompleted?.Invoke(f);
    }
}
