/*
 * Edits a text script and sends a line, a block or the selection to the serial link, after
 * stripping comments and blank lines. With the repeat box checked, each payload goes into a queue
 * of at most eight entries instead. A timer then sends one queue entry per tick, in a loop. The
 * open path is stored in the shared state so the script can be reopened later. A modified flag
 * drives the save prompts on open, examples and close, and the halo renderer follows hover and
 * sent ranges.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using IxbeRia.Models;
using IxbeRia.Services;
using Microsoft.Win32;

namespace IxbeRia.Views;

public partial class ScriptHelperWindow : Window
{
    /// <summary>
    /// Enqueue refuses new entries once the queue holds this many.
    /// </summary>
    private const int MaxQueue = 8;
    /// <summary>
    /// Each kept script line is terminated by this single carriage return, with no line feed.
    /// </summary>
    private const char CR = '\r';
    /// <summary>
    /// UTF-8 without a byte order mark, used by both save paths.
    /// </summary>
    private static readonly Encoding ScriptFileEncoding = new UTF8Encoding(false);

    private readonly SerialService _serial;
    private readonly AppState _state;
    private readonly ObservableCollection<QueueItem> _queue = new();
    private bool _isModified;
    private string _currentPath = "";
    /// <summary>
    /// Index of the next queue entry the timer sends; it wraps to 0 past the end.
    /// </summary>
    private int _queueIndex;
    private readonly System.Windows.Threading.DispatcherTimer _repeatTimer;
    /// <summary>
    /// Assigned in SetupEditor, which the constructor calls before any handler can use it.
    /// </summary>
    private BlockHaloRenderer _halo = null!;

    public ScriptHelperWindow(SerialService serial, AppState state)
    {
        InitializeComponent();
        UiScaleService.Attach(this);
        WindowChromeService.Attach(this);

        _serial = serial;
        _state = state;
        // The list view shares the collection, so additions and removals show at once.
        ListQueue.ItemsSource = _queue;

        _repeatTimer = new System.Windows.Threading.DispatcherTimer();
        _repeatTimer.Tick += RepeatTimer_Tick;

        SetupEditor();

        PreviewKeyDown += ScriptHelperWindow_PreviewKeyDown;
        Loaded += (_, _) => LoadInitialScript();
        Closing += ScriptHelperWindow_Closing;
        // ThemeService.Changed is a static event, so the handler is removed when the window closes
        // to stop calls into the closed window.
        Closed += (_, _) => { ThemeService.Changed -= OnThemeChanged; };
    }

    private void SetupEditor()
    {
        var textArea = Editor.TextArea;
        var textView = textArea.TextView;

        Editor.Options.EnableHyperlinks = false;
        Editor.Options.EnableEmailHyperlinks = false;

        textView.LineTransformers.Add(new CommentColorizer());
        _halo = new BlockHaloRenderer(Editor);
        textView.BackgroundRenderers.Add(_halo);

        // The halo depends on the caret and the scroll offset, so the background layer is redrawn
        // whenever either one moves.
        textArea.Caret.PositionChanged += (_, _) => textView.InvalidateLayer(KnownLayer.Background);
        textView.ScrollOffsetChanged += (_, _) => textView.InvalidateLayer(KnownLayer.Background);

        textArea.MouseMove += Editor_MouseMove;
        textArea.MouseLeave += Editor_MouseLeave;
        textArea.PreviewMouseLeftButtonDown += Editor_PreviewMouseLeftButtonDown;

        ApplyEditorTheme();
        ThemeService.Changed += OnThemeChanged;
    }

    private void OnThemeChanged()
    {
        ApplyEditorTheme();
        Editor.TextArea.TextView.Redraw();
    }

    private void ApplyEditorTheme()
    {
        var selection = ScriptBlocks.ThemeBrush("T.Select");
        // Without a theme brush, the editor keeps its default selection look.
        if (selection is null) return;
        Editor.TextArea.SelectionBrush = selection;
        Editor.TextArea.SelectionBorder = null;
        Editor.TextArea.SelectionForeground = null;
    }

    private void LoadInitialScript()
    {
        if (!string.IsNullOrEmpty(_state.ScriptOpenPath) && File.Exists(_state.ScriptOpenPath))
        {
            LoadFile(_state.ScriptOpenPath);
        }
    }

    private void LoadFile(string path)
    {
        try
        {
            // Setting Text raises TextChanged, which marks the script modified. SetModified(false)
            // therefore has to come after it.
            Editor.Text = File.ReadAllText(path);
            _currentPath = path;
            _state.ScriptOpenPath = path;
            SetModified(false);
            LabelPath.Text = path;
        }
        catch
        {
            // On a read failure the previous path and text stay in place.
            MessageBox.Show(LocalizationService.T("Script.Msg.ReadFailed"));
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // A save prompted here can be declined, and the dialog still opens; a cancelled or failed
        // save stops here, so the edits are not replaced by the loaded file.
        if (!PromptSaveIfModified()) return;
        var dialog = new OpenFileDialog
        {
            Filter = $"{LocalizationService.T("Common.Filter.TextFile")}|{LocalizationService.T("Common.Filter.AllFiles")}",
            DefaultExt = "txt",
            FileName = _currentPath
        };
        if (dialog.ShowDialog() == true)
        {
            LoadFile(dialog.FileName);
        }
    }

    private void Examples_Click(object sender, RoutedEventArgs e)
    {
        if (!PromptSaveIfModified()) return;
        var dialog = new OpenFileDialog
        {
            Filter = $"{LocalizationService.T("Common.Filter.TextFile")}|{LocalizationService.T("Common.Filter.AllFiles")}",
            DefaultExt = "txt"
        };
        var dir = AppPaths.ScriptsDir;
        if (Directory.Exists(dir)) dialog.InitialDirectory = dir;
        if (dialog.ShowDialog() == true)
        {
            LoadFile(dialog.FileName);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveScript();

    private bool SaveScript()
    {
        try
        {
            var path = FileSavePrompt.Save(this, _currentPath, $"{LocalizationService.T("Common.Filter.TextFile")}|{LocalizationService.T("Common.Filter.AllFiles")}", "txt",
                p => File.WriteAllText(p, Editor.Text, ScriptFileEncoding));
            // A null path means nothing was written, so the script stays modified and the caller
            // gets false.
            if (path is null) return false;
            _currentPath = path;
            _state.ScriptOpenPath = path;
            SetModified(false);
            LabelPath.Text = path;
            return true;
        }
        catch
        {
            MessageBox.Show(LocalizationService.T("Script.Msg.SaveFailed"));
            return false;
        }
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveScriptAs();

    private bool SaveScriptAs()
    {
        try
        {
            var path = FileSavePrompt.SaveAs(this, _currentPath, $"{LocalizationService.T("Common.Filter.TextFile")}|{LocalizationService.T("Common.Filter.AllFiles")}", "txt",
                p => File.WriteAllText(p, Editor.Text, ScriptFileEncoding));
            if (path is null) return false;
            _currentPath = path;
            _state.ScriptOpenPath = path;
            SetModified(false);
            LabelPath.Text = path;
            return true;
        }
        catch
        {
            MessageBox.Show(LocalizationService.T("Script.Msg.SaveFailed"));
            return false;
        }
    }

    private void ScriptHelperWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+S saves, and Ctrl+Shift+S saves under a new name. Marking the key handled keeps it
        // from reaching the editor.
        if (e.Key != Key.S || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) SaveScriptAs();
        else SaveScript();
        e.Handled = true;
    }

    /// <summary>
    /// A script that already has a path is saved without asking. An unnamed script asks first, and
    /// the save dialog is shown only on Yes. Returns false when that save is cancelled or fails,
    /// so the caller keeps the edits.
    /// </summary>
    private bool PromptSaveIfModified()
    {
        if (!_isModified) return true;
        if (!string.IsNullOrEmpty(_currentPath))
        {
            return SaveScript();
        }
        else
        {
            if (MessageBox.Show(LocalizationService.T("Script.Msg.ConfirmSaveBeforeContinue"), "Script Helper", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                return SaveScript();
            }
        }
        return true;
    }

    private void ScriptHelperWindow_Closing(object? sender, CancelEventArgs e)
    {
        // The timer is stopped before any prompt, so queued commands are not sent while a save
        // dialog is open during close; it starts again if the close is cancelled.
        _repeatTimer.Stop();
        // The close is cancelled only when PromptSaveIfModified returns false.
        e.Cancel = !PromptSaveIfModified();
        if (e.Cancel && CheckRepeat.IsChecked == true) _repeatTimer.Start();
    }

    private void SetModified(bool modified)
    {
        _isModified = modified;
        SaveDirtyDot.Visibility = modified ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        SetModified(true);
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    private void Editor_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor));
        // Only lines that belong to a block get a hover line; blank lines and positions outside
        // the text give null.
        int? line = pos is { } p && ScriptBlocks.TryGetBlock(Editor.Document, p.Line, out _, out _)
            ? p.Line
            : null;
        // No redraw is needed when the hovered line has not changed.
        if (line == _halo.HoverLine) return;
        _halo.HoverLine = line;
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    private void Editor_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_halo.HoverLine is null) return;
        _halo.HoverLine = null;
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    private void Editor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only double clicks send. Marking the event handled keeps the editor from also acting on
        // the click.
        if (e.ClickCount != 2) return;
        var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor));
        if (pos is not { } p) return;
        SendBlockAtLine(p.Line);
        e.Handled = true;
    }

    private void SendLine_Click(object sender, RoutedEventArgs e)
    {
        var line = Editor.Document.GetLineByOffset(Editor.CaretOffset);
        // DocumentLine.Length leaves out the line break, so only the line's own text is sent.
        SendRange(line.Offset, line.Length);
    }

    private void SendBlock_Click(object sender, RoutedEventArgs e)
    {
        SendBlockAtLine(Editor.TextArea.Caret.Line);
    }

    private void SendSelection_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, the block under the caret is sent instead.
        if (Editor.SelectionLength > 0)
            SendRange(Editor.SelectionStart, Editor.SelectionLength);
        else
            SendBlockAtLine(Editor.TextArea.Caret.Line);
    }

    private void SendBlockAtLine(int lineNumber)
    {
        var doc = Editor.Document;
        // TryGetBlock gives the first and last line numbers of the block around lineNumber, and
        // fails on an empty line.
        if (!ScriptBlocks.TryGetBlock(doc, lineNumber, out var first, out var last))
        {
            LabelLastSent.Text = "Ligne vide : rien à envoyer";
            return;
        }
        var start = doc.GetLineByNumber(first).Offset;
        // EndOffset stops before the last line's break, so the range covers whole lines without a
        // trailing newline.
        var end = doc.GetLineByNumber(last).EndOffset;
        SendRange(start, end - start);
    }

    private void SendRange(int start, int length)
    {
        // Focus is taken so the selection of the sent range stays visible.
        Editor.Focus();
        Editor.Select(start, length);
        _halo.FlashRange(start, length);
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        ProcessAndSend(Editor.Document.GetText(start, length));
    }

    private static string BuildPayload(string rawBlock)
    {
        // RemoveEmptyEntries drops blank lines. For example, "A\n' note\n  ' x\nB 'c\n" yields
        // "A\rB \r": the comment line and the indented comment are skipped, and the text before
        // the apostrophe is kept with its space.
        var lines = rawBlock.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();

        foreach (var line in lines)
        {
            var commentIndex = line.IndexOf('\'');
            if (commentIndex == 0) continue; // entirely a comment line

            var code = commentIndex > 0 ? line[..commentIndex] : line;
            if (code.Trim().Length > 0)
                sb.Append(code).Append(CR);
        }

        return sb.ToString();
    }

    private void ProcessAndSend(string rawBlock)
    {
        var commandToSend = BuildPayload(rawBlock);
        // A block made only of comments or blank lines sends nothing and leaves the label
        // unchanged.
        if (commandToSend.Length == 0) return;

        // In repeat mode the payload is queued, not sent; the timer sends it later.
        if (CheckRepeat.IsChecked == true)
        {
            if (Enqueue(commandToSend))
                LabelLastSent.Text = "Ajouté à la file de répétition";
        }
        else
        {
            _serial.SendString(commandToSend);
            LabelLastSent.Text = "Envoyé : " + Preview(commandToSend);
        }
    }

    private static string Preview(string s)
    {
        s = s.Replace("\r", " ").Trim();
        // Carriage returns become spaces, and anything past 40 characters is cut and marked with
        // an ellipsis.
        return s.Length <= 40 ? s : s[..40] + "…";
    }

    private void Repeat_Changed(object sender, RoutedEventArgs e)
    {
        if (CheckRepeat.IsChecked == true)
        {
            // The interval is read when repeat is switched on, and RepeatTimer_Tick picks up later
            // edits to it.
            _repeatTimer.Interval = TimeSpan.FromMilliseconds(GetInterval());
            _repeatTimer.Start();
            LabelLastSent.Text = _queue.Count > 0
                ? $"Répétition active — {_queue.Count} commande(s) dans la file"
                : "Répétition active — double-cliquez un bloc ou écrivez une commande dans la file";
        }
        else
        {
            _repeatTimer.Stop();
            // Switching repeat off keeps the queue and _queueIndex, so turning it back on resumes
            // where it stopped.
            LabelLastSent.Text = _queue.Count > 0
                ? "Répétition en pause — la file est conservée"
                : "Répétition arrêtée";
        }
    }

    private int GetInterval()
    {
        // Text that is not a number, or is below 10, gives 500. For example, "5" gives 500 and
        // "200" gives 200.
        return int.TryParse(TextInterval.Text, out int ms) && ms >= 10 ? ms : 500;
    }

    private bool Enqueue(string payload)
    {
        if (_queue.Count >= MaxQueue)
        {
            LabelLastSent.Text = $"File pleine ({MaxQueue} lignes max)";
            return false;
        }
        // Entries are stored with line feeds and no trailing break, for display. For example,
        // "A\rB\r" becomes "A\nB", and RepeatTimer_Tick runs it through BuildPayload again to get
        // back "A\rB\r".
        _queue.Add(new QueueItem { Text = payload.Replace("\r", "\n").TrimEnd('\n') });
        return true;
    }

    private void TextNewCommand_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AddTypedCommand();
            e.Handled = true;
        }
    }

    private void AddCommand_Click(object sender, RoutedEventArgs e) => AddTypedCommand();

    private void AddTypedCommand()
    {
        // Typed commands go through the same comment and blank-line filter as script blocks.
        var payload = BuildPayload(TextNewCommand.Text);
        if (payload.Length == 0) return;
        if (Enqueue(payload))
        {
            TextNewCommand.Clear();
            LabelLastSent.Text = "Ajouté à la file";
        }
        // The text box keeps focus so another command can be typed at once; when the queue is full
        // its text is kept.
        TextNewCommand.Focus();
    }

    private void DeleteQueueItem_Click(object sender, RoutedEventArgs e)
    {
        // Each row's delete button has its queue item as DataContext.
        if (sender is Button { DataContext: QueueItem item })
            _queue.Remove(item);
    }

    private void ClearQueue_Click(object sender, RoutedEventArgs e)
    {
        _queue.Clear();
        // The index is reset so the next run starts with the first entry added.
        _queueIndex = 0;
    }

    private void RepeatTimer_Tick(object? sender, EventArgs e)
    {
        // With an empty queue the tick does nothing, but the timer keeps running.
        if (_queue.Count == 0) return;

        var desired = TimeSpan.FromMilliseconds(GetInterval());
        // Changes to the interval text take effect from the next tick, with no need to toggle
        // repeat.
        if (_repeatTimer.Interval != desired)
            _repeatTimer.Interval = desired;

        // Deleting entries can leave the index past the end, so it is wrapped before use.
        if (_queueIndex >= _queue.Count) _queueIndex = 0;

        var rawPayload = BuildPayload(_queue[_queueIndex].Text);
        if (rawPayload.Length > 0)
            _serial.SendString(rawPayload);

        // Selecting the row shows which entry was just sent.
        ListQueue.SelectedIndex = _queueIndex;
        _queueIndex++;
        // With three entries the ticks send 0, 1, 2, 0, and so on.
        if (_queueIndex >= _queue.Count) _queueIndex = 0;
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(LocalizationService.T("Script.Msg.HelpBody"), LocalizationService.T("Script.Msg.HelpTitle"));
    }
}

/// <summary>
/// One row of the repeat queue. Text holds the commands separated by line feeds, without carriage
/// returns.
/// </summary>
public sealed class QueueItem
{
    public string Text { get; set; } = "";
}
