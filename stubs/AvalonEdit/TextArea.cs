// Stand-in for AvalonEdit (not served by NuGet here): only the members IxbeRia uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit;

/// <summary>
/// The editing surface: a TextBox with transparent text handles typing, caret, selection,
/// undo and scrolling, and the TextView underneath paints the coloured text and backgrounds.
/// </summary>
public sealed class TextArea : Grid
{
    internal TextArea()
    {
        TextView = new TextView(new TextDocument())
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Box = new TextBox
        {
            // An empty style keeps the app's TextBox theme (padding, template) out, so the
            // viewport starts at the top-left corner, where the TextView is.
            Style = new Style(typeof(TextBox)),
            Foreground = Brushes.Transparent,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            AcceptsReturn = true,
            AcceptsTab = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Caret = new Caret(this);
        // The box paints only the caret and the selection; the caret takes the text colour.
        Box.SetBinding(TextBoxBase.CaretBrushProperty,
            new Binding { Source = this, Path = new PropertyPath(TextElement.ForegroundProperty) });
        Box.TextChanged += (_, _) => Sync();
        Box.SelectionChanged += (_, _) => Sync();
        // handledEventsToo: the box's own scroll handling must not hide the change from the view.
        Box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(
            (_, e) => TextView.OnScrolled(e, Box.GetRectFromCharacterIndex(0))), true);
        Children.Add(TextView);
        Children.Add(Box);
    }

    public TextView TextView { get; }
    public Caret Caret { get; }

    public Brush SelectionBrush
    {
        get => Box.SelectionBrush;
        set => Box.SelectionBrush = value;
    }

    // The TextBox paints the selection as a plain highlight: no border, text keeps its colours,
    // which is what null means for these two. Other values are kept but not drawn.
    public Pen? SelectionBorder { get; set; }
    public Brush? SelectionForeground { get; set; }

    internal TextBox Box { get; }

    // SelectionChanged may come before TextChanged, so either one brings the document up to date
    // before the caret reports a move.
    private void Sync()
    {
        var text = Box.Text;
        if (text != TextView.Document.Text) TextView.SetText(text);
        Caret.Update();
    }
}

/// <summary>The caret of the inner TextBox, reported by line.</summary>
public sealed class Caret
{
    private readonly TextArea _area;
    private int _offset;

    internal Caret(TextArea area) => _area = area;

    public event EventHandler? PositionChanged;

    public int Line => _area.TextView.Document.GetLineByOffset(_area.Box.CaretIndex).LineNumber;

    /// <summary>Called after every edit and selection change; raises the event only on a move.</summary>
    internal void Update()
    {
        if (_area.Box.CaretIndex == _offset) return;
        _offset = _area.Box.CaretIndex;
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }
}
