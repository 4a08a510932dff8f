using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using IxbeRia.Models;
using IxbeRia.Services;
using Microsoft.Win32;

namespace IxbeRia.Views;

/// <summary>
/// Fenêtre principale : connexion, terminal, envoi et relecture du logiciel, accès aux outils.
/// Elle crée le SerialService, le SoftwareService et l'AppState partagés par toutes les fenêtres.
/// </summary>
public partial class MainWindow : Window
{
    private const int MaxHistory = 50;
    private static string ConfigPath => Path.Combine(AppPaths.ConfigDir, "dmct_cfg.xml");
    private static string HistoryPath => Path.Combine(AppPaths.ConfigDir, "dmct_history.txt");

    private readonly AppState _state;
    private readonly SerialService _serial;
    private readonly SoftwareService _software;
    private readonly ObservableCollection<string> _history = new();
    /// <summary>Une seule fenêtre de chaque outil ; retirée de la liste à sa fermeture.</summary>
    private readonly Dictionary<Type, Window> _tools = new();

    public MainWindow()
    {
        _state = AppState.Load(ConfigPath);
        LocalizationService.SetLanguage(_state.Language);
        ThemeService.Apply(_state.Theme);
        UiScaleService.Configure(_state.UiScale, _state.IgnoreWindowsScaling);
        InitializeComponent();
        UiScaleService.Attach(this);
        WindowChromeService.Attach(this);
        Title = AppInfo.Title;

        _serial = new SerialService { AllowBluetooth = _state.AllowBluetooth };
        _software = new SoftwareService(_serial, _state);
        _serial.DataReceived += OnDataReceived;
        _serial.DataSent += text => AppendLog(text, "T.Text");
        _serial.ConnectionChanged += UpdateConnectionStatus;
        _serial.PortLost += () => LabelStatus.Text = LocalizationService.T("Main.Msg.PortLost");
        _serial.SystemSuspending += () => AppendLog("\r" + LocalizationService.T("Main.Msg.Suspending") + "\r", "T.Mute");
        _software.UploadProgress += p => ProgressUpload.Value = p;
        _software.ReadCompleted += OnReadCompleted;
        _software.ReadFailed += () => MessageBox.Show(this, LocalizationService.T("Main.Msg.ReadFailed"));

        CheckBluetooth.IsChecked = _state.AllowBluetooth;
        foreach (int baud in new[] { 9600, 19200, 38400, 57600, 115200 }) ComboBaud.Items.Add(baud);
        ComboBaud.SelectedItem = _state.BaudRate;
        if (ComboBaud.SelectedIndex < 0) ComboBaud.SelectedIndex = 0;
        TextAddress.Text = _state.RemoteAddress;
        MenuIgnoreScaling.IsChecked = _state.IgnoreWindowsScaling;
        try { foreach (var line in File.ReadLines(HistoryPath).Take(MaxHistory)) _history.Add(line); }
        catch { /* pas encore d'historique */ }
        ComboCommand.ItemsSource = _history;
        RefreshPorts();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ExternalCommandService.StartListening(UploadFile);
        if (ExternalCommandService.PendingSendPath is not { } path) return;
        // Lancé par --send sans instance ouverte : la carte est rejointe sur le dernier port utilisé.
        if (!_serial.IsOpen && _state.PortName.Length > 0) _serial.Open(_state.PortName, _state.BaudRate);
        UploadFile(path);
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Les outils sont fermés d'abord : ils rangent leurs champs dans l'état avant qu'il soit écrit.
        foreach (var w in _tools.Values.ToList()) w.Close();
        _state.Save(ConfigPath);
        _serial.Close();
        _serial.Dispose();
    }

    // ---------------------------------------------------------------- connexion
    private void RefreshPorts()
    {
        ComboPort.Items.Clear();
        // ProbePorts ferme la liaison en cours sans le signaler : l'état affiché est remis à jour.
        foreach (var p in _serial.ProbePorts())
            ComboPort.Items.Add(new ComboBoxItem { Content = (p.Name + " " + p.Status).TrimEnd(), Tag = p.Name });
        SelectPort(_state.PortName);
        UpdateConnectionStatus();
        if (_serial.SkippedBluetoothPorts > 0)
            LabelStatus.Text = string.Format(LocalizationService.T("Main.Msg.BluetoothSkipped"), _serial.SkippedBluetoothPorts);
    }

