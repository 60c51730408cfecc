/*
 * Builds an Excel workbook of timesheet hours for a date range, using ClosedXML. Entries come
 * either from each person folder through TimesheetSync or from a list the caller passes in,
 * grouped by employee. Both Export overloads build a person-to-entries dictionary and hand it to
 * ExportCore. ExportCore picks the project columns once, adds a Project Hours sheet, an Additional
 * Time sheet and one sheet per person in that order, then saves. The summary sheet and the person
 * sheets share one project column list, so their company and project headers line up. Historic
 * hours affect only the column choice and the Project Hours totals.
 */
using ClosedXML.Excel;
namespace Syderio.Services;
public static class ExcelExporter
{
    /// <summary>
    /// Folders with no entries in the range are left out of allData, so they get no person sheet,
    /// though they can still get a Project Hours row through historic hours.
    /// </summary>
    public static void Export(string filePath, TimesheetSync sync, DateTime from, DateTime to)
    {
        var allData = new Dictionary<string, List<TimesheetEntry>>();
        foreach (var folder in sync.GetAllPersonFolders())
        {
            var entries = sync.GetTimeEntries(folder, from, to);
            if (entries.Count > 0)
                allData[folder] = entries;
        }
        ExportCore(filePath, sync, from, to, allData);
    }

    /// <summary>
    /// Export pre-merged entries. Each person's entries appear in their
    /// own sheet, grouped by employee from the caller's list rather
    /// than re-fetched from disk.
    /// </summary>
    public static void Export(string filePath, TimesheetSync sync, DateTime from, DateTime to,
        IReadOnlyList<TimesheetEntry> entries)
    {
        // Blank employee names are dropped. Names that differ only by case merge into one group
        // keyed by the first spelling seen: if "Ann" comes before "ann", both land on one "Ann"
        // sheet.
        var allData = entries
            .Where(e => !string.IsNullOrWhiteSpace(e.Employee))
            .GroupBy(e => e.Employee, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.ToList(),
                System.StringComparer.OrdinalIgnoreCase);
        ExportCore(filePath, sync, from, to, allData);
    }

