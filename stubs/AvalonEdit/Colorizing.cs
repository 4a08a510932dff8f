// Stand-in for AvalonEdit (not served by NuGet here): only the members IxbeRia uses.
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>
/// Base for colorizers: the text view calls ColorizeLine for each visible line, and each
/// ChangeLinePart call records a foreground colour for a span of that line.
/// </summary>
public abstract class DocumentColorizingTransformer
{
    private VisualLine? _line;
    private TextRunContext? _context;

    protected TextRunContext CurrentContext =>
        _context ?? throw new InvalidOperationException("Only available inside ColorizeLine.");

    protected abstract void ColorizeLine(DocumentLine line);

    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        if (_line is null) throw new InvalidOperationException("Only available inside ColorizeLine.");
        var element = new VisualLineElement();
        action(element);
        if (element.TextRunProperties.Foreground is { } brush) _line.Spans.Add((startOffset, endOffset, brush));
    }

    internal void Colorize(VisualLine line, TextRunContext context)
    {
        (_line, _context) = (line, context);
        ColorizeLine(line.FirstDocumentLine);
        (_line, _context) = (null, null);
    }
}

/// <summary>What a colorizer can see while it runs.</summary>
public sealed class TextRunContext
{
    internal TextRunContext(TextDocument document) => Document = document;

    public TextDocument Document { get; }
}

/// <summary>A span of a line handed to a ChangeLinePart action.</summary>
public sealed class VisualLineElement
{
    internal VisualLineElement() { }

    public LinePartProperties TextRunProperties { get; } = new();
}

/// <summary>The formatting a colorizer may change on a span: only the foreground here.</summary>
public sealed class LinePartProperties
{
    internal LinePartProperties() { }

    internal Brush? Foreground { get; private set; }

    public void SetForegroundBrush(Brush brush) => Foreground = brush;
}
