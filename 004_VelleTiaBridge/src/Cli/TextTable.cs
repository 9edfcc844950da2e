using System.Linq;

namespace VelleTia.Bridge.Cli;

/// <summary>The column lists the commands print, padded to align.</summary>
internal sealed class TextTable(params string[] headers)
{
    private readonly string[] _headers = headers;
    private readonly List<string[]> _rows = [];

    /// <summary>Add a row.</summary>
    public void Add(params string[] cells) => _rows.Add(cells);

    /// <summary>Print the headers and the rows, each column padded to its widest cell.</summary>
    public void WriteTo(TextWriter output)
    {
        // Each column's width is the longest of its header and its cells; every row must have at
        // least as many cells as there are headers, or indexing throws.
        var widths = _headers
            .Select((header, column) => _rows.Select(row => row[column].Length).Prepend(header.Length).Max())
            .ToArray();

        Write(output, _headers, widths);
        foreach (var row in _rows)
        {
            Write(output, row, widths);
        }
    }

    /// <summary>
    /// Two spaces separate columns, and TrimEnd drops the padding of the last column so lines carry
    /// no trailing blanks.
    /// </summary>
    private static void Write(TextWriter output, string[] cells, int[] widths) => output.WriteLine(
        string.Join("  ", cells.Select((cell, column) => cell.PadRight(widths[column]))).TrimEnd());
}
