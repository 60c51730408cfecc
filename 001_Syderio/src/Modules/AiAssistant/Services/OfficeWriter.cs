using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using Workbook = DocumentFormat.OpenXml.Spreadsheet.Workbook;
using Worksheet = DocumentFormat.OpenXml.Spreadsheet.Worksheet;
using SheetData = DocumentFormat.OpenXml.Spreadsheet.SheetData;
using Sheets = DocumentFormat.OpenXml.Spreadsheet.Sheets;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using CellValues = DocumentFormat.OpenXml.Spreadsheet.CellValues;
using InlineString = DocumentFormat.OpenXml.Spreadsheet.InlineString;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Пишет документы Word и Excel локально из заготовок нейросети
    /// (OpenXML SDK).
    /// </summary>
    public static class OfficeWriter
    {
        /// <summary>
        /// Word: для каждого раздела — абзац-заголовок (bold) + абзацы с текстом.
        /// title — необязательный главный заголовок в начале.
        /// </summary>
        public static void WriteWord(string path, string? title,
            IEnumerable<(string Heading, string Text)> sections)
        {
            using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            var main = doc.AddMainDocumentPart();
            main.Document = new Document();
            var body = main.Document.AppendChild(new Body());

            if (!string.IsNullOrWhiteSpace(title))
                body.AppendChild(Para(title!, bold: true, halfPt: 32));

            foreach (var (heading, text) in sections)
            {
                if (!string.IsNullOrWhiteSpace(heading))
                    body.AppendChild(Para(heading, bold: true, halfPt: 26));          // 13pt
                // Each line becomes its own paragraph; CRLF is normalised first so no stray \r
                // stays in the text. An empty line gives an empty paragraph.
                foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
                    body.AppendChild(Para(line, bold: false, halfPt: 22));             // 11pt
            }
            main.Document.Save();
        }

        private static Paragraph Para(string text, bool bold, int halfPt)
        {
            var props = new RunProperties();
            if (bold) props.Append(new Bold());
            // FontSize is in half-points: 22 is 11pt, 26 is 13pt, 32 is 16pt.
            props.Append(new FontSize { Val = halfPt.ToString() });
            // Preserve keeps leading and trailing spaces in the line as written.
            return new Paragraph(new Run(props,
                new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve }));
        }

        /// <summary>
        /// Result of filling a template: how many replacements applied and which
        /// expected fragments were not found in the document (so they could not be filled).
        /// </summary>
        public sealed record AdaptResult(int Replaced, List<string> Missed);

        /// <summary>
        /// Заполнить существующий Word-шаблон: копируем исходный файл в destPath и в каждом абзаце
        /// тела, шапок и подвалов заменяем найденные фрагменты на ответы. Всё прочее
        /// (картинки, поля, форматирование) сохраняется как есть.
        /// </summary>
        /// <param name="sourcePath">Исходный шаблон.</param>
        /// <param name="destPath">Куда сохранить.</param>
        /// <param name="replacements">
        /// (find, replace): find — найденный нейросетью фрагмент шаблона (буквально), replace —
        /// что туда подставить (ответ пользователя/ИИ).
        /// </param>
        /// <param name="appendSections">Разделы, которых не было в шаблоне — дописать в конец.</param>
        /// <param name="rebuildBody">
        /// Очистить из тела все абзацы и таблицы без картинок перед заполнением
        /// (картинки сохраняются, колонтитулы не трогаются).
        /// `false` — бережное заполнение шаблона.
        /// </param>
        public static AdaptResult AdaptWord(string sourcePath, string destPath,
            IEnumerable<(string Find, string Replace)> replacements,
            IEnumerable<(string Heading, string Text)>? appendSections = null,
            bool rebuildBody = false)
        {
            // Work on a copy so the template stays unchanged; an existing file at destPath is
            // overwritten.
            File.Copy(sourcePath, destPath, overwrite: true);

            // Пары (find, replace) с непустым find; пустой replace заменяется на "".
            var repl = new List<(string Find, string Replace)>();
            // Empty finds are dropped: Contains("") is always true and string.Replace rejects an
            // empty old value.
            if (replacements != null)
                foreach (var r in replacements)
                    if (!string.IsNullOrEmpty(r.Find))
                        repl.Add((r.Find, r.Replace ?? ""));
            int replaced = 0;
            var hitFinds = new HashSet<string>();

            using (var doc = WordprocessingDocument.Open(destPath, true))
            {
                var main = doc.MainDocumentPart;
                // A package with no main body is left as copied, and every find is then reported
                // as missed.
                if (main?.Document?.Body != null)
                {
                    var body = main.Document.Body;

                    // Убрать из тела абзацы и таблицы без картинок перед заполнением.
                    if (rebuildBody)
                    {
                        // ToList materialises the selection before removal; removing children
                        // while enumerating ChildElements directly would disturb the enumeration.
                        // Only top-level paragraphs and tables are removed, and any that hold a
                        // Drawing or legacy Picture stay, along with their text, which is still
                        // subject to replacement.
                        foreach (var el in body.ChildElements
                            .Where(el => el is Paragraph || el is Table)
                            .Where(el => !el.Descendants<Drawing>().Any()
                                      && !el.Descendants<Picture>().Any())
                            .ToList())
                            el.Remove();
                    }

                    // Абзацы: тело + шапки/подвалы
                    var paragraphs = new List<Paragraph>();
                    // Descendants includes paragraphs inside table cells and text boxes, so those
                    // are filled too.
                    paragraphs.AddRange(body.Descendants<Paragraph>());
                    foreach (var hp in main.HeaderParts)
                        if (hp.Header != null) paragraphs.AddRange(hp.Header.Descendants<Paragraph>());
                    foreach (var fp in main.FooterParts)
                        if (fp.Footer != null) paragraphs.AddRange(fp.Footer.Descendants<Paragraph>());

                    foreach (var p in paragraphs)
                        replaced += ReplaceInParagraph(p, repl, hitFinds);

                    // Разделы, которых не было в шаблоне, — дописать в конец (перед свойствами раздела).
                    if (appendSections != null)
                    {
                        // New paragraphs must go before the body's final sectPr, which Word
                        // expects as the body's last child; with no sectPr they are simply
                        // appended.
                        var secPr = body.Elements<SectionProperties>().LastOrDefault();
                        foreach (var (heading, text) in appendSections)
                        {
                            if (!string.IsNullOrWhiteSpace(heading))
                                InsertPara(body, secPr, Para(heading, bold: true, halfPt: 26));
                            foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
                                InsertPara(body, secPr, Para(line, bold: false, halfPt: 22));
                        }
                    }
                    main.Document.Save();
                }
            }
            // A find is missed only if no paragraph in the body, headers or footers contained it.
            // Duplicate finds in the input are reported once.
            var missed = repl.Select(r => r.Find).Distinct().Where(f => !hitFinds.Contains(f)).ToList();
            return new AdaptResult(replaced, missed);
        }

        private static void InsertPara(Body body, SectionProperties? sectPr, Paragraph para)
        {
            if (sectPr != null) body.InsertBefore(para, sectPr); else body.AppendChild(para);
        }

        /// <summary>
        /// Для одного абзаца: склеиваем текст всех <c>Text</c>, применяем к склейке все найденные
        /// пары (find→replace), результат кладём в первый <c>Text</c>, остальные очищаем.
        /// Если ничего не изменилось, абзац не трогаем.
        /// </summary>
        /// <returns>Сколько пар было применено.</returns>
        private static int ReplaceInParagraph(Paragraph p, List<(string Find, string Replace)> repl, HashSet<string> hitFinds)
        {
            if (repl.Count == 0) return 0;
            var run = p.Descendants<Text>().ToList();
            if (run.Count == 0) return 0;
            // Concatenate all Text nodes so a find that spans several runs (Word often splits text
            // by formatting or spell-check marks) still matches as one string.
            string joined = string.Concat(run.Select(t => t.Text));
            if (string.IsNullOrEmpty(joined)) return 0;

            string newText = joined;
            int hit = 0;
            foreach (var rp in repl)
                if (newText.Contains(rp.Find)) { newText = newText.Replace(rp.Find, rp.Replace); hit++; hitFinds.Add(rp.Find); }
            // A pair can count as a hit yet leave the text unchanged (find equals replace), so the
            // paragraph is only rewritten when the text actually differs; then it returns 0,
            // though hitFinds still records the find.
            if (hit == 0 || newText == joined) return 0;

            // All replaced text lands in the first Text node and takes its run formatting;
            // formatting of the later runs no longer applies to any text in this paragraph.
            run[0].Text = newText;     // весь текст — в первый элемент
            // Preserve keeps leading, trailing and repeated spaces that a replacement may carry;
            // without it Word may collapse them.
            run[0].Space = SpaceProcessingModeValues.Preserve;
            for (int i = 1; i < run.Count; i++) run[i].Text = ""; // остальные элементы абзаца очищаем
            return hit;
        }

        /// <summary>
        /// Excel: в лист sheetName — строка headers, затем строки rows.
        /// </summary>
        public static void WriteExcel(string path, string sheetName,
            IEnumerable<string>? headers, IEnumerable<IEnumerable<string>>? rows)
        {
            using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
            var wbPart = doc.AddWorkbookPart();
            wbPart.Workbook = new Workbook();
            var wsPart = wbPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            wsPart.Worksheet = new Worksheet(sheetData);

            var sheets = wbPart.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet
            {
                Id = wbPart.GetIdOfPart(wsPart),
                SheetId = 1,
                Name = string.IsNullOrWhiteSpace(sheetName) ? "Sheet1" : sheetName,
            });

            if (headers != null) sheetData.Append(MakeRow(headers));
            if (rows != null)
                foreach (var r in rows) sheetData.Append(MakeRow(r));

            wbPart.Workbook.Save();
        }

        /// <summary>
        /// Cells carry no cell reference, so Excel places them left to right in order. Inline
        /// strings avoid building a shared-string table; every value is stored as text, numbers
        /// included.
        /// </summary>
        private static Row MakeRow(IEnumerable<string> values)
        {
            var row = new Row();
            foreach (var v in values)
                row.Append(new Cell
                {
                    DataType = CellValues.InlineString,
                    InlineString = new InlineString(new global::DocumentFormat.OpenXml.Spreadsheet.Text(v ?? "")),
                });
            return row;
        }
    }
}