    /// <summary>
    /// The keys of allData decide which person sheets exist, and sorting those keys sets the tab
    /// order of the person sheets.
    /// </summary>
    private static void ExportCore(string filePath, TimesheetSync sync, DateTime from, DateTime to,
        Dictionary<string, List<TimesheetEntry>> allData)
    {
        // The workbook is disposed when the method returns, so SaveAs has to stay the last step.
        using var wb = new XLWorkbook();
            // Inactive projects are loaded too, because those with historic hours still need a
            // column.
            var allProjects = sync.GetAllProjectsIncludingInactive();

            // Include inactive projects only if they have historic hours in the report period
            var historicHours = sync.LoadHistoricHours()
                .Where(h => from <= h.AsOfDate)
                .ToList();
            // AsOfDate is compared only with from, so historic rows dated after the report end are
            // kept too. Their project names form a case-insensitive set used by the inactive
            // filter below.
            var historicProjects = historicHours
                .Select(h => h.Project)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Active projects first (sorted by company, dept, name), then inactive with historic hours
            var filteredProjects = allProjects
                .Where(p => p.Active)
                .OrderBy(p => p.Company, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Department, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Inactive projects with historic hours go after all active ones and are sorted by
            // name only. When the active list ends with company B, an inactive project of company
            // A starts a second A header after B.
            var inactiveWithHours = allProjects
                .Where(p => !p.Active && historicProjects.Contains(p.Name))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
            // The order of this list is the column order on the Project Hours sheet and on every
            // person sheet.
            filteredProjects.AddRange(inactiveWithHours);

            // Project Hours sheet (first)
            var summarySheet = wb.Worksheets.Add("Project Hours");
            // Worksheets.Add appends each sheet, so the order of the calls is the tab order.
            BuildProjectHoursSummary(summarySheet, filteredProjects, allData, historicHours);

            // Additional Time summary sheet
            var additionalSheet = wb.Worksheets.Add("Additional Time");
            BuildAdditionalTimeSummary(additionalSheet, allData);

        // One sheet per person
        foreach (var person in allData.Keys.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // Excel sheet name max 31 chars
            var sheetName = person.Length > 31 ? person[..31] : person;
            var sheet = wb.Worksheets.Add(sheetName);
            // Every person sheet gets the full shared column list, even for projects the person
            // never booked, so all person sheets have the same layout.
            BuildPersonSheet(sheet, person, filteredProjects, allData[person], from, to);
        }

        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Row 1 holds the merged company headers. Row 2 holds Employee, Total and rotated project
    /// names from column 3. Each row after that is one person, with historic hours added onto
    /// report-period hours.
    /// </summary>
    private static void BuildProjectHoursSummary(IXLWorksheet sheet,
        List<SharedProject> projectColumns,
        Dictionary<string, List<TimesheetEntry>> allData,
        List<HistoricHoursEntry> historicHours)
    {
        // Row 2: project names (vertical)
        sheet.Cell(2, 1).Value = "Employee";
        sheet.Cell(2, 2).Value = "Total";

        var headerRange = sheet.Range(2, 1, 2, 2);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.Yellow;

        string? lastCompany = null;
        int companyStart = 3;
        // A company header starts whenever the company differs from the previous column's, using
        // case-sensitive ordinal string equality, and the previous run is merged across its
        // columns. Companies A, A, B give A merged over columns 3-4 and B starting at column 5.
        for (int c = 0; c < projectColumns.Count; c++)
        {
            int col = c + 3; // col 3+
            var proj = projectColumns[c];

            if (proj.Company != lastCompany)
            {
                // On the first project lastCompany is null, so there is no earlier run to merge.
                if (lastCompany != null && companyStart < col)
                {
                    var mergeRange = sheet.Range(1, companyStart, 1, col - 1);
                    mergeRange.Merge();
                    mergeRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                companyStart = col;
                sheet.Cell(1, col).Value = proj.Company;
                sheet.Cell(1, col).Style.Font.Bold = true;
                lastCompany = proj.Company;
            }

            sheet.Cell(2, col).Value = proj.Name;
            sheet.Cell(2, col).Style.Font.Bold = true;
            sheet.Cell(2, col).Style.Alignment.TextRotation = 90;
            sheet.Column(col).Width = 5;
        }

        // Last company span
        if (lastCompany != null && companyStart <= projectColumns.Count + 2)
        {
            // The loop never closes the final company run, so it is merged here up to the last
            // project column, Count + 2. A run of a single column still goes through Merge.
            var mergeRange = sheet.Range(1, companyStart, 1, projectColumns.Count + 2);
            mergeRange.Merge();
            mergeRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        // Red header row
        var headerFullRange = sheet.Range(1, 1, 1, projectColumns.Count + 2);
        // The red fill covers columns 1 through the last project column, including the blank cells
        // above Employee and Total.
        headerFullRange.Style.Fill.BackgroundColor = XLColor.Red;
        headerFullRange.Style.Font.FontColor = XLColor.White;
        headerFullRange.Style.Font.Bold = true;

        // Build project name -> column index lookup
        var projColIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When two projects share a name, compared case-insensitively, the later column wins the
        // lookup.
        for (int c = 0; c < projectColumns.Count; c++)
            projColIdx[projectColumns[c].Name] = c + 3;

        // Get all people: from time entries + historic hours
        var allPeople = new HashSet<string>(allData.Keys, StringComparer.OrdinalIgnoreCase);
        // People who have only historic hours still get a row, and their total comes from those
        // hours alone.
        foreach (var h in historicHours)
            allPeople.Add(h.Employee);

        int dataRow = 3;
        foreach (var person in allPeople.OrderBy(p => p))
        {
            sheet.Cell(dataRow, 1).Value = person;
            sheet.Cell(dataRow, 1).Style.Font.Bold = true;

            // Build this person's hours per project (report period)
            var projHours = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // The lookup uses allData's own comparer, which depends on the Export overload that
            // built it.
            if (allData.TryGetValue(person, out var entries))
            {
                foreach (var g in entries.GroupBy(e => e.Project, StringComparer.OrdinalIgnoreCase))
                    projHours[g.Key] = g.Sum(e => e.Hours);
            }

            // Merge historic hours (accumulate with report period)
            var personHistoric = historicHours.Where(h => h.Employee.Equals(person, StringComparison.OrdinalIgnoreCase));
            // Historic hours add onto report-period hours for each project. For example, 6 report
            // hours plus 40 historic hours on one project shows 46.0.
            foreach (var h in personHistoric)
            {
                if (projHours.ContainsKey(h.Project))
                    projHours[h.Project] += h.Hours;  // additive: historic + current
                else
                    projHours[h.Project] = h.Hours;
            }

            // Write hours in correct columns
            double total = 0;
            foreach (var (project, hrs) in projHours)
            {
                // Projects without a column, such as an inactive project with entries but no
                // historic hours, print no cell but still count toward Total. Total can therefore
                // exceed the sum of the visible cells.
                if (projColIdx.TryGetValue(project, out int col))
                {
                    // Each cell is rounded on its own, while total sums the unrounded values.
                    // Hours of 1.04 and 1.04 show as 1.0 and 1.0 with a Total of 2.1.
                    sheet.Cell(dataRow, col).Value = Math.Round(hrs, 1);
                    sheet.Cell(dataRow, col).Style.NumberFormat.Format = "0.0";
                }
                total += hrs;
            }

            sheet.Cell(dataRow, 2).Value = Math.Round(total, 1);
            sheet.Cell(dataRow, 2).Style.Font.Bold = true;
            sheet.Cell(dataRow, 2).Style.NumberFormat.Format = "0.0";

            dataRow++;
        }

        sheet.Column(1).Width = 20;
        sheet.Column(2).Width = 8;
        // Freezing two rows and two columns keeps the company and project headers, names and
        // totals visible while scrolling.
        sheet.SheetView.FreezeRows(2);
        sheet.SheetView.FreezeColumns(2);
    }

    /// <summary>
    /// Lists each additional-time entry, grouped by person, then a per-project summary limited to
    /// projects with additional hours. If there are no such entries, a grey notice replaces both.
    /// </summary>
    private static void BuildAdditionalTimeSummary(IXLWorksheet sheet,
        Dictionary<string, List<TimesheetEntry>> allData)
    {
        string[] headers = ["Date", "Employee", "Project", "Start", "End", "Normal Hours",
            "Add %", "Additional Hours", "Total Hours", "Reason", "Instructor", "Description"];
        for (int ci = 0; ci < headers.Length; ci++)
        {
            sheet.Cell(1, ci + 1).Value = headers[ci];
            sheet.Cell(1, ci + 1).Style.Font.Bold = true;
            sheet.Cell(1, ci + 1).Style.Fill.BackgroundColor = XLColor.OrangeRed;
            sheet.Cell(1, ci + 1).Style.Font.FontColor = XLColor.White;
        }

        int row = 2;
        // People are ordered by key, and each person's entries by date and then start time.
        foreach (var (person, entries) in allData.OrderBy(kv => kv.Key))
        {
            foreach (var e in entries.Where(e => e.IsAdditionalTime).OrderBy(e => e.Date).ThenBy(e => e.Start))
            {
                // The normal and additional split comes from ReportHours, while Total Hours is the
                // entry's stored Hours.
                var addH = ReportHours.Additional(e);
                sheet.Cell(row, 1).Value = e.Date;
                sheet.Cell(row, 1).Style.DateFormat.Format = "yyyy-MM-dd";
                sheet.Cell(row, 2).Value = person;
                sheet.Cell(row, 3).Value = e.Project;
                sheet.Cell(row, 4).Value = e.Start;
                sheet.Cell(row, 5).Value = e.End;
                sheet.Cell(row, 6).Value = Math.Round(ReportHours.Normal(e), 2);
                sheet.Cell(row, 6).Style.NumberFormat.Format = "0.00";
                // AdditionalPct is a whole percentage number shown with a literal % sign, so 25
                // displays as 25%, not 2500%.
                sheet.Cell(row, 7).Value = Math.Round(e.AdditionalPct, 0);
                sheet.Cell(row, 7).Style.NumberFormat.Format = "0\"%\"";
                sheet.Cell(row, 8).Value = Math.Round(addH, 2);
                sheet.Cell(row, 8).Style.NumberFormat.Format = "0.00";
                sheet.Cell(row, 9).Value = Math.Round(e.Hours, 2);
                sheet.Cell(row, 9).Style.NumberFormat.Format = "0.00";
                sheet.Cell(row, 10).Value = e.AdditionalReason;
                sheet.Cell(row, 11).Value = e.AdditionalInstructor;
                sheet.Cell(row, 12).Value = e.AdditionalDescription;
                row++;
            }
        }

        // row is still 2 only when no entry was written.
        if (row == 2)
        {
            sheet.Cell(2, 1).Value = "No additional time entries in this period.";
            sheet.Range(2, 1, 2, 5).Merge();
            sheet.Cell(2, 1).Style.Font.Italic = true;
            sheet.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;
        }
        else
        {
            // Summary by project
            row += 2;
            // The jump of two rows leaves one blank row between the detail list and the summary
            // title.
            sheet.Cell(row, 1).Value = "Summary by Project";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 1).Style.Font.FontSize = 13;
            row++;

            string[] sumHeaders = ["Project", "Normal Hours", "Additional Hours", "Total Hours", "Add. %"];
            for (int ci = 0; ci < sumHeaders.Length; ci++)
            {
                sheet.Cell(row, ci + 1).Value = sumHeaders[ci];
                sheet.Cell(row, ci + 1).Style.Font.Bold = true;
                sheet.Cell(row, ci + 1).Style.Fill.BackgroundColor = XLColor.Yellow;
            }
            row++;

            // Every entry of a project goes to ReportHours.Split, not only the entries flagged
            // IsAdditionalTime. Projects whose additional total is zero or less are skipped.
            var projectSummary = allData.Values.SelectMany(e => e)
                .GroupBy(e => e.Project, StringComparer.OrdinalIgnoreCase);
            foreach (var g in projectSummary.OrderBy(g => g.Key))
            {
                var (normalH, additionalH, totalH) = ReportHours.Split(g);
                if (additionalH <= 0) continue;
                sheet.Cell(row, 1).Value = g.Key;
                sheet.Cell(row, 2).Value = Math.Round(normalH, 1);
                sheet.Cell(row, 2).Style.NumberFormat.Format = "0.0";
                sheet.Cell(row, 3).Value = Math.Round(additionalH, 1);
                sheet.Cell(row, 3).Style.NumberFormat.Format = "0.0";
                sheet.Cell(row, 4).Value = Math.Round(totalH, 1);
                sheet.Cell(row, 4).Style.NumberFormat.Format = "0.0";
                // The percentage is additional over total hours, and it falls back to 0 when
                // totalH is 0 so nothing is divided by zero. For example, 4 additional of 100
                // total gives 4.0%, which is above 2 and turns red.
                var pct = totalH > 0 ? (additionalH / totalH * 100) : 0;
                sheet.Cell(row, 5).Value = Math.Round(pct, 1);
                sheet.Cell(row, 5).Style.NumberFormat.Format = "0.0\"%\"";
                if (pct > 2)
                    sheet.Cell(row, 5).Style.Font.FontColor = XLColor.Red;
                row++;
            }
        }

        // These widths suit the detail columns; the summary table reuses columns 1-5 with the same
        // widths.
        sheet.Column(1).Width = 12;
        sheet.Column(2).Width = 18;
        sheet.Column(3).Width = 25;
        sheet.Column(4).Width = 8;
        sheet.Column(5).Width = 8;
        sheet.Column(6).Width = 8;
        sheet.Column(7).Width = 8;
        sheet.Column(8).Width = 10;
        sheet.Column(9).Width = 10;
        sheet.Column(10).Width = 25;
        sheet.Column(11).Width = 18;
        sheet.Column(12).Width = 30;
        sheet.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Writes one row per calendar day with Day, Date and Total in columns 1-3 and project columns
    /// from column 4. The company headers and merges work as on Project Hours, shifted one column
    /// right.
    /// </summary>
    private static void BuildPersonSheet(IXLWorksheet sheet, string person,
        List<SharedProject> projectColumns, List<TimesheetEntry> entries,
        DateTime from, DateTime to)
    {
        // Row 2: project names vertical (row 1 is merged company headers)
        sheet.Cell(2, 1).Value = "Day";
        sheet.Cell(2, 2).Value = "Date";
        sheet.Cell(2, 3).Value = "Total";

        var headerRange = sheet.Range(2, 1, 2, 3);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.Yellow;

        string? lastCompany = null;
        int companyStart = 4;
        var projColIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 0; c < projectColumns.Count; c++)
        {
            int col = c + 4; // col 4+ (after Day, Date, Total)
            var proj = projectColumns[c];

            if (proj.Company != lastCompany)
            {
                // Merge previous company header
                if (lastCompany != null && companyStart < col)
                {
                    var mergeRange = sheet.Range(1, companyStart, 1, col - 1);
                    mergeRange.Merge();
                    mergeRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                companyStart = col;
                sheet.Cell(1, col).Value = proj.Company;
                sheet.Cell(1, col).Style.Font.Bold = true;
                lastCompany = proj.Company;
            }

            sheet.Cell(2, col).Value = proj.Name;
            sheet.Cell(2, col).Style.Font.Bold = true;
            sheet.Cell(2, col).Style.Alignment.TextRotation = 90;
            sheet.Column(col).Width = 5;
            // The project-to-column lookup is filled in the same loop, so a duplicate project name
            // maps to its later column.
            projColIdx[proj.Name] = col;
        }

        // Merge last company
        if (lastCompany != null && companyStart <= projectColumns.Count + 3)
        {
            // The final company run is merged up to the last project column, Count + 3.
            var mergeRange = sheet.Range(1, companyStart, 1, projectColumns.Count + 3);
            mergeRange.Merge();
            mergeRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        // Red header for company row
        var headerFullRange = sheet.Range(1, 1, 1, projectColumns.Count + 3);
        headerFullRange.Style.Fill.BackgroundColor = XLColor.Red;
        headerFullRange.Style.Font.FontColor = XLColor.White;
        headerFullRange.Style.Font.Bold = true;

        // Group entries by date
        var byDate = entries.GroupBy(e => e.Date.Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Dates step one day from from.Date through to.Date, so both ends are included whatever
        // their time of day. A range from Monday 00:00 to Sunday 18:00 gives 7 rows. The byDate
        // keys drop the time of day so that they match these dates.
        int row = 3; // data starts at row 3
        for (var date = from.Date; date <= to.Date; date = date.AddDays(1))
        {
            // The "ddd" pattern gives the day abbreviation of the current culture.
            sheet.Cell(row, 1).Value = date.ToString("ddd");
            sheet.Cell(row, 2).Value = date;
            sheet.Cell(row, 2).Style.DateFormat.Format = "dd-MMM-yyyy";

            // Weekend highlight
            if (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                sheet.Range(row, 1, row, projectColumns.Count + 3)
                    .Style.Fill.BackgroundColor = XLColor.LightGray;

            if (byDate.TryGetValue(date, out var dayEntries))
            {
                double dayTotal = 0;
                // Hours for the day are summed per project, with names compared case-insensitively
                // as in the column lookup.
                var grouped = dayEntries.GroupBy(e => e.Project, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Hours), StringComparer.OrdinalIgnoreCase);
                foreach (var (project, hours) in grouped)
                {
                    // Projects without a column still add to dayTotal, as they do on Project
                    // Hours.
                    if (projColIdx.TryGetValue(project, out int col))
                    {
                        var rounded = Math.Round(hours, 2);
                        // Hours that round to 0.00 leave the cell empty; 0.004 hours writes
                        // nothing.
                        if (rounded > 0)
                        {
                            sheet.Cell(row, col).Value = rounded;
                            sheet.Cell(row, col).Style.NumberFormat.Format = "0.00";
                        }
                    }
                    dayTotal += hours;
                }

                // A day whose entries sum to 0 or less leaves Total blank, while a day with no
                // entries shows "-".
                if (dayTotal > 0)
                {
                    sheet.Cell(row, 3).Value = Math.Round(dayTotal, 2);
                    sheet.Cell(row, 3).Style.NumberFormat.Format = "0.00";
                    sheet.Cell(row, 3).Style.Font.Bold = true;
                }
            }
            else
            {
                sheet.Cell(row, 3).Value = "-";
            }

            row++;
        }

        sheet.Column(1).Width = 6;
        sheet.Column(2).Width = 14;
        sheet.Column(3).Width = 7;

        // Freezing the header rows and the Day, Date and Total columns keeps them visible while
        // scrolling.
        sheet.SheetView.FreezeRows(2);
        sheet.SheetView.FreezeColumns(3);
    }
}
