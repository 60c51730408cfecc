/*
 * Fills a Word minutes template for one meeting. Placeholder pairs go to OfficeWriter.AdaptWord
 * with sourcePath and destinationPath, then the file at destinationPath is reopened for editing.
 * In the table whose header row names item, description and action, every row below that header is
 * replaced by one shaded row per section and one row per bullet line. Afterwards the meeting line
 * in the title table and matching footer paragraphs are rewritten, and the main part is saved.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Syderio.Modules.AiAssistant.Services;

public static class MeetingMinutesDocumentWriter
{
    public static void Write(
        string sourcePath,
        string destinationPath,
        string projectName,
        string meetingType,
        int meetingNumber,
        DateTime meetingDate,
        string venue,
        IReadOnlyList<MinutesSection> sections)
    {
        // CONTRACT_NO gets an empty replacement. The other placeholders get project and meeting
        // text that UpdateMeetingHeader and UpdateFooters later write again in similar formats.
        OfficeWriter.AdaptWord(
            sourcePath,
            destinationPath,
            new[]
            {
                ("{CONTRACT_NO}", ""),
                ("{CONTRACT_DESCRIPTION}", projectName),
                ("{MEETING_HEADER}", $"{meetingType.ToUpperInvariant()} {meetingNumber} - {meetingDate:dd MMMM yyyy}"),
                ("{FOOTER_TEXT}", $"{projectName} - {meetingType} {meetingNumber}")
            },
            null,
            false);

        using var document = WordprocessingDocument.Open(destinationPath, true);
        var main = document.MainDocumentPart ?? throw new InvalidDataException("Minutes document has no main part.");
        var body = main.Document.Body ?? throw new InvalidDataException("Minutes document has no body.");
        // Nested tables are searched too. A template with no header row fails here, so no document
        // is written without its minutes table.
        var table = body.Descendants<Table>().FirstOrDefault(IsMinutesTable)
            ?? throw new InvalidDataException("The minutes template has no ITEM / DESCRIPTION / ACTION table.");
        var rows = table.Elements<TableRow>().ToList();
        if (rows.Count == 0) throw new InvalidDataException("The minutes table has no header row.");

        // This cannot throw, because IsMinutesTable already found a header row. The row after the
        // header is captured before removal and is used only for its row properties; it is null
        // when the header is the last row.
        var header = rows.First(IsMinutesHeaderRow);
        var furnishedRow = rows.SkipWhile(r => r != header).Skip(1).FirstOrDefault();
        // Rows above the header stay. All rows after it are deleted, so the template's sample rows
        // never mix with the generated ones.
        var inTable = false;
        foreach (var row in rows)
        {
            if (row == header) { inTable = true; continue; }
            if (!inTable) continue;
            row.Remove();
        }

        // With meetingNumber 7, the second section's heading row is "7/2" and its third bullet is
        // "7/2.3". Bullet numbers restart in each section, and a section with no bullets still
        // gets its heading row.
        var sectionNumber = 0;
        foreach (var section in sections)
        {
            sectionNumber++;
            table.Append(CreateRow(header, furnishedRow, $"{meetingNumber}/{sectionNumber}", section.Heading.ToUpperInvariant(), "INFO", true));
            var bulletNumber = 0;
            foreach (var bullet in SplitBullets(section.Body))
            {
                bulletNumber++;
                var (description, action) = SplitAction(bullet);
                table.Append(CreateRow(header, furnishedRow, $"{meetingNumber}/{sectionNumber}.{bulletNumber}", description, action, false));
            }
        }

        UpdateMeetingHeader(body, meetingType, meetingNumber, meetingDate, venue);
        UpdateFooters(main, projectName, meetingType, meetingNumber);
        main.Document.Save();
    }

    private static bool IsMinutesTable(Table table) => table.Elements<TableRow>().Any(IsMinutesHeaderRow);
    private static bool IsMinutesHeaderRow(TableRow row)
    {
        var text = string.Join(" ", row.Elements<TableCell>().Select(CellText));
        return text.Contains("item", StringComparison.OrdinalIgnoreCase)
            && text.Contains("description", StringComparison.OrdinalIgnoreCase)
            && text.Contains("action", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each row gets three cells styled from the first three header cells. A missing header cell
    /// gives null, and CreateCell then uses empty properties.
    /// </summary>
    private static TableRow CreateRow(TableRow header, TableRow? prototype, string item, string description, string action, bool heading)
    {
        var row = new TableRow();
        if (prototype?.TableRowProperties != null)
            row.TableRowProperties = (TableRowProperties)prototype.TableRowProperties.CloneNode(true);
        var headerCells = header.Elements<TableCell>().ToList();
        row.Append(CreateCell(headerCells.ElementAtOrDefault(0), item, heading, heading));
        row.Append(CreateCell(headerCells.ElementAtOrDefault(1), description, heading, heading));
        row.Append(CreateCell(headerCells.ElementAtOrDefault(2), action, heading, heading));
        return row;
    }

    private static TableCell CreateCell(TableCell? headerCell, string text, bool bold, bool shade)
    {
        var cell = new TableCell();
        if (headerCell?.TableCellProperties != null)
            cell.TableCellProperties = (TableCellProperties)headerCell.TableCellProperties.CloneNode(true);
        else
            cell.TableCellProperties = new TableCellProperties();

        // Inherited shading is removed first, so a heading cell ends up with exactly one grey
        // fill.
        if (shade)
        {
            cell.TableCellProperties.RemoveAllChildren<Shading>();
            cell.TableCellProperties.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = "D9D9D9" });
        }

        var run = new Run();
        var properties = new RunProperties();
        if (bold) properties.Append(new Bold());
        // FontSize is measured in half-points, so "20" gives 10 pt text.
        properties.Append(new FontSize { Val = "20" });
        run.Append(properties);
        run.Append(new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve });
        cell.Append(new Paragraph(run));
        return cell;
    }

    /// <summary>
    /// A null body gives no bullets. Lines are trimmed, blank lines are dropped and one leading "-
    /// " is stripped. Only "\r\n" is normalised; a lone "\r" stays inside its line.
    /// </summary>
    private static IEnumerable<string> SplitBullets(string body) => (body ?? "")
        .Replace("\r\n", "\n")
        .Split('\n')
        .Select(line => line.Trim())
        .Where(line => line.Length > 0)
        .Select(line => line.StartsWith("- ", StringComparison.Ordinal) ? line[2..].Trim() : line);

    /// <summary>
    /// The split is on the last "||", so "A || B || CLIENT" gives "A || B" and "CLIENT". With no
    /// separator, or nothing after it, the action is "INFO".
    /// </summary>
    private static (string Description, string Action) SplitAction(string line)
    {
        var index = line.LastIndexOf("||", StringComparison.Ordinal);
        if (index < 0) return (line, "INFO");
        var description = line[..index].Trim();
        var action = line[(index + 2)..].Trim();
        return (description, string.IsNullOrWhiteSpace(action) ? "INFO" : action);
    }

    /// <summary>
    /// Only top-level tables are scanned. In the first table with a "MINUTES OF MEETINGS" row, the
    /// first cell of the last row is replaced, the venue is added when one is given, and the loop
    /// then stops.
    /// </summary>
    private static void UpdateMeetingHeader(Body body, string meetingType, int number, DateTime date, string venue)
    {
        foreach (var table in body.Elements<Table>().Where(table => !IsMinutesTable(table)))
        {
            var rows = table.Elements<TableRow>().ToList();
            if (!rows.Any(r => CellText(r).Contains("MINUTES OF MEETINGS", StringComparison.OrdinalIgnoreCase)))
                continue;

            var target = rows.LastOrDefault()?.Elements<TableCell>().FirstOrDefault();
            if (target == null) break;
            var text = $"{meetingType.ToUpperInvariant()} {number} - {date:dd MMMM yyyy}";
            if (!string.IsNullOrWhiteSpace(venue)) text += $" - {venue}";
            SetCellText(target, text, true);
            break;
        }
    }

    private static void UpdateFooters(MainDocumentPart main, string project, string type, int number)
    {
        var footerText = $"{project} - {type} {number}";
        // A paragraph counts if its text mentions "meeting" or "minute" in any case. Its first
        // Text receives the footer and later Text elements are blanked, so the first run's
        // formatting stays. Each footer part is saved only if it changed.
        foreach (var footerPart in main.FooterParts)
        {
            var dirty = false;
            foreach (var paragraph in footerPart.Footer.Descendants<Paragraph>())
            {
                var text = string.Concat(paragraph.Descendants<Text>().Select(t => t.Text));
                if (!text.Contains("meeting", StringComparison.OrdinalIgnoreCase)
                    && !text.Contains("minute", StringComparison.OrdinalIgnoreCase))
                    continue;

                var texts = paragraph.Descendants<Text>().ToList();
                if (texts.Count == 0) continue;
                texts[0].Text = footerText;
                for (var i = 1; i < texts.Count; i++) texts[i].Text = "";
                dirty = true;
            }
            if (dirty) footerPart.Footer.Save();
        }
    }

    /// <summary>
    /// Existing paragraphs are dropped, but the cell's properties, such as width, are kept.
    /// </summary>
    private static void SetCellText(TableCell cell, string text, bool bold)
    {
        cell.RemoveAllChildren<Paragraph>();
        var run = new Run();
        if (bold) run.Append(new RunProperties(new Bold()));
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        cell.Append(new Paragraph(run));
    }

    /// <summary>
    /// Header detection joins these per-cell results with spaces, so words from adjacent cells stay
    /// apart.
    /// </summary>
    private static string CellText(OpenXmlElement element) =>
        string.Concat(element.Descendants<Text>().Select(t => t.Text)).Trim();
}
