/*
 * Lets the user pick an MSProject XML export, preview the activities parsed from it, and upload it
 * as a new programme version for the site's linked project, while showing the current programme's
 * activities in a grid. Browsing parses the file into _parsedActivities and enables upload. Upload
 * inserts a programme row, copies the source file to disk once, stamps every activity with the
 * row's ids and batch-inserts them, then reloads the current-programme panel. _pendingProgramme
 * carries the programme row across a failed activity insert, so a retry on the same parsed file
 * reuses that row. Choosing a new file clears both fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;
using Syderio.Services;

namespace Syderio.Modules.Diary.Views;

public partial class ProgrammeView : UserControl
{
    private readonly DiaryReadService _diary;
    private readonly DiaryWriteService _write;
    private readonly SupabaseClient _supabase;
    private readonly SiteSummary _site;

    /// <summary>
    /// Activities parsed from the last successfully read file. It is null when no file is ready,
    /// and Upload stays disabled in that case.
    /// </summary>
    private List<ProjectProgrammeActivity>? _parsedActivities;

    /// <summary>
    /// Programme row created by an upload whose activity insert has not yet succeeded, reused on
    /// retry of the same parsed file.
    /// </summary>
    private ProjectProgramme? _pendingProgramme;

    public ProgrammeView(DiaryReadService diary, DiaryWriteService write, SupabaseClient supabase, SiteSummary site)
    {
        InitializeComponent();
        _diary = diary;
        _write = write;
        _supabase = supabase;
        _site = site;

        TxtSubtitle.Text = site.DisplayName;

        // Each Loaded event refreshes the current-programme panel. The async lambda cannot surface
        // exceptions, so LoadCurrentProgrammeAsync catches and logs its own.
        Loaded += async (_, _) => await LoadCurrentProgrammeAsync();
    }

    private async Task LoadCurrentProgrammeAsync()
    {
        // Without a linked project there is nothing to query, so the current-programme panel keeps
        // its initial visibility.
        if (_site.Target.ProjectId == null || _site.Target.ProjectId == Guid.Empty) return;
        try
        {
            var prog = await _diary.GetCurrentProgrammeAsync(_site.Target.ProjectId.Value);
            if (prog == null) return;

            var activities = await _diary.ListProgrammeActivitiesAsync(prog.Id);
            // A programme with no activities leaves the panel untouched rather than showing a
            // header with no date range.
            if (activities.Count == 0) return;

            // The header spans from the earliest start to the latest finish across all activities,
            // whatever their order in the list.
            var first = activities.Min(a => a.StartDate);
            var last = activities.Max(a => a.FinishDate);

            TxtCurrentHead.Text = $"CURRENT PROGRAMME — VERSION {prog.Version}  " +
                                  $"({first:d MMM yyyy} – {last:d MMM yyyy}, {activities.Count} activities)";
            ActivitiesGrid.ItemsSource = activities;
            CurrentPanel.Visibility = System.Windows.Visibility.Visible;
        }
        catch (System.Exception exc)
        {
            Syderio.Helpers.Logger.Warn($"ProgrammeView.LoadCurrentProgrammeAsync: {exc.Message}");
        }
    }

    private void BtnBack_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Going back only works when the view is hosted in a ContentControl. A fresh SiteView is
        // built with the same services and site.
        if (Parent is ContentControl cc)
            cc.Content = new SiteView(_diary, _write, _supabase, _site);
    }

    private void BtnBrowse_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select MSProject XML file",
            Filter = "MSProject XML (*.xml)|*.xml|All files (*.*)|*.*"
        };
        // A cancelled dialog leaves the previous selection, preview and parsed state exactly as
        // they were.
        if (dlg.ShowDialog() != true) return;

        var path = dlg.FileName;
        TxtFilePath.Text = path;
        TxtFilePath.Foreground = System.Windows.Media.Brushes.White;
        PreviewPanel.Visibility = System.Windows.Visibility.Collapsed;
        TxtParseError.Visibility = System.Windows.Visibility.Collapsed;
        // All per-file state is reset before parsing. A failed parse then leaves Upload disabled,
        // and no earlier programme row can be reused for a different file.
        BtnUpload.IsEnabled = false;
        _parsedActivities = null;
        _pendingProgramme = null;

        try
        {
            var xml = System.IO.File.ReadAllText(path);
            var activities = MsProjectXmlParser.Parse(xml);

            // An empty task list counts as a parse failure, so _parsedActivities stays null and
            // Upload stays disabled.
            if (activities.Count == 0)
            {
                ShowParseError("No tasks were found in this file. Make sure you exported the schedule as XML Format from MSProject.");
                return;
            }

            _parsedActivities = activities;

            var first = activities.Min(a => a.StartDate);
            var last = activities.Max(a => a.FinishDate);
            var critCount = activities.Count(a => a.IsCritical);

            TxtPreviewSummary.Text = $"✓  {activities.Count} activities found · {first:d MMM yyyy} – {last:d MMM yyyy}";
            TxtPreviewDetails.Text = $"{critCount} critical · " +
                                     $"source: {System.IO.Path.GetFileName(path)}";
            PreviewPanel.Visibility = System.Windows.Visibility.Visible;
            BtnUpload.IsEnabled = true;
        }
        catch (System.InvalidOperationException ioe)
        {
            ShowParseError(ioe.Message);
        }
        catch (System.Exception exc)
        {
            ShowParseError("Could not read file: " + exc.Message);
        }
    }

    private async void BtnUpload_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_parsedActivities == null) return;
        // This check runs before the try block, so the buttons are not disabled and the finally
        // block does not run.
        if (_site.Target.ProjectId == null || _site.Target.ProjectId == Guid.Empty)
        {
            System.Windows.MessageBox.Show(
                "This site has no linked Supabase project — cannot upload a programme.",
                "Upload error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Both buttons stay disabled while the upload runs. This blocks a second upload, and
        // blocks a browse that would replace the list being inserted.
        BtnUpload.IsEnabled = false;
        BtnBrowse.IsEnabled = false;
        BtnUpload.Content = "Uploading…";

        try
        {
            // The null and empty checks above make the forced unwrap valid here.
            var projectId = _site.Target.ProjectId!.Value;
            // The activities are serialised into a compact JSON snapshot with dates formatted as
            // yyyy-MM-dd. The snapshot is stored on the programme row.
            var meta = System.Text.Json.JsonSerializer.Serialize(
                _parsedActivities.Select(a => new { ActivityId = a.ActivityId, Name = a.Name,
                    Start = a.StartDate.ToString("yyyy-MM-dd"), Finish = a.FinishDate.ToString("yyyy-MM-dd"),
                    Crit = a.IsCritical, Ms = a.IsMilestone, Dur = a.DurationDays, Wbs = a.WbsCode }));

            // Snapshot the selected file path before the form is cleared.
            var sourcePath       = TxtFilePath.Text!;
            var originalFilename = System.IO.Path.GetFileName(sourcePath);

            // 1. Create programme record, reusing the one from an earlier attempt on this file
            var prog = _pendingProgramme;
            // A row is inserted only on the first attempt for this file, and the disk copy runs
            // only then. When a retry follows a failed activity insert, both steps are skipped and
            // the stored row is reused.
            if (prog == null)
            {
                prog = await _write.InsertProgrammeAsync(projectId, originalFilename, meta);
                _pendingProgramme = prog;

                // 2. Copy the source XML to the project's disk location so the
                //    file matches the cloud record.
                await TryCopySourceXmlToDiskAsync(sourcePath, originalFilename, prog);
            }

            // 3. Batch-insert activities — stamp the programme_id from step 1
            var activityCount = _parsedActivities.Count;
            // The parsed objects are stamped in place. A retry therefore re-stamps them with the
            // same programme and tenant ids.
            foreach (var a in _parsedActivities)
            {
                a.ProgrammeId = prog.Id;
                a.TenantId    = prog.TenantId;
            }
            await _write.BatchInsertProgrammeActivitiesAsync(prog.Id, _parsedActivities);

            // The form is cleared only after the batch insert succeeds. The placeholder text and
            // its non-white colour are restored.
            TxtFilePath.Text = "No file selected";
            TxtFilePath.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#9CA3AF")!;
            PreviewPanel.Visibility = System.Windows.Visibility.Collapsed;
            // Clearing both fields marks the upload as finished, so the finally block leaves
            // Upload disabled.
            _parsedActivities = null;
            _pendingProgramme = null;

            System.Windows.MessageBox.Show(
                $"Programme v{prog.Version} uploaded — {activityCount} activities.",
                "Upload complete",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            await LoadCurrentProgrammeAsync();
        }
        catch (System.Exception exc)
        {
            // After a failure, _parsedActivities and any _pendingProgramme are kept, so pressing
            // Upload again retries with the same file.
            Syderio.Helpers.Logger.Error($"ProgrammeView.BtnUpload_Click: {exc.Message}", null);
            System.Windows.MessageBox.Show("Upload failed: " + exc.Message, "Upload error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            BtnUpload.Content = "Upload programme";
            // Upload is re-enabled only when parsed activities remain, which is after a failure.
            // After a success it stays disabled until a new file is chosen.
            BtnUpload.IsEnabled = _parsedActivities != null;
            BtnBrowse.IsEnabled = true;
        }
    }

    private void ShowParseError(string msg)
    {
        TxtParseError.Text = msg;
        TxtParseError.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Mirror the source MSProject XML to the project's programme folder
    /// and back-stamp <c>file_path</c> on the programme row. Every failure
    /// mode here is non-fatal — the cloud records are the source of truth and
    /// the user can always re-export from MSProject.
    /// </summary>
    private async Task TryCopySourceXmlToDiskAsync(string sourcePath, string originalFilename, ProjectProgramme prog)
    {
        // The catch at the end logs every exception and does not rethrow. The programme row and
        // the activity upload go ahead regardless.
        try
        {
            var projectName = _site.Target.Name ?? _site.DisplayName;
            var projectId   = _site.Target.ProjectId ?? Guid.Empty;

            // When the application is not an App, or has no folder templates, target ends up null
            // and the fallback below applies.
            var tpl    = (System.Windows.Application.Current as App)?.FolderTemplates;
            var target = tpl?.ResolvePath(projectName, "programme", projectId);

            // When no template purpose can be resolved for this project,
            // fall back to the legacy convention `06 Design\Programme\`
            // under the site's save path, and log that the fallback was used.
            var usedFallback = false;
            if (string.IsNullOrWhiteSpace(target))
            {
                if (!string.IsNullOrWhiteSpace(_site.Target.SavePath))
                {
                    // For example, a save path of C:\Sites\A gives C:\Sites\A\06 Design\Programme.
                    target = System.IO.Path.Combine(_site.Target.SavePath!, "06 Design", "Programme");
                    usedFallback = true;
                    Syderio.Helpers.Logger.Info(
                        $"ProgrammeView: 'programme' purpose not mapped — falling back to {target} for {projectName}.");
                }
                else
                {
                    Syderio.Helpers.Logger.Warn($"ProgrammeView: no template path AND no save_path for {projectName} — skipping source-XML disk write (cloud activities still landed).");
                    // Without either path no file is written, and the row's file_path is never
                    // updated.
                    return;
                }
            }

            // CreateDirectory does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(target);

            var destFilename = originalFilename;
            var destPath     = System.IO.Path.Combine(target, destFilename);

            // Collision: file already there. Append `_v{N}` to keep both
            // versions visible.
            if (System.IO.File.Exists(destPath))
            {
                var stem = System.IO.Path.GetFileNameWithoutExtension(originalFilename);
                var ext  = System.IO.Path.GetExtension(originalFilename);
                // For example, "plan.xml" on programme version 3 becomes "plan_v3.xml".
                destFilename = $"{stem}_v{prog.Version}{ext}";
                destPath     = System.IO.Path.Combine(target, destFilename);

                // If the versioned name is also taken, the copy and the file_path update are both
                // skipped.
                if (System.IO.File.Exists(destPath))
                {
                    Syderio.Helpers.Logger.Warn($"ProgrammeView: {destFilename} already exists — skipping copy.");
                    return;
                }
            }

            // With overwrite off, a file that appears after the existence checks makes Copy throw.
            // The catch below then logs it.
            System.IO.File.Copy(sourcePath, destPath, overwrite: false);

            // Store `file_path` relative to the project root rather than the
            // absolute disk location.
            var projectRoot = tpl?.ResolveProjectRoot(projectName, projectId);
            string relPath;
            if (!string.IsNullOrWhiteSpace(projectRoot))
                relPath = System.IO.Path.GetRelativePath(projectRoot, destPath).Replace('\\', '/');
            else
                relPath = $"06 Design/Programme/{destFilename}"; // legacy fallback path layout

            // file_path is written only after a successful copy, so it always names a file this
            // method created.
            await _write.UpdateProgrammeFilePathAsync(prog.Id, relPath);
            Syderio.Helpers.Logger.Info(usedFallback
                ? $"ProgrammeView: copied source XML to fallback path {destPath} (file_path={relPath})."
                : $"ProgrammeView: copied source XML to {destPath} (file_path={relPath}).");
        }
        catch (System.Exception exc)
        {
            Syderio.Helpers.Logger.Warn($"ProgrammeView.TryCopySourceXmlToDiskAsync: {exc.Message}");
        }
    }
}
