using System;

namespace Syderio.Services;

/// <summary>
/// Chooses which part of the open Word document or Excel sheet is read as the area of work:
/// the text around the selection, the cells around the active cell.
/// </summary>
internal static class ActiveWorkContentReader
{
    internal readonly record struct WordWindow(int Start, int Length);
    internal readonly record struct ExcelWindow(int FirstRow, int RowCount, int FirstColumn, int ColumnCount);

    /// <summary>True when both names are given and name the same file.</summary>
    internal static bool OfficeDocumentMatches(string documentName, string selectionDocumentName) =>
        !string.IsNullOrWhiteSpace(documentName)
        && string.Equals(documentName.Trim(), selectionDocumentName?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A window of at most budget characters around the area of interest (newStart to newEnd),
    /// kept inside the document. An area longer than the budget is read from its start.
    /// </summary>
    internal static WordWindow ChooseWordWindow(int documentEnd, int selectionStart, int selectionEnd, int newStart, int newEnd, int budget)
    {
        documentEnd = Math.Max(0, documentEnd);
        int areaStart = Math.Clamp(Math.Min(newStart, newEnd), 0, documentEnd);
        int areaEnd = Math.Clamp(Math.Max(newStart, newEnd), areaStart, documentEnd);
        if (areaEnd - areaStart >= budget) return new WordWindow(areaStart, budget);
        int start = Math.Max(0, areaStart - (budget - (areaEnd - areaStart)) / 2);
        int end = Math.Min(documentEnd, start + budget);
        start = Math.Max(0, end - budget);
        return new WordWindow(start, end - start);
    }

    /// <summary>
    /// The cells around the active cell: 20 rows by 8 columns, or 60 by 16 for the expanded read,
    /// starting no further up or left than row and column 1.
    /// </summary>
    internal static ExcelWindow ChooseExcelWindow(int activeRow, int activeColumn, bool expanded)
    {
        int rows = expanded ? 60 : 20, columns = expanded ? 16 : 8;
        return new ExcelWindow(Math.Max(1, activeRow - rows / 2), rows, Math.Max(1, activeColumn - columns / 2), columns);
    }
}
