// Stand-in for AvalonEdit (not served by NuGet here): only the members IxbeRia uses.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>Renderers are drawn under the text.</summary>
public enum KnownLayer { Background }

public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>A visible line, with the colour spans the colorizers recorded for it.</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine line) => FirstDocumentLine = line;

    public DocumentLine FirstDocumentLine { get; }
    internal List<(int Start, int End, Brush Brush)> Spans { get; } = new();
}

/// <summary>
/// Paints the text under the editor's transparent TextBox: renderers, then each visible line in
/// the colours the line transformers chose. It follows the TextBox's scroll offset and viewport,
/// so line n's top is (n - 1) × LineHeight - VerticalOffset.
/// </summary>
public sealed class TextView : FrameworkElement
{
    private readonly List<VisualLine> _visualLines = new();
    private double _measuredLineHeight;

    internal TextView(TextDocument document)
    {
        Document = document;
        ClipToBounds = true;
    }

    public event EventHandler? ScrollOffsetChanged;

    /// <summary>Raised when the text, font or scroll position changes (for the gutter).</summary>
    internal event Action? Changed;

    public TextDocument Document { get; }
    public IList<DocumentColorizingTransformer> LineTransformers { get; } = new List<DocumentColorizingTransformer>();
    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public bool VisualLinesValid { get; private set; }
    public IReadOnlyList<VisualLine> VisualLines => _visualLines;
    public double VerticalOffset { get; private set; }
    public double DocumentHeight => Document.LineCount * LineHeight;
    internal double HorizontalOffset { get; private set; }

    // Where the TextBox puts the first character when unscrolled: WPF insets it by about 2 px,
    // and the value measured after the first layout replaces this guess.
    internal Point TextOrigin { get; private set; } = new(2, 0);

    internal double LineHeight => _measuredLineHeight > 0
        ? _measuredLineHeight
        : TextElement.GetFontFamily(this).LineSpacing * TextElement.GetFontSize(this);

    public double GetVisualTopByDocumentLine(int lineNumber) => (lineNumber - 1) * LineHeight;

    // Everything is painted in one pass, so any layer means a full repaint.
    public void InvalidateLayer(KnownLayer layer) => InvalidateVisual();

    public void Redraw() => InvalidateVisual();

    internal int LineAt(double y) => (int)Math.Floor((y - TextOrigin.Y + VerticalOffset) / LineHeight) + 1;

    /// <summary>First and last document lines that show in a strip of the given height.</summary>
    internal (int First, int Last) VisibleLines(double height) =>
        (Math.Max(1, LineAt(0)), Math.Min(Document.LineCount, LineAt(height)));

    // Same typeface, size and formatting mode as the TextBox, so glyphs land under its caret.
    internal FormattedText Format(string text, Brush brush) => new(text, CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface(TextElement.GetFontFamily(this), TextElement.GetFontStyle(this),
            TextElement.GetFontWeight(this), TextElement.GetFontStretch(this)),
        TextElement.GetFontSize(this), brush, null, TextOptions.GetTextFormattingMode(this),
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    internal void SetText(string text)
    {
        Document.SetText(text);
        Invalidate();
    }

    /// <summary>
    /// Takes over the TextBox's scroll offset and viewport, and measures where it draws its
    /// first character so the painted text sits exactly under its caret.
    /// </summary>
    internal void OnScrolled(ScrollChangedEventArgs e, Rect firstChar)
    {
        (Width, Height) = (e.ViewportWidth, e.ViewportHeight);
        (HorizontalOffset, VerticalOffset) = (e.HorizontalOffset, e.VerticalOffset);
        if (!firstChar.IsEmpty && firstChar.Height > 0)
        {
            _measuredLineHeight = firstChar.Height;
            TextOrigin = new Point(firstChar.X + e.HorizontalOffset, firstChar.Y + e.VerticalOffset);
        }
        Invalidate();
        if (e.HorizontalChange != 0 || e.VerticalChange != 0) ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Font and foreground are inherited TextElement properties; the drawing depends on them.
        if (e.Property.OwnerType == typeof(TextElement)) Invalidate();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Visual lines are rebuilt on every paint, which is cheap for the few visible lines.
        _visualLines.Clear();
        var context = new TextRunContext(Document);
        var (first, last) = VisibleLines(ActualHeight);
        for (var number = first; number <= last; number++)
        {
            var line = new VisualLine(Document.GetLineByNumber(number));
            foreach (var transformer in LineTransformers) transformer.Colorize(line, context);
            _visualLines.Add(line);
        }
        VisualLinesValid = true;

        // Renderers work in line coordinates (line 1 at y = 0), so shift to where the text starts.
        drawingContext.PushTransform(new TranslateTransform(0, TextOrigin.Y));
        foreach (var renderer in BackgroundRenderers) renderer.Draw(this, drawingContext);
        foreach (var line in _visualLines) DrawLine(drawingContext, line);
        drawingContext.Pop();
    }

    private void DrawLine(DrawingContext drawingContext, VisualLine line)
    {
        var docLine = line.FirstDocumentLine;
        if (docLine.Length == 0) return;
        var text = Format(Document.GetText(docLine), TextElement.GetForeground(this));
        foreach (var (start, end, brush) in line.Spans)
        {
            var from = Math.Max(start, docLine.Offset);
            var to = Math.Min(end, docLine.EndOffset);
            if (to > from) text.SetForegroundBrush(brush, from - docLine.Offset, to - from);
        }
        var top = GetVisualTopByDocumentLine(docLine.LineNumber) - VerticalOffset;
        drawingContext.DrawText(text, new Point(TextOrigin.X - HorizontalOffset, top));
    }

    private void Invalidate()
    {
        VisualLinesValid = false;
        InvalidateVisual();
        Changed?.Invoke();
    }
}
