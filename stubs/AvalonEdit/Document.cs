// Stand-in for AvalonEdit (not served by NuGet here): only the members IxbeRia uses.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// The editor's text split into lines. The whole text is replaced after every edit, which is
/// cheap for script-sized documents and keeps the line table trivially in sync.
/// </summary>
public sealed class TextDocument
{
    private readonly List<DocumentLine> _lines = new() { new DocumentLine(1, 0, 0) };
    private string _text = "";

    internal TextDocument() { }

    public int LineCount => _lines.Count;
    internal string Text => _text;

    public DocumentLine GetLineByNumber(int number) => _lines[number - 1];

    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, _text.Length);
        // Line 1 starts at 0, so a line is always found.
        return _lines.FindLast(line => line.Offset <= offset)!;
    }

    public string GetText(DocumentLine line) => _text.Substring(line.Offset, line.Length);

    public string GetText(int offset, int length) => _text.Substring(offset, length);

    internal void SetText(string text)
    {
        _text = text;
        _lines.Clear();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\r' && text[i] != '\n') continue;
            _lines.Add(new DocumentLine(_lines.Count + 1, start, i - start));
            // "\r\n" is a single line break.
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            start = i + 1;
        }
        _lines.Add(new DocumentLine(_lines.Count + 1, start, text.Length - start));
    }
}

/// <summary>One line of a <see cref="TextDocument"/>; Length excludes the line break.</summary>
public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber, int offset, int length) =>
        (LineNumber, Offset, Length) = (lineNumber, offset, length);

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;
}

/// <summary>A plain range of document offsets.</summary>
public sealed class TextSegment
{
    public int StartOffset { get; set; }
    public int EndOffset { get; set; }
}
