using System.IO.Ports;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Threading;

namespace IxbeRia.Services;

/// <summary>
/// Service de communication RS-485. Réception en evenement + DispatcherTimer(50ms).
/// Un write est immediat.
/// </summary>
public sealed class SerialService : IDisposable
{
    /// <summary>
    /// Status is ' ' when the probe opened and closed the port, '-' when it did not open, 'x' when
    /// opening threw.
    /// </summary>
    public readonly record struct PortInfo(string Name, char Status);

    public static string[] ListPortNames() => SerialPort.GetPortNames();
    public event Action<string>? DataReceived;
    public event Action<string>? DataSent;

    public event Action? PortLost;

    // WM_POWERBROADCAST suspend : déclenché AVANT que la mise en veille ne
    // coupe les ports série (l'OS les ferme d'autorité sans nous laisser le
    // temps de les fermer nous-mêmes proprement).
    public event Action? SystemSuspending;

    public event Action? ConnectionChanged;

    /// <summary>
    /// Non nul pendant un transfert : SendString et SendBytes deviennent silencieux.
    /// </summary>
    public byte ComBusy { get; set; }

    /// <summary>
    /// Verrou exterieur : le Moniteur possede sa propre liaison COM et
    /// doit pouvoir bloquer l'automate. Tant qu'il est pris, Open et
    /// AutoConnect refusent, WriteRaw est silencieux et la lecture est suspendue.
    /// </summary>
    public bool ExternallyLocked { get; set; }

    public bool IsOpen => _port.IsOpen;
    public int BaudRate => _port.BaudRate;
    public string PortName => _port.PortName;

    private readonly SerialPort _port = new();
    private readonly DispatcherTimer _rxTimer;
    private int _rxPending;