    private void SelectPort(string name)
    {
        var item = ComboPort.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, name, StringComparison.OrdinalIgnoreCase));
        if (item == null && name.Length > 0 && _serial.IsOpen)
            ComboPort.Items.Add(item = new ComboBoxItem { Content = name, Tag = name });
        if (item != null) ComboPort.SelectedItem = item;
        else if (ComboPort.Items.Count > 0) ComboPort.SelectedIndex = 0;
    }

    private void UpdateConnectionStatus()
    {
        LabelConnection.Text = _serial.IsOpen
            ? string.Format(LocalizationService.T("Main.Status.Connected"), _serial.PortName, _serial.BaudRate)
            : LocalizationService.T("Main.Status.Disconnected");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshPorts();

    private void Bluetooth_Click(object sender, RoutedEventArgs e)
    {
        _serial.AllowBluetooth = _state.AllowBluetooth = CheckBluetooth.IsChecked == true;
        RefreshPorts();
    }

    private void Address_TextChanged(object sender, TextChangedEventArgs e) => _state.RemoteAddress = TextAddress.Text.Trim();

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (ComboPort.SelectedItem is not ComboBoxItem { Tag: string port } || ComboBaud.SelectedItem is not int baud) return;
        if (_serial.Open(port, baud)) { _state.PortName = port; _state.BaudRate = baud; }
        else MessageBox.Show(this, string.Format(LocalizationService.T("Main.Msg.OpenFailed"), port));
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => _serial.Close();

    private void Auto_Click(object sender, RoutedEventArgs e)
    {
        bool found;
        string port;
        // La recherche bloque le fil de l'interface (ports × 2 bauds × délai).
        Mouse.OverrideCursor = Cursors.Wait;
        try { found = _serial.TryAutoConnect(_state.RemoteAddress, _state.SearchDelayMs, out port); }
        finally { Mouse.OverrideCursor = null; }
        if (found)
        {
            // TryAutoConnect ne lève pas ConnectionChanged : sélection et état mis à jour ici.
            _state.PortName = port;
            _state.BaudRate = _serial.BaudRate;
            SelectPort(port);
            ComboBaud.SelectedItem = _serial.BaudRate;
        }
        UpdateConnectionStatus();
        if (!found) MessageBox.Show(this, LocalizationService.T("Main.Msg.NoBoardFound"));
    }

    // ---------------------------------------------------------------- terminal
    private void OnDataReceived(string text)
    {
        if (_software.IsReading) _software.Feed(text);
        AppendLog(text, "T.Rx");
    }

    /// <summary>Un CR commence une nouvelle ligne ; les LF sont ignorés.</summary>
    private void AppendLog(string text, string brushKey)
    {
        var parts = text.Replace("\n", "").Split('\r');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) LogParagraph.Inlines.Add(new LineBreak());
            if (parts[i].Length == 0) continue;
            var run = new Run(parts[i]);
            run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
            LogParagraph.Inlines.Add(run);
        }
        LogBox.ScrollToEnd();
    }

    private void Send_Click(object sender, RoutedEventArgs e) => SendCommand();

    private void Command_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        SendCommand();
        e.Handled = true;
    }

    private void SendCommand()
    {
        string cmd = ComboCommand.Text;
        if (cmd.Length == 0) return;
        if (!_serial.IsOpen) { LabelStatus.Text = LocalizationService.T("Common.Msg.NotConnected"); return; }
        _serial.SendString(cmd + "\r");
        // La commande remonte en tête de l'historique, sans doublon.
        _history.Remove(cmd);
        _history.Insert(0, cmd);
        while (_history.Count > MaxHistory) _history.RemoveAt(MaxHistory);
        try { File.WriteAllLines(HistoryPath, _history); } catch { /* historique non conservé */ }
        ComboCommand.Text = "";
    }

    // ---------------------------------------------------------------- logiciel
    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = TextFilter };
        if (Directory.Exists(AppPaths.BasicExamplesDir)) dlg.InitialDirectory = AppPaths.BasicExamplesDir;
        if (dlg.ShowDialog(this) == true) UploadFile(dlg.FileName);
    }

    private async void UploadFile(string path)
    {
        if (!_serial.IsOpen) { MessageBox.Show(this, LocalizationService.T("Common.Msg.NotConnected")); return; }
        LabelStatus.Text = string.Format(LocalizationService.T("Main.Msg.Uploading"), Path.GetFileName(path));
        bool ok;
        // Un chemin absent (envoyé par --send) est refusé comme un fichier illisible.
        try { ok = await _software.UploadAsync(path); }
        catch { ok = false; }
        LabelStatus.Text = ok ? string.Format(LocalizationService.T("Main.Msg.Uploaded"), Path.GetFileName(path)) : "";
        if (!ok) MessageBox.Show(this, LocalizationService.T("Main.Msg.UploadRefused"));
    }

    private void Read_Click(object sender, RoutedEventArgs e)
    {
        if (!_serial.IsOpen) { MessageBox.Show(this, LocalizationService.T("Common.Msg.NotConnected")); return; }
        LabelStatus.Text = LocalizationService.T("Main.Msg.Reading");
        _software.StartRead();
    }

    private void OnReadCompleted(string content)
    {
        LabelStatus.Text = "";
        try { FileSavePrompt.SaveAs(this, "", TextFilter, "txt", p => File.WriteAllText(p, content)); }
        catch { MessageBox.Show(this, LocalizationService.T("Main.Msg.SaveFailed")); }
    }

    private static string TextFilter =>
        LocalizationService.T("Common.Filter.TextFile") + "|" + LocalizationService.T("Common.Filter.AllFiles");

    private void Quit_Click(object sender, RoutedEventArgs e) => Close();

    // ---------------------------------------------------------------- outils
    private void OpenTool<TWindow>(Func<SerialService, AppState, TWindow> create) where TWindow : Window
    {
        if (_tools.TryGetValue(typeof(TWindow), out var open))
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        var w = create(_serial, _state);
        w.Owner = this;
        w.Closed += (_, _) => _tools.Remove(typeof(TWindow));
        _tools[typeof(TWindow)] = w;
        w.Show();
    }

    private void Registers_Click(object sender, RoutedEventArgs e) => OpenTool((s, st) => new RegisterWindow(s, st));
    private void Graph_Click(object sender, RoutedEventArgs e) => OpenTool((s, st) => new GraphWindow(s, st));
    private void Script_Click(object sender, RoutedEventArgs e) => OpenTool((s, st) => new ScriptHelperWindow(s, st));
    private void Firmware_Click(object sender, RoutedEventArgs e) => OpenTool((s, st) => new FirmwareWindow(s, st));

    // ---------------------------------------------------------------- affichage
    private static string TagOf(object sender) => (string)((FrameworkElement)sender).Tag;

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        _state.Theme = TagOf(sender);
        ThemeService.Apply(_state.Theme);
    }

    private void Size_Click(object sender, RoutedEventArgs e)
    {
        _state.UiScale = TagOf(sender);
        UiScaleService.Set(_state.UiScale);
    }

    private void IgnoreScaling_Click(object sender, RoutedEventArgs e)
    {
        _state.IgnoreWindowsScaling = MenuIgnoreScaling.IsChecked;
        UiScaleService.Set(ignoreWindowsScaling: _state.IgnoreWindowsScaling);
    }

    private void ResetSize_Click(object sender, RoutedEventArgs e) => UiScaleService.ResetSize(this);

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        _state.Language = TagOf(sender);
        LocalizationService.SetLanguage(_state.Language);
        UpdateConnectionStatus();
    }

    // ---------------------------------------------------------------- aide
    private void Link_Click(object sender, RoutedEventArgs e) => OpenShell(TagOf(sender));

    private void TechDocs_Click(object sender, RoutedEventArgs e) => OpenShell(AppPaths.DocDir);

    private void OpenShell(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch { MessageBox.Show(this, string.Format(LocalizationService.T("Main.Msg.CannotOpen"), target)); }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var text = string.Join("\n\n",
            AppInfo.Title,
            AppInfo.Copyright + " — " + AppInfo.CompanyLegalName,
            AppInfo.CompanySummary,
            AppInfo.CompanyServices,
            string.Join("\n", AppInfo.AddressLine1, AppInfo.AddressLine2, AppInfo.Phone, AppInfo.Email));
        MessageBox.Show(this, text, LocalizationService.T("Main.Menu.About"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
