using System.Globalization;
using System.Text;
using System.Windows.Threading;
using IxbeRia.Models;

namespace IxbeRia.Services;

/// <summary>
/// Table des registres : liste complète (vl) et lecture/écriture d'un registre (va).
/// Les événements partent du thread UI, comme SerialService.DataReceived.
/// </summary>
public sealed class RegisterService : IDisposable
{
    const char VT = '\v';
    internal static readonly char[] LineEnds = { '\r', '\n' };
    internal static readonly char[] Blanks = { ' ', '\t' };
    internal const StringSplitOptions Clean = StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries;
    static readonly TimeSpan ValueTimeout = TimeSpan.FromSeconds(2);

    readonly SerialService _serial;
    readonly AppState _state;
    readonly DispatcherTimer _readTimeout;
    readonly StringBuilder _frameBuf = new();
    readonly StringBuilder _lineBuf = new();
    /// <summary>Noms en attente d'une ligne « name = value », chacun avec son délai de 2 s.</summary>
    readonly Dictionary<string, DispatcherTimer> _pending = new(StringComparer.OrdinalIgnoreCase);
    bool _reading;

    public event Action<List<RegisterEntry>>? RegistersReady;
    public event Action? Failed;
    public event Action<string, string>? ValueUpdated;
    public event Action<string>? ValueUpdateFailed;

    public bool IsReading => _reading;

    public RegisterService(SerialService serial, AppState state)
    {
        _serial = serial; _state = state;
        _readTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _readTimeout.Tick += (_, _) => { bool failed = _reading; EndRead(); if (failed) Failed?.Invoke(); };
        _serial.DataReceived += OnDataReceived;
    }

    public void Dispose()
    {
        _serial.DataReceived -= OnDataReceived;
        EndRead();
        foreach (var t in _pending.Values) t.Stop();
        _pending.Clear();
    }

    public void StartRead()
    {
        _frameBuf.Clear(); _reading = true;
        _serial.SendString(_state.RemoteAddress + "vl\r");   // "01vl"
        // Stop then Start restarts the 5 s countdown.
        _readTimeout.Stop(); _readTimeout.Start();
    }

    public void QueryRegister(string name) => SendValueCommand(name, $"va {name}");

    public void SendValueChange(string name, string value) => SendValueCommand(name, $"va {name} {value}");

    void SendValueCommand(string name, string command)
    {
        // Nothing pending: what is left in the line buffer is stale.
        if (_pending.Count == 0) _lineBuf.Clear();
        if (!_pending.TryGetValue(name, out var timer))
        {
            timer = new DispatcherTimer { Interval = ValueTimeout };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (_pending.Remove(name)) ValueUpdateFailed?.Invoke(name);
            };
            _pending[name] = timer;
        }
        _serial.SendString($"{_state.RemoteAddress}{command}\r");
        // A second request for the same name restarts its 2 s.
        timer.Stop(); timer.Start();
    }

    void EndRead()
    {
        _reading = false; _readTimeout.Stop(); _frameBuf.Clear();
    }

    void OnDataReceived(string chunk)
    {
        if (_reading)
        {
            _frameBuf.Append(chunk);
            var frame = ExtractFrame(_frameBuf.ToString());
            if (frame != null) { EndRead(); RegistersReady?.Invoke(ParseRegisterList(frame)); }
        }
        if (_pending.Count == 0) return;

        _lineBuf.Append(chunk);
        string s = _lineBuf.ToString();
        int end = s.LastIndexOfAny(LineEnds);
        if (end < 0) return;                         // ligne pas encore terminée
        // Only the unfinished last line is kept, so the buffer stays one line long.
        _lineBuf.Remove(0, end + 1);
        foreach (var line in s[..end].Split(LineEnds, Clean))
        {
            if (ParseValueLine(line) is not { } answer) continue;
            if (!_pending.Remove(answer.Name, out var timer)) continue;
            timer.Stop();
            ValueUpdated?.Invoke(answer.Name, answer.Value);
        }
    }

    /// <summary>
    /// Text between the first VT and the VT VT that ends the frame, or null while the end has not
    /// arrived. Shared with GraphService (od).
    /// </summary>
    public static string? ExtractFrame(string text)
    {
        int start = text.IndexOf(VT);
        if (start < 0) return null;
        int end = text.IndexOf("\v\v", start + 1, StringComparison.Ordinal);
        return end < 0 ? null : text[(start + 1)..end];
    }

    /// <summary>
    /// One entry per line "number name value"; the value is the rest of the line. A line without
    /// an integer number and a name is skipped.
    /// </summary>
    public static List<RegisterEntry> ParseRegisterList(string frame)
    {
        var list = new List<RegisterEntry>();
        foreach (var line in frame.Split(LineEnds, Clean))
        {
            var parts = line.Split(Blanks, 3, Clean);
            if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                continue;
            list.Add(new RegisterEntry { Number = number, Name = parts[1], Value = parts.Length > 2 ? parts[2] : "" });
        }
        return list;
    }

    /// <summary>
    /// "name = value" → (name, value), or null when the line has no '=' or the name is not a
    /// single word (the echo of a command, a register list line).
    /// </summary>
    public static (string Name, string Value)? ParseValueLine(string line)
    {
        int eq = line.IndexOf('=');
        if (eq < 0) return null;
        string name = line[..eq].Trim();
        if (name.Length == 0 || name.IndexOfAny(Blanks) >= 0) return null;
        return (name, line[(eq + 1)..].Trim());
    }
}