    public SerialService()
    {
        _port.Parity = Parity.None;
        _port.StopBits = StopBits.One;
        _port.DataBits = 8;
        // Background priority keeps serial polling below input and rendering work on the UI
        // thread.
        _rxTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
        _rxTimer.Tick += RxTimer_Tick;
        _port.DataReceived += (_, _) =>
        {
            // Only the first DataReceived since the last read queues a ReadPending; further events
            // are dropped until ReadPending clears the flag, so bursts cost one dispatch.
            if (Interlocked.Exchange(ref _rxPending, 1) == 0)
                _rxTimer.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ReadPending));
        };
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only Suspend matters; Resume does not reopen the port.
        if (e.Mode != PowerModes.Suspend) return;
        // Fermeture sur le thread UI, avant que la mise en veille ne coupe le port.
        _rxTimer.Dispatcher.BeginInvoke(() =>
        {
            // Checked on the UI thread because the port may have been closed between the power
            // event and this callback.
            if (!_port.IsOpen) return;
            SystemSuspending?.Invoke();
            Close();
        });
    }
    /// <summary>
    /// SystemEvents is static and would keep this instance alive through the handler; Dispose only
    /// detaches it and leaves the port as is.
    /// </summary>
    public void Dispose() => SystemEvents.PowerModeChanged -= OnPowerModeChanged;

    /// <summary>
    /// Ports série réels, MOINS les ports liés à du Bluetooth.
    ///
    /// Sonder un port (ouverture puis fermeture) peut déconnecter le
    /// périphérique Bluetooth qui lui est associé : ces ports sont donc
    /// exclus de l'énumération, sauf si AllowBluetooth est vrai.
    /// </summary>
    public bool AllowBluetooth { get; set; }
    public int SkippedBluetoothPorts { get; private set; }

    public static HashSet<string> GetBluetoothPortNames()
    {
        var blue = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var btEnum = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\BTHENUM");
            if (btEnum == null) return blue;
            foreach (var btDevice in btEnum.GetSubKeyNames())
            {
                try
                {
                    using var instances = btEnum.OpenSubKey(btDevice);
                    if (instances == null) continue;
                    foreach (var instance in instances.GetSubKeyNames())
                    {
                        using var dp = instances.OpenSubKey(instance + @"\Device Parameters");
                        // Only values starting with "COM" count; they are trimmed so they match
                        // GetPortNames entries, compared case-insensitively.
                        if (dp?.GetValue("PortName") is string pn &&
                            pn.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                            blue.Add(pn.Trim());
                    }
                }
                catch { /* clé illisible : on l'ignore, le port sera testé normalement */ }
            }
        }
        catch { /* chemin absent ou HKLM illisible : aucun port exclu par cette source */ }
        return blue;
    }

    /// <summary>GetPortNames() brut privé des ports Bluetooth (sauf AllowBluetooth).</summary>
    List<string> CandidatePortNames()
    {
        var ports = SerialPort.GetPortNames();
        // Reset on every enumeration, so it reports the skip count of the latest scan only.
        SkippedBluetoothPorts = 0;
        if (AllowBluetooth) return new List<string>(ports);

        var blue = GetBluetoothPortNames();
        var list = new List<string>();
        foreach (var p in ports)
        {
            if (blue.Contains(p)) { SkippedBluetoothPorts++; continue; }
            list.Add(p);
        }
        return list;
    }

    public IReadOnlyList<PortInfo> ProbePorts()
    {
        var list = new List<PortInfo>();
        // The probe reuses _port, so any current connection is closed first and stays closed
        // afterwards.
        TryClose();
        foreach (var name in CandidatePortNames())
        {
            try
            {
                // Setting PortName requires the port to be closed, which TryClose and the Close
                // below guarantee.
                _port.PortName = name; _port.Open();
                if (_port.IsOpen) { list.Add(new PortInfo(name, ' ')); _port.Close(); }
                else { list.Add(new PortInfo(name, '-')); }   // busy
            }
            catch { list.Add(new PortInfo(name, 'x')); }
        }
        return list;
    }

    public bool Open(string portName, int baud)
    {
        if (ExternallyLocked) return false;
        try
        {
            TryClose();
            _port.PortName = portName; _port.BaudRate = baud;
            _port.Open();                       // le handle reste ouvert
            // The lone CR is sent on connect before polling starts.
            if (_port.IsOpen) { _port.Write("\r"); _rxTimer.Start();  ConnectionChanged?.Invoke(); return true; }
        }
        catch { TryClose(); }
        // A connection open before the call is closed by now, so listeners are told.
        ConnectionChanged?.Invoke();
        return false;
    }

    /// <summary>Sonde tous les ports et 2 bauds à la recherche d'un automate.</summary>
    public bool TryAutoConnect(string remoteAddress, int searchDelayMs, out string portFound)
    {
        portFound = "";
        if (ExternallyLocked) return false;
        foreach (var name in CandidatePortNames())
        {
            // Each port is tried at 9600 then 57600; the first port and baud that answer win, so
            // order sets priority.
            foreach (int baud in new[] { 9600, 57600 })
            {
                try
                {
                    TryClose();
                    _port.PortName = name; _port.BaudRate = baud;
                    _port.Open();
                    if (!_port.IsOpen) continue;
                    _port.Write("\r" + remoteAddress + " sr\r");   // ex. "01 sr"
                    // Blocking wait on the calling thread; with the UI thread, the window freezes
                    // for ports × 2 × searchDelayMs at most. Minimum 1 ms.
                    Thread.Sleep(Math.Max(1, searchDelayMs));
                    // Any reply containing "FD" anywhere is taken as a controller answer.
                    if (_port.ReadExisting().Contains("FD"))       // reponse attendue
                    {
                        portFound = name;
                        // ConnectionChanged is not raised here, unlike Open.
                        _rxTimer.Start(); return true;             // on GARDE le port ouvert
                    }
                    _port.Close();
                }
                catch { TryClose(); }
            }
        }
        return false;
    }

    public void Close()
    {
        _rxTimer.Stop();
        TryClose(); ConnectionChanged?.Invoke();
    }

    void TryClose() { try { if (_port.IsOpen) _port.Close(); } catch { } }

    public void SendString(string text)
    {
        // «ComBusy» empêche l'envoi tant qu'un transfert est en cours.
        try { if (_port.IsOpen && !string.IsNullOrEmpty(text) && ComBusy == 0) { _port.Write(text); DataSent?.Invoke(text); } }
        catch { /* port retiré */ }
    }
    /// <summary>
    /// Ignores ComBusy so the upload itself can write while ordinary sends are muted.
    /// </summary>
    public void SendStringForce(string text)
    {
        try { if (_port.IsOpen && !string.IsNullOrEmpty(text)) { _port.Write(text); DataSent?.Invoke(text); } }
        catch { /* port retiré */ }
    }
    public void SendBytes(byte[] data)
    {
        try { if (_port.IsOpen && data.Length > 0 && ComBusy == 0) _port.Write(data, 0, data.Length); }
        catch { /* port retiré */ }
    }
    public void SendByte(byte value) => SendBytes(new[] { value });

    /// <summary>
    /// Ecriture directe, hors verrou ComBusy (refusee tant que le Moniteur detient la liaison).
    /// </summary>
    public void WriteRaw(string text)
    { try { if (!ExternallyLocked && _port.IsOpen) _port.Write(text); } catch { } }

    void ReadPending()
    {
        // Flag cleared before reading so data arriving during the read triggers a new dispatch
        // rather than being missed.
        Interlocked.Exchange(ref _rxPending, 0);
        RxTimer_Tick(null, EventArgs.Empty);
    }

    void RxTimer_Tick(object? sender, EventArgs e)
    {
        // Moniteur connecté : le canal du Moniteur pilote (un seul lecteur
        // à la fois sur la liaison, sinon on volerait sa prochaine trame).
        if (ExternallyLocked || !_port.IsOpen) return;
        try
        {
            // ReadExisting decodes with the port's text encoding; byte-level callers must use
            // ReadByteRaw instead.
            if (_port.BytesToRead > 0)
            {
                string chunk = _port.ReadExisting();
                DataReceived?.Invoke(chunk);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Port retire pendant l'onglet (cable debranche) : on coupe proprement.
            _rxTimer.Stop(); TryClose(); PortLost?.Invoke(); ConnectionChanged?.Invoke();
        }
        catch { /* erreur ponctuelle : on ignore */ }
    }

    // Acces par octet pour le Moniteur (exclusif de la lecture texte :
    // tout passe par LES octets, sinon le NUL disparait pendant le refresh).
    public int BytesToRead
    {
        // Returns 0 rather than throwing when the port is closed or removed.
        get { try { return _port.IsOpen ? _port.BytesToRead : 0; } catch { return 0; } }
    }
    public int BytesToWrite
    {
        get { try { return _port.IsOpen ? _port.BytesToWrite : 0; } catch { return 0; } }
    }
    public void WriteBytes(byte[] data, int offset, int count)
    { try { if (_port.IsOpen) _port.Write(data, offset, count); } catch { } }
    public void WriteByteRaw(byte value) => WriteBytes(new[] { value }, 0, 1);
    public int ReadByteRaw()
    { try { return _port.IsOpen && _port.BytesToRead > 0 ? _port.ReadByte() : -1; } catch { return -1; } }
}
