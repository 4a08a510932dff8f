// Stand-in for AvalonEdit (not served by NuGet here): only the members IxbeRia uses.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit.Document")]
[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit.Rendering")]

namespace ICSharpCode.AvalonEdit;

/// <summary>
/// A plain text editor: an optional line-number gutter beside a <see cref="TextArea"/>. Font and
/// colours set on the editor reach the inner TextBox and the TextView by inheritance.
/// </summary>
public sealed class TextEditor : Control
{
    private readonly DockPanel _root;
    private readonly LineNumberMargin _lineNumbers;

    // Its own style key: no theme template may replace the panel added below.
    static TextEditor() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));

    public TextEditor()
    {
        TextArea = new TextArea();
        _lineNumbers = new LineNumberMargin(TextArea.TextView) { Visibility = Visibility.Collapsed };
        DockPanel.SetDock(_lineNumbers, Dock.Left);
        _root = new DockPanel { Children = { _lineNumbers, TextArea } };
        _root.SetBinding(Panel.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        // No template: the panel is the only visual child, which Control measures and arranges.
        AddVisualChild(_root);
        // Focus() lands here and is passed on to the TextBox, so Tab need not stop here too.
        IsTabStop = false;
        TextArea.Box.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? TextChanged;
    public TextArea TextArea { get; }
    public TextDocument Document => TextArea.TextView.Document;
    public TextEditorOptions Options { get; } = new();

    public string Text
    {
        get => TextArea.Box.Text;
        set => TextArea.Box.Text = value;
    }

    public int CaretOffset => TextArea.Box.CaretIndex;
    public int SelectionStart => TextArea.Box.SelectionStart;
    public int SelectionLength => TextArea.Box.SelectionLength;

    public bool ShowLineNumbers
    {
        get => _lineNumbers.Visibility == Visibility.Visible;
        set => _lineNumbers.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Select(int start, int length) => TextArea.Box.Select(start, length);

    /// <summary>The line under a point relative to the editor, or null outside the text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        var view = TextArea.TextView;
        var p = TranslatePoint(point, view);
        if (p.X < 0 || p.Y < 0 || p.X > view.ActualWidth || p.Y > view.ActualHeight) return null;
        var line = view.LineAt(p.Y);
        return line >= 1 && line <= Document.LineCount ? new TextViewPosition(line) : null;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 ? _root : throw new ArgumentOutOfRangeException(nameof(index));

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) TextArea.Box.Focus();
    }
}

/// <summary>Editor options. The stand-in never turns text into links, so these are only kept.</summary>
public sealed class TextEditorOptions
{
    internal TextEditorOptions() { }

    public bool EnableHyperlinks { get; set; }
    public bool EnableEmailHyperlinks { get; set; }
}

/// <summary>A position in the text view; only its 1-based line is needed.</summary>
public readonly struct TextViewPosition
{
    internal TextViewPosition(int line) => Line = line;

    public int Line { get; }
}

/// <summary>The line-number gutter; it draws in the text view's font and follows its scrolling.</summary>
internal sealed class LineNumberMargin : FrameworkElement
{
    private readonly TextView _view;

    public LineNumberMargin(TextView view)
    {
        _view = view;
        ClipToBounds = true;
        // The width depends on the line count, the numbers on the text view's font and scroll.
        _view.Changed += InvalidateMeasure;
        _view.Changed += InvalidateVisual;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Wide enough for the largest line number, at least two digits so it rarely resizes.
        var digits = Math.Max(2, _view.Document.LineCount.ToString(CultureInfo.InvariantCulture).Length);
        return new Size(_view.Format(new string('9', digits), Brushes.Black).Width + 12, 0);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Numbers are dimmed so they do not compete with the text.
        var brush = TextElement.GetForeground(this);
        drawingContext.PushOpacity(0.5);
        var (first, last) = _view.VisibleLines(ActualHeight);
        for (var number = first; number <= last; number++)
        {
            var text = _view.Format(number.ToString(CultureInfo.CurrentCulture), brush);
            var top = _view.TextOrigin.Y + _view.GetVisualTopByDocumentLine(number) - _view.VerticalOffset;
            drawingContext.DrawText(text, new Point(ActualWidth - 8 - text.Width, top));
        }
        drawingContext.Pop();
    }
}
