// Stand-in for Microsoft.VisualBasic.FileIO.TextFieldParser: the members NativeImport.Csv calls.
using System.Text;

namespace Microsoft.VisualBasic.FileIO;

public class TextFieldParser(string path) : IDisposable
{
    readonly StreamReader reader = new(path, Encoding.UTF8, true);
    public string[]? Delimiters { get; set; }
    public bool HasFieldsEnclosedInQuotes { get; set; } = true;
    public bool TrimWhiteSpace { get; set; } = true;

    public bool EndOfData
    {
        get
        {
            while (reader.Peek() is '\r' or '\n') reader.Read();
            return reader.Peek() < 0;
        }
    }

    public string[]? ReadFields()
    {
        if (EndOfData) return null;
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, wasQuoted = false;
        var line = reader.ReadLine()!;
        for (int i = 0; ; i++)
        {
            if (i == line.Length)
            {
                if (!quoted) break;
                var next = reader.ReadLine() ?? throw new InvalidDataException("Niezamknięty cudzysłów w CSV.");
                field.Append('\n'); line = next; i = -1; continue;
            }
            char c = line[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"' && HasFieldsEnclosedInQuotes && field.ToString().Trim().Length == 0) { quoted = wasQuoted = true; field.Clear(); }
            else if (Delimiters?.FirstOrDefault(d => string.CompareOrdinal(line, i, d, 0, d.Length) == 0) is { } d) { Add(); i += d.Length - 1; }
            else field.Append(c);
        }
        Add();
        return [.. fields];

        void Add()
        {
            var text = field.ToString();
            fields.Add(TrimWhiteSpace && !wasQuoted ? text.Trim() : text);
            field.Clear(); wasQuoted = false;
        }
    }

    public void Dispose() => reader.Dispose();
}
