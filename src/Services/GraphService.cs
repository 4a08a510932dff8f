using System.Globalization;
using System.Text;
using System.Windows.Threading;
using IxbeRia.Models;
using static IxbeRia.Services.RegisterService;

namespace IxbeRia.Services;

/// <summary>
/// Téléchargement de l'enregistrement oscilloscope (od) préparé par va osc_1 / osc_2 / osc_t.
/// Même trame VT … VT VT que RegisterService.
/// </summary>
public sealed class GraphService : IDisposable
{
    readonly SerialService _serial;
    readonly AppState _state;
    readonly DispatcherTimer _timeout;
    readonly StringBuilder _rxBuf = new();
    bool _reading;

    public event Action<GraphData>? GraphReady;
    public event Action? Failed;

    public bool IsReading => _reading;

    public GraphService(SerialService serial, AppState state)
    {
        _serial = serial; _state = state;
        // A long recording takes a while at 9600 bauds, hence 10 s rather than 5.
        _timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _timeout.Tick += (_, _) => { bool failed = _reading; EndRead(); if (failed) Failed?.Invoke(); };
        _serial.DataReceived += OnDataReceived;
    }

    public void Dispose()
    {
        _serial.DataReceived -= OnDataReceived;
        EndRead();
    }

    public void StartDownload()
    {
        _rxBuf.Clear(); _reading = true;
        _serial.SendString(_state.RemoteAddress + "od\r");   // "01od"
        _timeout.Stop(); _timeout.Start();
    }

    void EndRead()
    {
        _reading = false; _timeout.Stop(); _rxBuf.Clear();
    }

    void OnDataReceived(string chunk)
    {
        if (!_reading) return;
        _rxBuf.Append(chunk);
        var frame = RegisterService.ExtractFrame(_rxBuf.ToString());
        if (frame == null) return;
        EndRead();
        if (ParseGraph(frame) is { } data) GraphReady?.Invoke(data);
        else Failed?.Invoke();
    }

    /// <summary>
    /// Header "osc_t name1 name2" (names possibly in double quotes), then one "v1 v2" line per
    /// sample, point i at i × osc_t ms. Null when the header has no period or no sample line
    /// parses.
    /// </summary>
    public static GraphData? ParseGraph(string frame)
    {
        var lines = frame.Split(LineEnds, Clean);
        if (lines.Length == 0) return null;
        var head = lines[0].Split(Blanks, Clean);
        if (!TryNumber(head[0], out double period)) return null;

        var data = new GraphData
        {
            SampleTimeMs = period,
            Var1Name = head.Length > 1 ? head[1].Trim('"') : "",
            Var2Name = head.Length > 2 ? head[2].Trim('"') : "",
        };
        foreach (var line in lines.Skip(1))
        {
            var v = line.Split(Blanks, Clean);
            // A garbled line is dropped rather than failing the whole recording.
            if (v.Length < 2 || !TryNumber(v[0], out double v1) || !TryNumber(v[1], out double v2)) continue;
            data.Points.Add(new GraphPoint { Time = data.Points.Count * period, V1 = v1, V2 = v2 });
        }
        return data.Points.Count > 0 ? data : null;
    }

    static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
