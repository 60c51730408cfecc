using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views.Dialogs;

/// <summary>
/// One person from the roster: their profile line and their documents, which can be opened
/// and added to (AddDocumentDialog picks the file and its category).
/// </summary>
public partial class PersonnelDetailDialog : Window
{
    private readonly SensitivePersonnelService _service;
    private readonly StaffMember _staff;

    public PersonnelDetailDialog(SupabaseClient supabase, StaffMember staff, string currentUser)
    {
        InitializeComponent();
        _service = new SensitivePersonnelService(supabase);
        _staff = staff;

        Title = staff.Name;
        TxtName.Text = staff.Name;
        TxtLine.Text = staff.DisplayLine;
        TxtEmail.Text = staff.Email ?? "";
        TxtPhone.Text = staff.Phone ?? "";
        TxtCode.Text = string.IsNullOrWhiteSpace(staff.EmployeeCode) ? "" : "Employee code: " + staff.EmployeeCode;
        TxtActive.Text = staff.Active ? "Active" : "Inactive";

        Loaded += async (_, _) => await LoadDocumentsAsync();
    }

    private async Task LoadDocumentsAsync()
    {
        SetStatus("Loading documents…");
        // The service gives an empty list on any failure.
        var documents = await _service.ListDocumentsAsync(_staff.Id);
        GridDocuments.ItemsSource = documents;
        TxtNoDocuments.Visibility = documents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SetStatus($"{documents.Count} document(s).");
    }

    private async void BtnAddDocument_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddDocumentDialog { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ChosenFilePath is not { } path) return;

        BtnAddDocument.IsEnabled = false;
        SetStatus("Uploading " + Path.GetFileName(path) + "…");
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            await _service.UploadDocumentAsync(_staff.Id, dialog.ChosenCategory, Path.GetFileName(path),
                MimeTypeFor(path), bytes);
            await LoadDocumentsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not add the document: " + ex.Message, "Add document",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("");
        }
        finally
        {
            BtnAddDocument.IsEnabled = true;
        }
    }

    private async void BtnOpenDocument_Click(object sender, RoutedEventArgs e)
    {
        if (GridDocuments.SelectedItem is not StaffDocumentRow { StoragePath: { } storagePath } row) return;
        SetStatus("Opening " + row.Title + "…");
        var path = await _service.DownloadDocumentToTempAsync(storagePath, row.Title ?? "");
        if (path == null)
        {
            MessageBox.Show(this, "Could not download the document.", "Open document",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("");
            return;
        }
        // The shell opens the file with the program registered for its type.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        SetStatus("");
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void SetStatus(string message) => TxtStatus.Text = message;

    /// <summary>The file types AddDocumentDialog offers.</summary>
    private static string MimeTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        _ => "application/octet-stream",
    };
}
