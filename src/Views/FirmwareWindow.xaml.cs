/*
 * Code-behind for a window that flashes firmware onto a connected board through one of eight
 * bootloader paths chosen in a combo box. Four paths run an external command-line tool through the
 * shared FirmwareCliRunner: TI, ST, ADUC, and ESP32/ATMEGA through one generic runner. Those paths
 * first validate the binary, then free the serial port so the tool can open it, and finally reopen
 * the port with the port name and baud rate saved beforehand. The "DM maison" path instead hands
 * the file bytes to HomemadeFirmwareUpdater, which reports back through events. All output from
 * the tool, the updater and the window funnels into Log and SetStatus, which marshal onto the UI
 * thread. The _busy flag and SetBusy keep a second update from starting while a tool-driven one
 * runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IxbeRia.Models;
using IxbeRia.Services;

namespace IxbeRia.Views
{
    public partial class FirmwareWindow : Window
    {
        /// <summary>
        /// Each constant is the index of a ComboType entry, so it must stay in step with the order
        /// of the Items.Add calls in the constructor, because SelectedIndex is compared against
        /// these values directly.
        /// </summary>
        private const int TypeTi = 0;
        private const int TypeHome = 1;
        private const int TypeSt = 2;
        private const int TypeAduc7022 = 3;
        private const int TypeAduc7027 = 4;
        private const int TypeEsp32 = 5;
        private const int TypeEsp32S3 = 6;
        private const int TypeAtmega328 = 7;

        /// <summary>
        /// Shared serial link to the board; the update methods close and reopen it around each
        /// external tool run.
        /// </summary>
        private readonly SerialService _serial;
        private readonly AppState _state;
        /// <summary>
        /// Drives the serial "maison" protocol; its Log, Finished and Failed events are wired once
        /// in the constructor.
        /// </summary>
        private readonly HomemadeFirmwareUpdater _homemade;

        /// <summary>
        /// Set only through SetBusy; the click handlers return early while it is true.
        /// </summary>
        private bool _busy;
        private string BaseDir => AppContext.BaseDirectory;
        private string TiExe => AppPaths.Tool("fw_update", "ti", "sflash.exe");
        private string StDir => AppPaths.Tool("fw_update", "st");
        private string StExe => Path.Combine(StDir, "STM32_Programmer_CLI.exe");
        /// <summary>
        /// The TI path copies the chosen binary here, because sflash is started in _state.LocalPath
        /// and is passed the bare name "localcopy.bin".
        /// </summary>
        private string LocalCopy => Path.Combine(_state.LocalPath, "localcopy.bin");

        /// <summary>
        /// One runner for the window's lifetime; its Output handler is attached once in the
        /// constructor, so every tool's lines reach the log.
        /// </summary>
        private readonly FirmwareCliRunner _runner = new FirmwareCliRunner();

        public FirmwareWindow(SerialService serial, AppState state)
        {
            InitializeComponent();

            // Remplit les champs "Défaut" avec les valeurs du gabarit XAML (éviter la duplication).
            foreach (var src in new[] { TextStArgs, TextAducArgs, TextEspArgs, TextAtmegaArgs })
            {
                // Pairs each editable argument box with a sibling named by adding "Default", for
                // example TextStArgs with TextStArgsDefault. This runs right after
                // InitializeComponent, so the snapshot is the XAML text, which ResetArgs_Click
                // later restores.
                var defaultBox = FindName(src.Name + "Default") as TextBox;
                if (defaultBox != null) defaultBox.Text = src.Text;
            }
            UiScaleService.Attach(this);
            WindowChromeService.Attach(this);

            _serial = serial;
            _state  = state;

            _homemade = new HomemadeFirmwareUpdater(serial);
            // These handlers may be raised off the UI thread; Log and SetStatus re-dispatch
            // themselves, so nothing extra is needed here.
            _homemade.Log       += (t, c) => Log(t, c);
            _homemade.Finished  += () => SetStatus("Mise à jour terminée");
            _homemade.Failed    += () => SetStatus("Mise à jour échouée");

            // The runner delivers bare lines, so a CRLF is added to keep one tool line per log
            // line.
            _runner.Output += line => Log(line + "\r\n", Colors.Black);

            // Ti=0, Home=1, ST=2, ADUC7022=3, ADUC7027=4, ESP32=5, ESP32-S3=6, ATMEGA328=7
            ComboType.Items.Add("TI (Luminary) — sflash");
            ComboType.Items.Add("DM maison (série)");
            ComboType.Items.Add("ST — STM32_Programmer_CLI");
            ComboType.Items.Add("ADUC7022 (connecteur à bouton)");
            ComboType.Items.Add("ADUC7027 (connecteur à bouton)");
            ComboType.Items.Add("ESP32 (auto via USB)");
            ComboType.Items.Add("ESP32-S3 (auto via USB)");
            ComboType.Items.Add("ATMEGA328 (auto via USB)");
            // Setting SelectedIndex raises SelectionChanged, which shows the ST panel and its
            // explanation text before the window first appears.
            ComboType.SelectedIndex = TypeSt;   // ST par défaut

            TextFwPath.Text = _state.FirmwarePath;
            // The path is written back on close, so text typed by hand (not only Browse picks) is
            // kept in AppState.
            Closing += (_, _) => { _state.FirmwarePath = TextFwPath.Text; };
        }

        // ---------------------------------------------------------------- UI
        private void ComboType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // At most one panel is visible at a time; the ADUC and ESP entries each share one
            // panel between two variants.
            int index = ComboType.SelectedIndex;
            if (PanelTi == null) return;   // InitializeComponent n'a pas encore terminé de construire l'arbre visuel
            PanelTi.Visibility   = index == TypeTi   ? Visibility.Visible : Visibility.Collapsed;
            PanelHome.Visibility = index == TypeHome ? Visibility.Visible : Visibility.Collapsed;
            PanelSt.Visibility   = index == TypeSt   ? Visibility.Visible : Visibility.Collapsed;
            PanelAduc.Visibility = (index == TypeAduc7022 || index == TypeAduc7027) ? Visibility.Visible : Visibility.Collapsed;
            PanelEsp.Visibility  = (index == TypeEsp32 || index == TypeEsp32S3) ? Visibility.Visible : Visibility.Collapsed;
            PanelAtmega.Visibility = (index == TypeAtmega328) ? Visibility.Visible : Visibility.Collapsed;
            // Recover exists only for TI, because it is the only path where UpdateTiAsync can skip
            // the dm_ctrl commands.
            ButtonRecover.IsEnabled = (index == TypeTi);

            LabelExplain.Text = index switch
            {
                TypeTi      => "Bootloader Texas Instruments (ARM Luminary). Utilise l'outil CLI sflash.exe (dossier fw_update\\ti). La carte doit être connectée : « Mettre à jour » envoie sb puis va dm_ctrl 20 pour entrer en bootloader. « Recover » sert si la carte ne démarre plus (connexion manuelle, sans AUTO).",
                TypeHome    => "Bootloader « maison » Zentrix (protocole série). Le PC attrape la carte pendant son reset via un magic number, puis efface la flash et programme le firmware par pages de 512 octets avec checksum.",
                TypeSt      => "Bootloader STMicroelectronics. Envoie une commande pour passer en bootloader, attend, libère le port série, puis lance STM32_Programmer_CLI.exe (dossier fw_update\\st) avec les arguments indiqués.",
                TypeAduc7022 or TypeAduc7027 => "Ces cartes n'ont pas d'entrée bootloader logicielle : un connecteur à bouton dédié doit être actionné à la main avant de cliquer « Mettre à jour » (une confirmation est demandée). L'outil est ensuite lancé avec les arguments indiqués ci-dessous.",
                TypeEsp32 or TypeEsp32S3 => "Pas de connecteur à bouton nécessaire : l'interface USB de la carte gère seule le passage en bootloader (DTR/RTS), exactement comme le fait l'outil esptool.",
                TypeAtmega328 => "Pas de connecteur à bouton nécessaire : l'interface USB déclenche seule le reset qui fait entrer la carte dans le bootloader Arduino, exactement comme le fait avrdude.",
                _ => ""
            };
        }

        /// <summary>
        /// Opens a file picker seeded from the current path and stores the pick in both the text
        /// box and AppState.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter   = LocalizationService.T("Firmware.Filter.Bin") + "|" + LocalizationService.T("Common.Filter.AllFiles"),
                DefaultExt = "bin",
                FileName = TextFwPath.Text
            };
            // Path.GetDirectoryName throws on malformed text, so the initial folder is best effort
            // and the dialog still opens without it.
            try
            {
                if (!string.IsNullOrEmpty(TextFwPath.Text))
                    dlg.InitialDirectory = Path.GetDirectoryName(TextFwPath.Text);
            }
            catch { /* initial directory facultatif */ }
            if (dlg.ShowDialog() == true)
            {
                TextFwPath.Text = dlg.FileName;
                _state.FirmwarePath = dlg.FileName;
            }
        }

        /// <summary>
        /// Appends coloured text to the log document from any thread; calls from other threads are
        /// forwarded to the UI thread with a synchronous Invoke.
        /// </summary>
        private void Log(string text, Color color)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => Log(text, color)); return; }
            var run = new Run(text);
            // Black, Gray, Green and Red map to theme resource keys, so they follow the active
            // theme. Any other colour, such as the OrangeRed warning in UpdateStAsync, gets a
            // fixed brush.
            string resKey = color == Colors.Black ? "T.Text" : color == Colors.Gray ? "T.Mute" : color == Colors.Green ? "T.Ok" : color == Colors.Red ? "T.Rx" : null;
            if (resKey != null) run.SetResourceReference(TextElement.ForegroundProperty, resKey);
            else run.Foreground = new SolidColorBrush(color);
            LogParagraph.Inlines.Add(run);
            LogBox.ScrollToEnd();
        }

        private void SetStatus(string s)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetStatus(s)); return; }
            LabelStatus.Text = s;
        }

        // ---------------------------------------------------------------- actions
        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            // The ComboType index picks the update path; an index outside the eight constants does
            // nothing.
            if (_busy) return;
            switch (ComboType.SelectedIndex)
            {
                case TypeTi:    await UpdateTiAsync(includeDmCtrl: true); break;
                case TypeSt:    await UpdateStAsync(); break;
                // Unlike the other paths, this one does not call SetBusy; its progress and result
                // arrive through the _homemade event handlers.
                case TypeHome:  UpdateHome(); break;
                case TypeAduc7022:
                case TypeAduc7027: await UpdateAducAsync(); break;
                case TypeEsp32:
                case TypeEsp32S3: await UpdateGenericAutoAsync(TextEspExe.Text, TextEspArgs.Text); break;
                case TypeAtmega328: await UpdateGenericAutoAsync(TextAtmegaExe.Text, TextAtmegaArgs.Text); break;
            }
        }

        /// <summary>
        /// Runs the TI flow without the dm_ctrl commands, for a board that can no longer be put
        /// into its bootloader by serial command.
        /// </summary>
        private async void Recover_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (ComboType.SelectedIndex == TypeTi) await UpdateTiAsync(includeDmCtrl: false);
        }

        private void Abort_Click(object sender, RoutedEventArgs e)
        {
            // Affects only the "maison" updater; a running external tool is not touched by this
            // handler, though the status text still changes.
            _homemade.Abort();
            SetStatus("Annulé");
        }

        /// <summary>
        /// Locks the update controls while a tool run is in progress; Recover is re-enabled only if
        /// TI is still selected.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            ButtonUpdate.IsEnabled   = !busy;
            ButtonRecover.IsEnabled  = !busy && ComboType.SelectedIndex == TypeTi;
            ButtonBrowse.IsEnabled   = !busy;
            ComboType.IsEnabled      = !busy;
        }

        /// <summary>
        /// A missing file or a read error stops at once. A size that is too small or too big, or a
        /// missing signature when enforceSignature is set, only asks the user and goes on if they
        /// answer Yes. Only the TI path enforces the signature.
        /// </summary>
        private bool ValidateBinary(string path, bool enforceSignature)
        {
            var result = FirmwareBinaryChecker.Check(path);
            if (!result.Exists)   { MessageBox.Show(LocalizationService.T("Firmware.Msg.BinaryMissing")); return false; }
            if (result.ReadError) { MessageBox.Show(LocalizationService.T("Firmware.Msg.BinaryReadError")); return false; }

            if (result.TooSmall && !Confirm(string.Format(LocalizationService.T("Firmware.Msg.BinaryTooSmall"), result.Size))) return false;
            if (result.TooBig   && !Confirm(string.Format(LocalizationService.T("Firmware.Msg.BinaryTooBig"), result.Size))) return false;
            if (enforceSignature && !result.SignatureOk &&
                !Confirm(LocalizationService.T("Firmware.Msg.SignatureMissing")))
            {
                return false;
            }
            return true;
        }

        private static bool Confirm(string msg) =>
            MessageBox.Show(msg, "Firmware", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes;

        // ---------------------------------------------------------------- TI
        private async Task UpdateTiAsync(bool includeDmCtrl)
        {
            // TI needs the open link even in recover mode: its port name and baud rate are reused
            // for sflash and for reopening the port.
            if (!_serial.IsOpen)
            {
                MessageBox.Show(LocalizationService.T("Firmware.Msg.NotConnectedWithPort") + (includeDmCtrl ? "" : LocalizationService.T("Firmware.Msg.NoAutoInRecover")));
                return;
            }
            var path = TextFwPath.Text;
            _state.FirmwarePath = path;
            if (!ValidateBinary(path, true)) return;

            // The copy gives sflash a fixed relative file name in its working folder; if the copy
            // fails, nothing has been sent to the board yet.
            if (!FirmwareBinaryChecker.CopyLocal(path, LocalCopy, out string copyErr))
            {
                MessageBox.Show(string.Format(LocalizationService.T("Firmware.Msg.BinaryCopyFailed"), copyErr));
                return;
            }
            if (!File.Exists(TiExe))
            {
                MessageBox.Show(string.Format(LocalizationService.T("Common.Msg.ToolNotFound"), TiExe));
                return;
            }

            SetBusy(true);
            // Port and baud are read before Close so the same settings can be reopened afterwards.
            var port = _serial.PortName;
            var baud = _serial.BaudRate;
            // sflash takes only the port number: "COM7" or "com7" becomes "7", while a name
            // without the COM prefix is passed unchanged.
            string comN = port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? port[3..] : port;
            try
            {
                if (includeDmCtrl)
                {
                    // Each command carries the RemoteAddress prefix. "sb" is followed by "va
                    // dm_ctrl 20", and the 300 ms pause lets the board act on them before the port
                    // is released.
                    _serial.SendString(_state.RemoteAddress + "sb\r\r" + _state.RemoteAddress + "va dm_ctrl 20\r");
                    Log("Mise à jour firmware : démarrée\r\n", Colors.Green);
                    await Task.Delay(300);
                }
                // sflash opens the COM port itself, so the window's own handle must be closed
                // first.
                _serial.Close();
                await Task.Delay(300);

                // The program address, execution address and baud rate come straight from the TI
                // text boxes without checking.
                var args = $"localcopy.bin -p {TextTiProg.Text} -r {TextTiExec.Text} -c {comN} -d -s 60 -b {TextTiBaud.Text}";
                Log("sflash " + args + "\r\n", Colors.Gray);
                SetStatus("Téléchargement en cours — ne pas interrompre !");

                var start = DateTime.Now;
                int code = await _runner.RunAsync(TiExe, args, _state.LocalPath);
                // The duration is measured around the whole tool run. For example, exit code 0
                // after 1.8 s is still reported as a failure below.
                var dur  = DateTime.Now - start;

                // Un sflash qui se termine sans erreur en moins de 3 s est considéré comme un échec.
                bool ok = code == 0 && dur.TotalSeconds >= 3;

                await Task.Delay(300);
                // Reconnects with the saved settings; the 800 ms pause comes before anything is
                // sent on the reopened port.
                _serial.Open(port, baud);
                await Task.Delay(800);

                if (includeDmCtrl)
                {
                    // Only the normal update path sends "va dm_ctrl 3" after flashing; recover
                    // mode reopens the port but sends nothing.
                    _serial.SendString("\r" + _state.RemoteAddress + "va dm_ctrl 3\r\r");
                    await Task.Delay(1200);
                }

                Log(ok ? "Mise à jour firmware : terminée\r\n" : "Mise à jour firmware : ÉCHEC\r\n",
                    ok ? Colors.Green : Colors.Red);
                SetStatus(ok ? "Terminé" : "Échec — coupez/rallumez la carte");
            }
            catch (Exception ex)
            {
                // Any exception, including from Close or Open, lands here; the port is not
                // reopened in this branch.
                Log("Échec : " + ex.Message + "\r\n", Colors.Red);
                SetStatus("Échec — coupez/rallumez la carte");
            }
            finally { SetBusy(false); }
        }

        // ---------------------------------------------------------------- ST
        private async Task UpdateStAsync()
        {
            if (!_serial.IsOpen)
            {
                MessageBox.Show(LocalizationService.T("Firmware.Msg.NotConnectedDialog"));
                return;
            }
            var path = TextFwPath.Text;
            _state.FirmwarePath = path;
            // The ST path checks size but not the signature.
            if (!ValidateBinary(path, false)) return;

            if (!File.Exists(StExe))
            {
                MessageBox.Show(string.Format(LocalizationService.T("Common.Msg.ToolNotFound"), StExe));
                return;
            }

            SetBusy(true);
            var port = _serial.PortName;
            var baud = _serial.BaudRate;
            var bootCmd = TextStBootCmd.Text;
            // Text that does not parse as an integer falls back to 200 ms; "500" waits 500 ms.
            int waitMs = int.TryParse(TextStWait.Text, out int parsedWait) ? parsedWait : 200;

            try
            {
                // The boot command is taken as typed and sent with the RemoteAddress prefix and a
                // single CR.
                _serial.SendString(_state.RemoteAddress + bootCmd + "\r");
                Log("Entrée bootloader : " + bootCmd + "\r\n", Colors.Green);
                await Task.Delay(waitMs);

                _serial.Close();
                await Task.Delay(100);

                // {PORT} and {BIN} go through ReplacePlaceholder, while {BAUD} uses a plain string
                // Replace.
                var args = FirmwareCliRunner.ReplacePlaceholder(TextStArgs.Text, "{PORT}", port);
                args = args.Replace("{BAUD}", baud.ToString());
                args = FirmwareCliRunner.ReplacePlaceholder(args, "{BIN}", path);
                Log("STM32_Programmer_CLI " + args + "\r\n", Colors.Gray);

                // Data_Base est indispensable pour effacer correctement la flash.
                var dbPath = Path.GetFullPath(Path.Combine(StDir, "..", "Data_Base"));
                // The folder is expected next to the "st" tool folder, as StDir/../Data_Base. Its
                // absence is only logged; programming still goes ahead.
                if (!Directory.Exists(dbPath))
                    Log($"ATTENTION : dossier « Data_Base » de STM32CubeProgrammer introuvable ({dbPath}).\r\n" +
                        "Copiez-le depuis l'installation de STM32CubeProgrammer, sinon l'effacement échouera.\r\n", Colors.OrangeRed);

                SetStatus("Programmation en cours — ne pas interrompre !");
                // The CLI runs with StDir as its working folder.
                int code = await _runner.RunAsync(StExe, args, StDir);

                await Task.Delay(300);
                _serial.Open(port, baud);

                // Unlike TI, success here depends only on the exit code, with no minimum duration.
                bool ok = code == 0;
                Log(ok ? "Programmation ST : terminée\r\n" : "Programmation ST : ÉCHEC\r\n",
                    ok ? Colors.Green : Colors.Red);
                if (ok) Log("Couper l'alimentation de la carte pour appliquer la mise à jour\r\n", Colors.Green);
                SetStatus(ok ? "Terminé" : "Échec");
            }
            catch (Exception ex)
            {
                Log("Échec : " + ex.Message + "\r\n", Colors.Red);
                SetStatus("Échec");
            }
            finally { SetBusy(false); }
        }

        // ---------------------------------------------------------------- Home
        private void UpdateHome()
        {
            // The home path checks only that the file exists, not its size or signature.
            var path = TextFwPath.Text;
            _state.FirmwarePath = path;
            if (!File.Exists(path)) { MessageBox.Show(LocalizationService.T("Firmware.Msg.BinaryMissing")); return; }
            if (!_serial.IsOpen) { MessageBox.Show(LocalizationService.T("Firmware.Msg.NotConnectedNoPower")); return; }

            byte[] buffer;
            try { buffer = File.ReadAllBytes(path); }
            catch { MessageBox.Show(LocalizationService.T("Firmware.Msg.BinaryReadError")); return; }

            // The log is cleared here and only here, so each "maison" run starts with an empty
            // log.
            LogParagraph.Inlines.Clear();
            SetStatus("Mise à jour maison en cours…");
            // Start receives the whole file image and the reset text from TextHomeReset; the
            // outcome comes later through the Finished or Failed handlers.
            _homemade.Start(buffer, TextHomeReset.Text);
        }

        // ---------------------------------------------------------------- ADUC 7022/7027
        // Ces cartes n'ont pas d'entrée bootloader logicielle : un connecteur physique à
        // bouton dédié doit être actionné à la main, puis l'outil adapté est lancé.
        private async Task UpdateAducAsync()
        {
            var path = TextFwPath.Text;
            _state.FirmwarePath = path;
            // Unlike TI and ST, no serial connection is required, since the bootloader is entered
            // by hand.
            if (!ValidateBinary(path, false)) return;

            var exe = ResolveToolPath(TextAducExe.Text);
            if (!File.Exists(exe))
            {
                MessageBox.Show(string.Format(LocalizationService.T("Common.Msg.ToolNotFound"), exe));
                return;
            }
            // The tool runs only if the user confirms the manual step; a No answer leaves nothing
            // changed.
            if (!Confirm(LocalizationService.T("Firmware.Msg.AducConfirm")))
                return;

            // The reminder text is logged only if the tool exits with code 0.
            await RunExternalToolAsync(exe, TextAducArgs.Text, "Remettez le connecteur à bouton en position normale, puis redémarrez la carte.");
        }

        // ---------------------------------------------------------------- ESP32 / ATMEGA328
        // Le câblage USB de ces cartes gère seul le timing DTR/RTS (auto-reset circuit standard),
        // pas besoin de connecteur à bouton.
        private async Task UpdateGenericAutoAsync(string toolPath, string argsTemplate)
        {
            var path = TextFwPath.Text;
            _state.FirmwarePath = path;
            if (!ValidateBinary(path, false)) return;

            // The ESP32 and ATMEGA boxes hold either an absolute path or a relative one resolved
            // by ResolveToolPath.
            var exe = ResolveToolPath(toolPath);
            if (!File.Exists(exe))
            {
                MessageBox.Show(string.Format(LocalizationService.T("Common.Msg.ToolNotFound"), exe));
                return;
            }

            await RunExternalToolAsync(exe, argsTemplate, null);
        }

        /// <summary>
        /// Shared runner for the ADUC, ESP32 and ATMEGA paths. It releases the port only if it was
        /// open, runs the tool, and reopens the port only in that same case.
        /// </summary>
        private async Task RunExternalToolAsync(string exe, string argsTemplate, string postSuccessMessage)
        {
            SetBusy(true);
            // Port and baud are read even when the link is closed, so the {PORT} and {BAUD}
            // placeholders get whatever the serial service last held.
            var port = _serial.PortName;
            var baud = _serial.BaudRate;
            bool wasOpen = _serial.IsOpen;

            try
            {
                if (wasOpen)
                {
                    _serial.Close();
                    await Task.Delay(200);
                }

                var args = FirmwareCliRunner.ReplacePlaceholder(argsTemplate, "{PORT}", port);
                args = args.Replace("{BAUD}", baud.ToString());
                // {BIN} uses the text box directly; the update methods have already stored this
                // same value in AppState.
                args = FirmwareCliRunner.ReplacePlaceholder(args, "{BIN}", TextFwPath.Text);
                Log(Path.GetFileName(exe) + " " + args + "\r\n", Colors.Gray);
                SetStatus("Programmation en cours — ne pas interrompre !");

                // The tool runs in its own folder; if the path has no directory part
                // (GetDirectoryName returns null), the application folder is used.
                int code = await _runner.RunAsync(exe, args, Path.GetDirectoryName(exe) ?? BaseDir);

                // A port that was closed before the run stays closed afterwards.
                if (wasOpen)
                {
                    await Task.Delay(300);
                    _serial.Open(port, baud);
                }

                bool ok = code == 0;
                Log(ok ? "Programmation : terminée\r\n" : "Programmation : ÉCHEC\r\n",
                    ok ? Colors.Green : Colors.Red);
                if (ok && postSuccessMessage != null) Log(postSuccessMessage + "\r\n", Colors.Green);
                SetStatus(ok ? "Terminé" : "Échec");
            }
            catch (Exception ex)
            {
                // If the tool run throws, the port is not reopened even when it was open before.
                Log("Échec : " + ex.Message + "\r\n", Colors.Red);
                SetStatus("Échec");
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The button's Tag names the target box. For example, Tag "TextEspArgs" copies
        /// TextEspArgsDefault into TextEspArgs. A missing Tag or unknown name does nothing.
        /// </summary>
        private void ResetArgs_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            if (FindName(tag) is not TextBox target) return;
            if (FindName(tag + "Default") is not TextBox defaults) return;
            target.Text = defaults.Text;
        }

        /// <summary>
        /// For example, a rooted path such as "C:\tools\x.exe" is used as is, while
        /// "esp\esptool.exe" is passed as one segment to AppPaths.Tool.
        /// </summary>
        private string ResolveToolPath(string configured)
        {
            // Un chemin relatif est résolu via AppPaths.Tool ; un chemin absolu est pris tel quel.
            return Path.IsPathRooted(configured) ? configured : AppPaths.Tool(configured);
        }
    }
}
