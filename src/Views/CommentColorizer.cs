using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxbeRia.Views;

/// <summary>Static helpers shared by the editor's visual-line logic.</summary>
internal static class ScriptBlocks
{
    /// <summary>True when the line holds nothing but whitespace, used as a separator.</summary>
    public static bool IsBlank(string line) => line.Trim('\r', '\n', ' ', '\t').Length is 0;

    /// <summary>
    /// Resolves the block containing <paramref name="lineNumber"/>, expanding
    /// across consecutive non-blank lines.
    /// </summary>
    public static bool TryGetBlock(TextDocument doc, int lineNumber, out int firstLine, out int lastLine)
    {
        firstLine = lastLine = lineNumber;
        if (lineNumber < 1 || lineNumber > doc.LineCount)
            return false;

        // A blank line belongs to no block, so the caller gets false with both bounds left at that
        // line.
        if (IsBlank(doc.GetText(doc.GetLineByNumber(lineNumber))))
            return false;

        // Expands upward and then downward until a blank line or the document edge, e.g. lines 4–6
        // with blanks at 3 and 7 give first 4, last 6 for any of them.
        while (firstLine > 1 && !IsBlank(doc.GetText(doc.GetLineByNumber(firstLine - 1))))
            firstLine--;

        while (lastLine < doc.LineCount && !IsBlank(doc.GetText(doc.GetLineByNumber(lastLine + 1))))
            lastLine++;

        return true;
    }

    /// <summary>Resolves a colour from the app's theme resources.</summary>
    public static Brush? ThemeBrush(string key) =>
        Application.Current?.TryFindResource(key) as Brush;
}

/// <summary>
/// Colours comments (everything from a single quote on) with the theme's comment brush.
/// </summary>
internal sealed class CommentColorizer : DocumentColorizingTransformer
{
    protected override void ColorizeLine(DocumentLine line)
    {
        var text = CurrentContext.Document.GetText(line);
        // Only the first quote counts, so a quote inside a string literal also starts the
        // colouring.
        var quote = text.IndexOf('\'');
        // Without the theme's comment brush the line keeps its default colours.
        if (quote < 0 || ScriptBlocks.ThemeBrush("T.Comment") is not { } green)
            return;

        ChangeLinePart(line.Offset + quote, line.EndOffset, element =>
        {
            element.TextRunProperties.SetForegroundBrush(green);
        });
    }
}

/// <summary>
/// Draws the rounded halo behind each execution block, outlining the one the caret is inside.
/// On top of that, a short-lived theme colour fades over the entire block to signal "what just ran".
/// </summary>
internal sealed class BlockHaloRenderer : IBackgroundRenderer
{
    /// <summary>How long the per-block flash takes to fade out, in milliseconds.</summary>
    private const int FlashDurationMs = 750;

    private readonly TextEditor _editor;

    private int _flashStart = -1;
    private int _flashEnd = -1;
    private DateTime _flashStartTime;

    public BlockHaloRenderer(TextEditor editor) => _editor = editor;

    public KnownLayer Layer => KnownLayer.Background;

    /// <summary>
    /// Line number the mouse is currently over (1-based), or null for none.
    /// Callers must invalidate the editor's view to refresh this overlay.
    /// </summary>
    public int? HoverLine { get; set; }

    public void FlashRange(int start, int length)
    {
        _flashStart = start;
        // The range is half-open: end is one past the last flashed offset.
        _flashEnd = start + length;
        _flashStartTime = DateTime.UtcNow;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var doc = textView.Document;
        if (doc is null || !textView.VisualLinesValid || textView.VisualLines.Count is 0)
            return;

        var haloBrush = ScriptBlocks.ThemeBrush("T.Halo");
        var hoverBrush = ScriptBlocks.ThemeBrush("T.HaloHover");
        var borderBrush = ScriptBlocks.ThemeBrush("T.HaloBorder");
        var flashBrush = ScriptBlocks.ThemeBrush("T.HaloFlash");
        // The halo brush is required; hover, border and flash brushes are each optional and their
        // parts are skipped when absent.
        if (haloBrush is null) return;
        var outline = borderBrush is null ? null : new Pen(borderBrush, 1);

        var hasCaretBlock = ScriptBlocks.TryGetBlock(doc, _editor.TextArea.Caret.Line, out var caretFirst, out _);

        var flashActive = _flashStart >= 0;
        var flashOpacity = 0d;
        if (flashActive)
        {
            var elapsed = (DateTime.UtcNow - _flashStartTime).TotalMilliseconds;
            if (elapsed >= FlashDurationMs)
            {
                flashActive = false;
                // Clearing the start ends the flash so later draws stop scheduling repaints.
                _flashStart = -1;
            }
            else
            {
                // Opacity fades linearly from 1 to 0, e.g. 375 ms into a 750 ms flash gives 0.5.
                flashOpacity = 1 - elapsed / FlashDurationMs;
            }
        }

        // Group the visible lines into non-blank blocks.
        var drawnUntil = 0;
        foreach (var visualLine in textView.VisualLines)
        {
            var first = visualLine.FirstDocumentLine.LineNumber;
            // A block that spans several visible lines is drawn once; later lines up to its end
            // are skipped.
            if (first <= drawnUntil) continue;
            if (!ScriptBlocks.TryGetBlock(doc, first, out var blockFirst, out var blockLast))
            {
                drawnUntil = first;
                continue;
            }
            drawnUntil = blockLast;

            var segment = new TextSegment
            {
                StartOffset = doc.GetLineByNumber(blockFirst).Offset,
                EndOffset = doc.GetLineByNumber(blockLast).EndOffset,
            };

            var top = textView.GetVisualTopByDocumentLine(blockFirst) - textView.VerticalOffset;
            // The bottom is the top of the line after the block, or the document height for the
            // last block, so the halo covers the whole final line.
            var bottom = (blockLast < doc.LineCount
                ? textView.GetVisualTopByDocumentLine(blockLast + 1)
                : textView.DocumentHeight) - textView.VerticalOffset;

            // Half-pixel offsets with rounded edges keep the 1-pixel border crisp; the inset keeps
            // the outline inside the view.
            var rect = new Rect(1.5, Math.Round(top) + 0.5,
                Math.Max(0, Math.Round(textView.ActualWidth) - 3),
                Math.Max(0, Math.Round(bottom - top) - 1));
            if (rect.Height <= 0 || rect.Width <= 0)
                continue;

            var geometry = new RectangleGeometry(rect, 6, 6);
            geometry.Freeze();

            var isCurrent = hasCaretBlock && blockFirst == caretFirst;
            var isHovered = hoverBrush is not null && HoverLine.HasValue
                && HoverLine.Value >= blockFirst && HoverLine.Value <= blockLast;
            drawingContext.DrawGeometry(isHovered ? hoverBrush : haloBrush,
                isCurrent ? outline : null, geometry);

            // The flash covers any block that overlaps the flashed range, not just the exact
            // offsets.
            if (flashActive && flashBrush is not null
                && segment.StartOffset < _flashEnd && segment.EndOffset > _flashStart)
            {
                // The theme brush may be frozen and shared, so a clone carries the per-frame
                // opacity.
                var full = flashBrush.Clone();
                full.Opacity = flashOpacity;
                full.Freeze();
                drawingContext.DrawGeometry(full,
                    null, geometry);
            }
        }

        if (flashActive)
        {
            // Queuing another background repaint drives the fade frame by frame until the flash
            // expires.
            textView.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                textView.InvalidateLayer(KnownLayer.Background);
            }));
        }
    }
}
