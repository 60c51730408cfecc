/*
 * Runs a six-step WPF wizard that collects a new project's details, checks the parent folder and
 * company filing template, and then creates the project on disk, in Outlook, in the shared
 * timesheet catalogue and centrally. _currentStep decides which panel UpdateStep shows.
 * BtnNext_Click checks each step before it moves on, and at step 5 it hands over to CreateProject.
 * CreateProject runs local creation first, then one central RPC keyed by _creationRequestId so
 * that a retry replays rather than duplicates, then project_meta writes and this computer's own
 * setup checks. Flags set after each completed step tell the failure path what to roll back. Local
 * changes are rolled back only when the central call is known not to have committed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Data;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.TimeTracker.ProjectSetup.Models;
using Syderio.Modules.TimeTracker.ProjectSetup.Services;
using Syderio.Modules.EmailArchive.Views;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Views
{
    public partial class NewProjectWizard : Window
    {
        /// <summary>
        /// Source of shared projects, companies, departments, employees and the user's role flags.
        /// CreateProject also writes catalogue entries and assignments through it and reads them
        /// back to verify them.
        /// </summary>
        private readonly TimesheetSync _sync;
        /// <summary>
        /// Local database that holds the cached project, the local email source and the
        /// Outlook-to-disk folder mappings written during creation.
        /// </summary>
        private readonly SyderioDatabase _db;
        /// <summary>
        /// Created in the constructor and disposed in OnClosed. It connects to Outlook, creates and
        /// deletes project folders and Outlook folders, and registers the project locally.
        /// </summary>
        private readonly ProjectCreator _creator;
        private string? _chosenParentRoot;   // null = default projects folder
        // idempotency key for the centrally-mastered create (v146.0.42): ONE
        // id for this whole attempt, so a network-failure retry is a safe
        // replay instead of a duplicate project
        private readonly Guid _creationRequestId = Guid.NewGuid();

        /// <summary>Where new projects are created: the folder chosen in this
        /// wizard, otherwise the creator's default projects folder.</summary>
        private string EffectiveParentRoot => !string.IsNullOrWhiteSpace(_chosenParentRoot)
            ? _chosenParentRoot!
            : _creator.ProjectsDocFolder;
        /// <summary>
        /// Current wizard step, from 1 to 6. BtnNext_Click moves it forward, BtnBack_Click moves it
        /// back between 2 and 5, and CreateProject jumps straight to 6 on every outcome.
        /// </summary>
        private int _currentStep = 1;
        /// <summary>
        /// One checkbox per active employee, with the employee name in Tag. GetSelectedEmployees
        /// reads the names back from Tag rather than from Content.
        /// </summary>
        private List<CheckBox> _employeeCheckboxes = new();
        /// <summary>
        /// Kept parallel to _companyRadios: index i in both lists refers to the same template,
        /// which is how SelectedCompanyTemplate maps a checked radio back to its name and path.
        /// </summary>
        private readonly List<(string Name, string Path)> _companyTemplates = new();
        private readonly List<RadioButton> _companyRadios = new();
        private ProjectTemplate? _tenantTemplate;
        /// <summary>
        /// Outlook folder path from the last successful picker run. The review shows it only while
        /// rbMailPick is checked.
        /// </summary>
        private string? _pickedOutlookPath;
        private const string CyvenixBuiltInLabel = "CYVENIX 6-stage (built-in)";

        /// <summary>
        /// Order matters here. Controls must exist before PopulateDropdowns fills them, and radios
        /// built by BuildCompanyStructureOptions raise Checked while _currentStep is still 1.
        /// UpdateStep then runs step 1's Next validation against the filled lists.
        /// </summary>
        public NewProjectWizard(TimesheetSync sync, SyderioDatabase db)
        {
            InitializeComponent();
            _sync = sync;
            _db = db;
            _creator = new ProjectCreator(sync, sync.TimesheetsFolder);
            // Also connects Outlook through _creator to read inbox folders, so a slow or missing
            // Outlook is felt here. Its failure is only logged.
            PopulateDropdowns();
            BuildCompanyStructureOptions();
            UpdateStep();
        }

        /// <summary>Offer one radio button per company filing template (the
        /// CYVENIX and the Traditional folder structure), with the template
        /// folder as a tooltip. The CYVENIX structure is selected by default.</summary>
        private void BuildCompanyStructureOptions()
        {
            try
            {
                // Only the two accepted template names pass, compared case-insensitively. If
                // listing throws, _companyTemplates stays empty and the missing-template branch
                // below runs.
                _companyTemplates.AddRange(ProjectCreator.ListCompanyFilingTemplates()
                    .Where(template =>
                        template.Item1.Equals("CYVENIX Folder Structure", StringComparison.OrdinalIgnoreCase) ||
                        template.Item1.Equals("Traditional Folder Structure", StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex)
            {
                // The exception is logged rather than shown, so the wizard still opens and the
                // empty-template state explains the problem on step 3.
                Logger.Warn($"[NewProjectWizard] company filing templates: {ex.Message}");
            }

            foreach (var (name, path) in _companyTemplates)
            {
                // The shared GroupName makes the radios mutually exclusive. The tooltip shows the
                // template's folder path so the user can see where the structure comes from.
                var radio = new RadioButton
                {
                    GroupName = "Structure",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 13,
                    Margin = new Thickness(0, 4, 0, 4),
                    Content = name,
                    ToolTip = path
                };
                // Hooked before the default selection below, so checking that radio also refreshes
                // the preview and the Next state.
                radio.Checked += Structure_Changed;
                pnlCompanyStructures.Children.Add(radio);
                _companyRadios.Add(radio);
            }
            // With no templates, nothing is checked and SelectedCompanyTemplate returns null. Step
            // 3 then keeps Next disabled and BtnNext_Click refuses to advance.
            if (_companyRadios.Count == 0)
            {
                txtCompanyStructuresHint.Visibility = Visibility.Collapsed;
                txtCompanyStructuresMissing.Visibility = Visibility.Visible;
                Logger.Warn("[NewProjectWizard] no company filing template was found in Q:\\General\\01 Templates; formal project setup is waiting for template sync.");
                return;
            }
            txtCompanyStructuresMissing.Visibility = Visibility.Collapsed;
            // The radios were added in the same order as _companyTemplates, so this index also
            // selects the matching radio. It falls back to the first template when CYVENIX is absent.
            int cyvenix = _companyTemplates.FindIndex(template => string.Equals(
                template.Name, "CYVENIX Folder Structure", StringComparison.OrdinalIgnoreCase));
            _companyRadios[cyvenix >= 0 ? cyvenix : 0].IsChecked = true;
        }

        /// <summary>
        /// Scans the radios in order and returns the template paired with the first checked one. It
        /// returns null when no radio is checked, for example when no templates were found.
        /// </summary>
        private (string Name, string Path)? SelectedCompanyTemplate()
        {
            for (int i = 0; i < _companyRadios.Count; i++)
            {
                if (_companyRadios[i].IsChecked == true) return _companyTemplates[i];
            }
            return null;
        }

        /// <summary>Append the tenant's own template (tenant_settings
        /// .project_template, v4.0.66) as a 5th option.</summary>
        private async Task LoadTenantTemplateOptionAsync()
        {
            try
            {
                // Leaves the tenant option hidden when the app has no signed-in client. No error
                // is shown.
                var sb = (Application.Current as App)?.Supabase;
                if (sb == null || !sb.IsSignedIn) return;
                using var http = sb.CreateAuthenticatedHttp();
                // Asks only for the project_template column. The relative URL resolves against the
                // authenticated client's base address.
                var resp = await http.GetAsync("/rest/v1/tenant_settings?select=project_template");
                if (!resp.IsSuccessStatusCode) return;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // The REST endpoint returns an array of rows. An empty array means the tenant has
                // no settings row, so the method stops.
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array
                    || doc.RootElement.GetArrayLength() == 0) return;
                // Only the first row is read. A missing or JSON-null project_template also ends
                // the method quietly.
                var row = doc.RootElement[0];
                if (!row.TryGetProperty("project_template", out var tpl)
                    || tpl.ValueKind == System.Text.Json.JsonValueKind.Null) return;
                // The snake_case naming policy plus case-insensitive matching lets keys such as
                // folders bind to the template's Folders property.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<ProjectTemplate>(
                    tpl.GetRawText(),
                    new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
                        PropertyNameCaseInsensitive = true
                    });
                // A template with no folders is treated as absent, so the tenant radio is shown
                // only when there is a tree to create.
                if (parsed == null || parsed.Folders == null || parsed.Folders.Count == 0) return;
                _tenantTemplate = parsed;
                // The radio is shown through the dispatcher so the change runs on the UI thread,
                // whichever thread the earlier awaits resumed on.
                await Dispatcher.InvokeAsync(() => rbStructTenant.Visibility = Visibility.Visible);
            }
            catch (Exception ex) { Logger.Warn($"[NewProjectWizard] tenant template load: {ex.Message}"); }
        }
        #region Step 1 - Basic Details

        /// <summary>
        /// Fills the step 1 controls from shared data and Outlook, preselects the company,
        /// department and, for managers, the project manager, and builds the Assign To checkboxes.
        /// Only the project manager selection takes part in step 1's Next validation.
        /// </summary>
        private void PopulateDropdowns()
        {
            // Populate Municipality from shared project names and Outlook inbox folders
            var municipalities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // From shared projects: the prefix before the first " - "
            foreach (var sp in _sync.GetSharedProjects())
            {
                // Names without the " - " separator give no municipality candidate.
                if (!sp.Name.Contains(" - ")) continue;
                // For "Springvale - Road upgrade" the candidate is "Springvale". Text after the
                // first separator is ignored.
                var base_ = sp.Name.Split(" - ")[0].Trim();
                // Prefixes that contain a hyphen and are longer than five characters are skipped.
                // "AB-1234" (7 characters) is dropped, while "N-12" (4 characters) is kept.
                if (base_.Contains("-") && base_.Length > 5) continue;
                municipalities.Add(base_);
            }

            // From Outlook inbox folders
            try
            {
                // ConnectOutlook and GetInboxParentFolders share the try block, so a failure in
                // either leaves the list built from shared projects only.
                _creator.ConnectOutlook();
                var outlookFolders = _creator.GetInboxParentFolders();
                foreach (var folder in outlookFolders)
                {
                    // Inbox folders that start with "N." or are longer than 30 characters are not
                    // offered as municipalities.
                    if (!folder.StartsWith("N.") && folder.Length <= 30)
                        municipalities.Add(folder);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            // The case-insensitive set has already merged "Springvale" and "springvale" into the
            // first one seen. The survivors are added in sorted order.
            foreach (var m in municipalities.OrderBy(m => m))
                cmbMunicipality.Items.Add(m);

            // Companies
            var companies = _sync.GetCompanies();
            foreach (var c in companies) cmbCompany.Items.Add(c);
            // The first company is preselected. BuildProjectInfo still falls back to a fixed name
            // if the combo text is blank.
            if (companies.Count > 0) cmbCompany.SelectedIndex = 0;

            // Departments
            var departments = _sync.GetDepartments();
            foreach (var d in departments) cmbDepartment.Items.Add(d);
            if (departments.Count > 0) cmbDepartment.SelectedIndex = 0;

            // Employees - Project Manager
            var employees = _sync.GetActiveEmployees();
            // Content holds the display name that BuildProjectInfo reads back as ProjectManager.
            // Tag keeps the employee object.
            foreach (var emp in employees.OrderBy(e => e.Name))
                cmbProjectManager.Items.Add(new ComboBoxItem { Content = emp.Name, Tag = emp });

            // Managers and project managers get themselves preselected when an item's text exactly
            // equals the signed-in user name.
            if (_sync.IsManager || _sync.IsProjectManager)
            {
                for (int i = 0; i < cmbProjectManager.Items.Count; i++)
                {
                    if (((ComboBoxItem)cmbProjectManager.Items[i]).Content?.ToString() == _sync.UserName)
                    { cmbProjectManager.SelectedIndex = i; break; }
                }
            }

            // A project manager who is not also a manager cannot change the selection and stays
            // the project's manager.
            if (_sync.IsProjectManager && !_sync.IsManager)
                cmbProjectManager.IsEnabled = false;

            // Employees - Assign To
            _employeeCheckboxes.Clear();
            // Both lists are cleared first so a repeated call does not duplicate checkboxes.
            pnlEmployees.Children.Clear();
            foreach (var emp in employees.OrderBy(e => e.Name))
            {
                // The current user starts ticked, matched case-insensitively. CreateProject later
                // adds the project manager to the recipients as well.
                var cb = new CheckBox
                {
                    Content = emp.Name,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = emp.Name,
                    IsChecked = emp.Name.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase)
                };
                _employeeCheckboxes.Add(cb);
                pnlEmployees.Children.Add(cb);
            }
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _employeeCheckboxes) cb.IsChecked = true;
        }

        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _employeeCheckboxes) cb.IsChecked = false;
        }

        #endregion

        #region Input validation
        /// <summary>
        /// Toggles between the municipality picker and the contract number field for the chosen
        /// project type, then re-checks Next.
        /// </summary>
        private void ProjectType_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can fire while the XAML is still loading, before later controls such as
            // pnlMunicipality exist. It returns until they do.
            if (pnlMunicipality == null) return;
            bool municipal = rbMunicipal.IsChecked == true;
            pnlMunicipality.Visibility = municipal ? Visibility.Visible : Visibility.Collapsed;
            pnlContract.Visibility = municipal ? Visibility.Collapsed : Visibility.Visible;
            UpdateNextEnabled();
        }

        /// <summary>
        /// Shared handler for text and selection changes on step 1 inputs, so Next is re-checked on
        /// every edit.
        /// </summary>
        private void Input_Changed(object sender, RoutedEventArgs e) => UpdateNextEnabled();

        /// <summary>
        /// Sets Next for steps 1 and 3 only. Other steps keep the enabled state UpdateStep gave
        /// them. The btnNext guard covers calls made during XAML loading.
        /// </summary>
        private void UpdateNextEnabled()
        {
            if (btnNext == null) return;
            // On step 1, a non-blank project name is needed, plus municipality text (selected or
            // typed) for municipal projects or a contract number otherwise, plus a chosen project
            // manager.
            if (_currentStep == 1)
            {
                bool canNext = !string.IsNullOrWhiteSpace(txtProjectName.Text);
                if (rbMunicipal.IsChecked == true)
                {
                    string selectedOrTyped = cmbMunicipality.Text?.Trim() ?? "";
                    canNext = canNext && !string.IsNullOrWhiteSpace(selectedOrTyped);
                }
                else canNext = canNext && !string.IsNullOrWhiteSpace(txtContractNumber.Text);
                canNext = canNext && cmbProjectManager.SelectedItem != null;
                btnNext.IsEnabled = canNext;
                btnNext.Opacity = canNext ? 1.0 : 0.5;
            }
            else if (_currentStep == 3)
            {
                // On step 3, Next needs a checked company template. It stays disabled when none
                // were found.
                bool ok = SelectedCompanyTemplate().HasValue;
                btnNext.IsEnabled = ok;
                btnNext.Opacity = ok ? 1.0 : 0.5;
            }
        }
        #endregion

        #region Step Navigation

        /// <summary>
        /// Shows the panel for the current step and resets the buttons before each step's own
        /// setup. The panel names do not follow step numbers: step 5 shows pnlStep2 and step 6
        /// shows pnlStep3.
        /// </summary>
        private void UpdateStep()
        {
            pnlStep1.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            pnlLocation.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            pnlStructure.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;
            pnlEmails.Visibility = _currentStep == 4 ? Visibility.Visible : Visibility.Collapsed;
            pnlStep2.Visibility = _currentStep == 5 ? Visibility.Visible : Visibility.Collapsed;
            pnlStep3.Visibility = _currentStep == 6 ? Visibility.Visible : Visibility.Collapsed;
            progressBar.Value = _currentStep;
            txtStep.Text = $"Step {_currentStep} of 6";
            btnNext.Content = "Next";
            btnNext.IsEnabled = true;
            btnNext.Opacity = 1.0;
            // Back is hidden on step 1 and on step 6, so once creation has run the user cannot
            // walk back into the form.
            btnBack.Visibility = _currentStep >= 2 && _currentStep <= 5
                ? Visibility.Visible : Visibility.Collapsed;
            // Undo stays hidden on every step. BtnUndo_Click only explains that a central project
            // cannot be undone here.
            btnUndo.Visibility = Visibility.Collapsed;

            switch (_currentStep)
            {
                case 1:
                    txtTitle.Text = "New Project";
                    UpdateNextEnabled();
                    break;
                case 2:
                    txtTitle.Text = "Where should it live?";
                    RefreshLocationPath();
                    break;
                case 3:
                    txtTitle.Text = "Folder structure";
                    RefreshStructurePreview();
                    UpdateNextEnabled();
                    break;
                case 4:
                    txtTitle.Text = "Project emails";
                    // Previews the Outlook location that a new folder would get, built from the
                    // parent and child folder names that NewProjectInfo derives.
                    var previewInfo = BuildProjectInfo();
                    txtMailCreatePath.Text = $"Inbox / {previewInfo.OutlookParentFolder} / {previewInfo.OutlookChildFolder}";
                    break;
                case 5:
                    txtTitle.Text = "Review";
                    btnNext.Content = "Create Project";
                    PopulateReview();
                    break;
                case 6:
                    txtTitle.Text = "Complete";
                    btnNext.Content = "Done";
                    break;
            }
        }

        /// <summary>
        /// Shows parent root plus the full project name. If building that name throws, the parent
        /// root alone is shown instead.
        /// </summary>
        private void RefreshLocationPath()
        {
            try { txtLocationPath.Text = Path.Combine(EffectiveParentRoot, BuildProjectInfo().FullProjectName); }
            catch { txtLocationPath.Text = EffectiveParentRoot; }
        }

        private void BtnBrowseLocation_Click(object sender, RoutedEventArgs e)
        {
            // Starts in the current effective root when it exists on this computer, otherwise in
            // the creator's default projects folder.
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = @"Choose a parent folder under Q:\Projects",
                InitialDirectory = Directory.Exists(EffectiveParentRoot)
                    ? EffectiveParentRoot
                    : _creator.ProjectsDocFolder,
                Multiselect = false
            };
            if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            {
                try
                {
                    // Used only as a check: its result is discarded. It throws for a location it
                    // rejects, and that message is shown without the choice being stored.
                    ProjectSetupPolicy.ProjectRelativePath(
                        Path.Combine(dlg.FolderName, BuildProjectInfo().FullProjectName));
                    _chosenParentRoot = dlg.FolderName;
                    RefreshLocationPath();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        $"{ex.Message}\n\nChoose Q:\\Projects or a folder below it.",
                        "Choose a Q project folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        #endregion

        #region Step 3 - Structure

        /// <summary>The folder tree the wizard will create — always one of the
        /// company's own filing systems.</summary>
        private (string Id, string Name, ProjectTemplate? Template) SelectedStructure()
        {
            // The structure id is the identity derived from the template folder path. The template
            // slot is null for company templates, which sends CreateProject to the creator's
            // folder creation rather than CreateTemplateTreeOnDisk.
            var company = SelectedCompanyTemplate();
            if (company != null)
                return (CompanyFilingSnapshot.TemplateIdentity(company.Value.Path), company.Value.Name, null);
            // Review and creation call this only after step 3 has refused to advance without a
            // template, so the exception is their last guard.
            throw new InvalidOperationException(
                @"Choose the CYVENIX Folder Structure or Traditional Folder Structure from Q:\General\01 Templates.");
        }

        /// <summary>
        /// Radio Checked handler: refreshes the preview and Next for the newly chosen structure.
        /// </summary>
        private void Structure_Changed(object? sender, RoutedEventArgs e)
        {
            RefreshStructurePreview();
            UpdateNextEnabled();
        }

        private void RefreshStructurePreview()
        {
            // Returns while the preview control is not yet created, for example when a radio is
            // checked during construction.
            if (txtStructurePreview == null) return;
            try
            {
                var company = SelectedCompanyTemplate();
                if (company != null)
                {
                    txtStructurePreview.Text = DescribeCompanyTemplate(company.Value);
                }
                else
                {
                    // Without a company template, SelectedStructure throws and the catch below
                    // leaves the preview empty.
                    var (_, name, template) = SelectedStructure();
                    if (template == null) { txtStructurePreview.Text = ""; return; }
                    var topLevel = template.Folders
                        .Select(f => f.Path.Split('/')[0]).Distinct().Take(10).ToList();
                    txtStructurePreview.Text =
                        $"{name}: {template.Folders.Count} folders. Top level: {string.Join(" · ", topLevel)}";
                }
            }
            catch { txtStructurePreview.Text = ""; }
        }

        /// <summary>Describe a company filing template: its total folder count
        /// and up to ten of its top-level folder names.</summary>
        private static string DescribeCompanyTemplate((string Name, string Path) template)
        {
            try
            {
                // Up to ten top-level folder names, sorted case-insensitively. Entries with no
                // file name part are dropped.
                var top = Directory.GetDirectories(template.Path)
                    .Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n))
                    .OrderBy(n => n!, StringComparer.OrdinalIgnoreCase).Take(10).ToList();
                // Counts every subfolder at every depth, top level included. Three top folders
                // with two children each give 9.
                int total = Directory.GetDirectories(template.Path, "*", SearchOption.AllDirectories).Length;
                // A template folder with no subfolders gets the exact-copy wording instead of a
                // count. So does any folder that cannot be read.
                return top.Count == 0
                    ? $"{template.Name}: an exact copy of the company template folder."
                    : $"{template.Name}: {total} folders. Top level: {string.Join(" · ", top!)}";
            }
            catch (Exception ex)
            {
                Logger.Warn($"[NewProjectWizard] template preview: {ex.Message}");
                return $"{template.Name}: an exact copy of the company template folder.";
            }
        }
        #endregion

        #region Step 4 - Emails

        private void BtnPickOutlook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The archiver is disposed when the handler ends, so it stays connected only while
                // the picker dialog is open.
                using var archiver = new OutlookArchiver(_db);
                archiver.Connect();
                // The picker receives the earlier pick. A confirmed non-blank choice replaces it
                // and selects the pick option.
                var picker = new OutlookFolderPickerDialog(archiver, _pickedOutlookPath) { Owner = this };
                if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedOutlookPath))
                {
                    _pickedOutlookPath = picker.SelectedOutlookPath;
                    txtPickedOutlook.Text = _pickedOutlookPath;
                    rbMailPick.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Couldn't open the Outlook folder list:\n{ex.Message}\n\nMake sure Outlook is open, or choose \"Create a new Outlook folder\" / \"Skip for now\".",
                    "Outlook", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion

        #region Step 5 - Review

        private NewProjectInfo BuildProjectInfo()
        {
            // Rebuilt from the controls on every call, so each step and the final create see the
            // current input. Nothing is cached between steps.
            var info = new NewProjectInfo
            {
                ProjectName = txtProjectName.Text.Trim(),
                ProjectType = rbSanral.IsChecked == true ? "SANRAL" : "Municipal",
                ProjectManager = (cmbProjectManager.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "",
                // Company and Department are required; fall back to defaults
                // so neither is ever blank.
                Company = cmbCompany.Text?.Trim() is { Length: > 0 } c ? c : "Prilebex",
                Department = cmbDepartment.Text?.Trim() is { Length: > 0 } d ? d : "Engineering",
            };

            if (info.ProjectType == "Municipal")
            {
                info.Municipality = cmbMunicipality.Text?.Trim() ?? "";
                // A municipality counts as new when the box is ticked or when the typed text is
                // not one of the listed items. The review then notes that the parent Outlook
                // folder will be created.
                info.IsNewMunicipality = chkNewMunicipality.IsChecked == true
                    || !cmbMunicipality.Items.Contains(info.Municipality);
            }
            else
            {
                info.ContractNumber = txtContractNumber.Text.Trim();
            }

            return info;
        }

        private List<string> GetSelectedEmployees()
        {
            // Names come from each ticked checkbox's Tag, and blank names are dropped.
            return _employeeCheckboxes
                .Where(cb => cb.IsChecked == true)
                .Select(cb => (cb.Tag as string) ?? "")
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();
        }

        private void PopulateReview()
        {
            // Fills the review panel from a fresh NewProjectInfo, so edits made on earlier steps
            // show up here.
            var info = BuildProjectInfo();
            var employees = GetSelectedEmployees();

            txtReviewName.Text = info.FullProjectName;
            txtReviewPM.Text = $"Project Manager: {info.ProjectManager}";
            txtReviewCompanyDept.Text = $"Company: {info.Company}  |  Department: {info.Department}";
            txtReviewOneDrive.Text = Path.Combine(EffectiveParentRoot, info.FullProjectName);
            // SelectedStructure throws without a template. Step 3 has already blocked reaching
            // review in that state.
            txtReviewStructure.Text = $"Structure: {SelectedStructure().Name}";

            // The three email choices are skip, pick with a stored path, and otherwise a new
            // folder. A ticked pick option with no stored path falls through to the new-folder
            // text.
            if (rbMailSkip.IsChecked == true)
            {
                txtReviewOutlook.Text = "Not linked yet (skipped) — emails won't archive until you link an Outlook folder under Settings → Projects → Filing structure.";
            }
            else if (rbMailPick.IsChecked == true && !string.IsNullOrWhiteSpace(_pickedOutlookPath))
            {
                txtReviewOutlook.Text = $"Existing folder: {_pickedOutlookPath}";
            }
            else
            {
                txtReviewOutlook.Text = $"New folder: Inbox / {info.OutlookParentFolder} / {info.OutlookChildFolder}";
                if (info.ProjectType == "Municipal" && info.IsNewMunicipality)
                    txtReviewOutlook.Text += "\n(new parent folder will be created)";
            }

            string empList = employees.Count > 0 ? string.Join(", ", employees) : "(none)";
            txtReviewCsv.Text = $"Register in projects.csv as \"{info.FullProjectName}\"\n" +
                                $"Company: {info.Company} | Department: {info.Department}\n" +
                                $"Assign to: {empList}\n" +
                                $"Each selected team member will receive a private setup notice in Syderio.";
        }

        #endregion

        #region Navigation Actions

        private async void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Each step runs its own check before it moves on. A failed check shows a warning and
            // leaves the step unchanged.
            if (_currentStep == 1)
            {
                var info = BuildProjectInfo();

                // Check for duplicates
                var existing = _sync.GetSharedProjects()
                    .FirstOrDefault(p => p.Name.Equals(info.FullProjectName, StringComparison.OrdinalIgnoreCase));
                // The duplicate check compares the full project name with shared project names,
                // ignoring case.
                if (existing != null)
                {
                    MessageBox.Show($"A project named \"{info.FullProjectName}\" already exists.",
                        "Duplicate Project", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _currentStep = 2;
                UpdateStep();
            }
            else if (_currentStep == 2)
            {
                // Validate the chosen location: it must be a Q project folder
                // and the project folder must not already exist.
                var info2 = BuildProjectInfo();
                // The same parent root and path rules are checked again in CreateProject, because
                // the folder could appear between steps.
                var parentRoot = EffectiveParentRoot;
                var proposed = Path.Combine(parentRoot, info2.FullProjectName);
                // The path policy throws for a location outside the allowed project tree. Its
                // message is shown and the wizard stays on step 2.
                try { ProjectSetupPolicy.ProjectRelativePath(proposed); }
                catch (Exception ex)
                {
                    MessageBox.Show($"{ex.Message}\n\nChoose Q:\\Projects or a folder below it, such as Q:\\Projects\\PRIVATES.",
                        "Choose a Flo project folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // An existing folder at the target path blocks the step, so the later create
                // cannot merge into an existing folder.
                if (Directory.Exists(proposed))
                {
                    MessageBox.Show($"A folder already exists at:\n{proposed}\n\nPick a different location or change the project name.",
                        "Folder Exists", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _currentStep = 3;
                UpdateStep();
            }
            else if (_currentStep == 3)
            {
                // This repeats the Next-state rule, so a click with no template still cannot pass
                // step 3.
                if (SelectedCompanyTemplate() == null)
                {
                    MessageBox.Show(
                        this,
                        @"Company filing systems are not available on this PC (Q:\General\01 Templates not found or still syncing). Wait for FloDrive to finish syncing, or ask for help.",
                        "Company filing template required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                _currentStep = 4;
                UpdateStep();
            }
            else if (_currentStep == 4)
            {
                // Step 4 has no check. The email choice is only read on review.
                _currentStep = 5;
                UpdateStep();
            }
            else if (_currentStep == 5)
            {
                // CreateProject moves the wizard to step 6 itself, on success and on failure.
                await CreateProject();
            }
            else if (_currentStep == 6)
            {
                // Step 6 closes the window and reports success to the opener, whatever the
                // creation outcome was.
                DialogResult = true;
                Close();
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Steps 2 to 5 only. Back is hidden on step 1 and after creation.
            if (_currentStep >= 2 && _currentStep <= 5)
            {
                _currentStep--;
                UpdateStep();
            }
        }

        private async Task CreateProject()
        {
            // A fresh NewProjectInfo is built here and then filled in as creation runs, with the
            // folder path, email path and filing snapshot.
            var info = BuildProjectInfo();
            // One definition of setup membership everywhere (v146.0.63):
            // selected people plus the project manager.
            var selectedEmployees = ProjectSetupPolicy.BuildRecipients(
                GetSelectedEmployees(), info.ProjectManager);

            // Both buttons are disabled during the awaits so a second click cannot start another
            // create. UpdateStep re-enables Next when the result step is shown.
            btnNext.IsEnabled = false;
            btnBack.IsEnabled = false;
            btnNext.Content = "Creating...";

            // These locals record progress. Each flag is set right after its step succeeds, so the
            // catch block undoes only what was actually done.
            string? oneDrivePath = null;
            string? outlookPath = null;
            int projectId = 0;
            bool csvRegistered = false;
            bool assignmentsRegistered = false;
            bool centralCreated = false;
            // Set when the central call failed twice at transport level. Local state is then kept,
            // because the server may have committed.
            bool unknownCentralOutcome = false;
            bool outlookCreatedByWizard = false;
            Guid cloudId = Guid.Empty;

            // The root is read once so every later step uses the same location.
            var parentRoot = EffectiveParentRoot;
            var proposedFolderPath = Path.Combine(parentRoot, info.FullProjectName);
            string projectRelativePath;
            try
            {
                // Path checks run before anything is created. A failure shows the stopped result
                // without any cleanup, because nothing exists yet.
                projectRelativePath = ProjectSetupPolicy.ProjectRelativePath(proposedFolderPath);
                if (!ProjectSetupPolicy.IsCanonicalProjectPath(
                        info.FullProjectName, proposedFolderPath, false,
                        out string pathBlocker))
                    throw new InvalidOperationException(pathBlocker);
            }
            catch (Exception ex)
            {
                // Moving to step 6 hides Back, so the user cannot edit and retry from this window.
                _currentStep = 6;
                UpdateStep();
                txtResultTitle.Text = "Project Creation Stopped";
                txtResultDetails.Text = ex.Message + "\n\nFormal team projects must be below Q:\\Projects on every computer.";
                btnUndo.Visibility = Visibility.Collapsed;
                return;
            }
            // exactly one filing structure now — the company's own (v4.0.70);
            // SelectedStructure() already requires the template
            var (structureId, structureName, structureTemplate) = SelectedStructure();
            // The company template folder is the source for the creator's folder creation.
            var companyTemplatePath = SelectedCompanyTemplate()
                    ?.Path ?? "";
            if (string.IsNullOrWhiteSpace(companyTemplatePath))
                throw new InvalidOperationException(
                    "Formal projects use the selected CYVENIX or Traditional company filing template. The template library is not available on this PC.");
            bool mailSkip = false;

            // With no template object, the creator builds the project folder from the company
            // template folder. Otherwise CreateTemplateTreeOnDisk builds the tree. Both run on a
            // worker thread so the UI stays responsive.
            try
            {
                // ── Step 1: Create OneDrive folder (company template snapshot, or a saved/built-in tree)
                if (structureTemplate == null)
                    oneDrivePath = await Task.Run(() => _creator.CreateOneDriveFolder(info, companyTemplatePath, parentRoot));
                else
                {
                    // The template is copied to a local before the lambda captures it.
                    var tplForDisk = structureTemplate;
                    oneDrivePath = await Task.Run(() => CreateTemplateTreeOnDisk(info, parentRoot, tplForDisk));
                }

                // ── Step 2: Create Outlook folders
                outlookPath = _creator.CreateOutlookFolders(info);
                outlookCreatedByWizard = true;

                // The filing snapshot is built from the structure id and the created folder. It is
                // stored on info so both the central payload and the override write can send it.
                info.FilingSnapshot = CompanyFilingSnapshot.Build(structureId, oneDrivePath);
                // The local id returned here is what the assignment writes and the rollback calls
                // use.
                projectId = _creator.RegisterProject(info);
                csvRegistered = true;
                // The strict call is expected to fail loudly. A failure lands in the catch with
                // the catalogue entry already recorded for removal.
                _sync.AddProjectAssignmentsStrict(projectId, selectedEmployees);
                assignmentsRegistered = true;

                // Worked out before the central call, so a missing or out-of-tree email folder
                // fails while rollback is still possible.
                var emailRelativePath = RelativeEmailPath(info, (structureId, structureName, structureTemplate), oneDrivePath, !mailSkip);
                // The central RPC creates the project, memberships and setup requests in one go.
                // It throws CentralProjectOutcomeUnknownException after two transport failures.
                var central = await CreateCloudProjectWithTeamAsync(
                    info, selectedEmployees,
                    projectRelativePath,
                    mailSkip ? null : info.OutlookParentFolder,
                    mailSkip ? null : info.OutlookChildFolder,
                    mailSkip ? null : emailRelativePath);
                // From here on centralCreated is true, and the catch keeps all local and central
                // data instead of rolling back.
                cloudId = central.ProjectId;
                centralCreated = true;

                // v146.0.29 — make Flo the project's PM from day one: write a
                // project_meta row with flo_role='pm'. Best-effort: project
                // creation already succeeded, so a failed PM bootstrap is
                // logged but does not roll the project back.
                try { await EnsureFloPmAppointmentAsync(cloudId); }
                catch (Exception pmEx) { Logger.Warn($"[NewProjectWizard] Flo PM appointment for '{info.FullProjectName}': {pmEx.Message}"); }

                // ── Cache locally only when the current user is a member.
                if (central.CurrentUserIncluded)
                    _db.EnsureProject(info.FullProjectName, oneDrivePath);
                // Shared data is reloaded so the assignment checks below read what was actually
                // written, not the wizard's own view.
                _sync.ReloadSharedData();

                // These snapshots are taken once and reused for every employee check.
                var activeProjects = _sync.GetSharedProjects();
                var assignmentMap = _sync.GetAllAssignments();
                // Every recipient's assignment must be visible in the reloaded data. One failure
                // stops creation but leaves the central project in place.
                foreach (var employee in selectedEmployees)
                {
                    if (!ProjectSetupPolicy.AssignmentIsVerified(
                            info.FullProjectName, employee, activeProjects,
                            assignmentMap, out string assignmentBlocker))
                        throw new InvalidOperationException(
                            $"{employee}'s timesheet assignment was not verified: {assignmentBlocker}");
                }

                // ── Step 3: refresh the project name lookup, then save the
                // filing override to project_meta.folder_template_override.
                try
                {
                    // Refreshing the name lookup is best effort. A failure is logged and creation
                    // goes on.
                    var nameLookup = (Application.Current as App)?.ProjectNameLookup;
                    if (nameLookup != null)
                        await nameLookup.PreloadAsync();
                }
                catch (Exception lookupEx)
                {
                    Logger.Warn($"[NewProjectWizard] ProjectNameLookup refresh: {lookupEx.Message}");
                }
                // The result only changes the wording of the summary. A false return does not stop
                // creation.
                bool overrideSaved = await WriteFilingOverrideAsync(
                    cloudId, info, oneDrivePath, (structureId, structureName, structureTemplate), null);

                // A create may not report success until the caller, when part
                // of the transaction, has a saved local Q path and verified
                // local Outlook→folder/catalogue link. Other selected users are
                // repaired on their own next login, not blocked here.
                App? appForLocalSetup = Application.Current as App;
                // Local setup runs only when the signed-in user is a member. Other members finish
                // their setup on their own computers.
                if (central.CurrentUserIncluded)
                {
                    // Saves this computer's folder for the central project id. Missing
                    // FolderTemplates counts as a failure.
                    bool localPathSaved = appForLocalSetup?.FolderTemplates != null
                        && await appForLocalSetup.FolderTemplates.SetMyProjectPathAsync(cloudId, oneDrivePath);
                    if (!localPathSaved)
                        throw new InvalidOperationException(
                            "The project was created centrally, but Syderio could not save this computer's Q project folder.");
                    // With email requested, an Outlook path must exist for this computer before it
                    // can be marked complete.
                    if (!mailSkip && string.IsNullOrWhiteSpace(outlookPath))
                        throw new InvalidOperationException(
                            "This project requested email setup, but this computer has not linked an Outlook folder yet.");

                    if (!string.IsNullOrWhiteSpace(outlookPath))
                    {
                        // The local email source is recorded and the archive cache rebuilt before
                        // the mapping is written.
                        _db.SetLocalEmailSource(cloudId, outlookPath);
                        if (appForLocalSetup!.Supabase == null || appForLocalSetup.ProjectNameLookup == null)
                            throw new InvalidOperationException(
                                "The local email setup service is not ready.");
                        await EmailArchive.Services.EmailArchiveCacheRebuilder.RebuildAsync(
                            _db, appForLocalSetup.Supabase, appForLocalSetup.FolderTemplates,
                            appForLocalSetup.ProjectNameLookup,
                            null, TenantContext.Require());
                        // The stored relative email path uses forward slashes, so it is converted
                        // to this platform's separator under the project folder.
                        var localEmailFolder = Path.Combine(
                            oneDrivePath,
                            emailRelativePath!.Replace('/', Path.DirectorySeparatorChar));
                        if (!Directory.Exists(localEmailFolder))
                            throw new InvalidOperationException(
                                $"The project email folder is missing at {localEmailFolder}.");
                        // Maps the Outlook folder to the project's email folder on disk for this
                        // computer.
                        _db.SaveFolderMapping(new FolderMapping
                        {
                            OutlookPath = outlookPath,
                            OutlookName = info.OutlookChildFolder,
                            DiskPath = localEmailFolder
                        });
                        // The mapping is read back and compared as full paths, ignoring case, so a
                        // write that did not land is caught here.
                        FolderMapping? savedMapping = _db.GetFolderMapping(outlookPath);
                        if (savedMapping == null
                            || !string.Equals(
                                   Path.GetFullPath(savedMapping.DiskPath ?? ""),
                                   Path.GetFullPath(localEmailFolder),
                                   StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                "Syderio could not verify this computer's Outlook-to-project email link.");
                        }
                    }

                    // Checks that this computer's saved project paths and email sources now
                    // include the new project.
                    if (!ProjectSetupPolicy.LocalSetupIsVerified(
                            cloudId, info.FullProjectName, oneDrivePath, outlookPath,
                            appForLocalSetup!.FolderTemplates.GetMyProjectPathsSnapshot(), _db.GetLocalEmailSources(),
                            out string localBlocker))
                        throw new InvalidOperationException(localBlocker);
                    // Checks that the project now shows in this user's timesheet lists.
                    if (!ProjectSetupPolicy.TimesheetVisibilityIsVerified(
                            info.FullProjectName, _sync.GetSharedProjects(),
                            _sync.GetAssignedProjects(), out string visibilityBlocker))
                        throw new InvalidOperationException(visibilityBlocker);

                    // The RPC must return this caller's setup request id. Without it the request
                    // cannot be completed and stays pending.
                    if (central.CallerSetupRequestId is not Guid setupRequestId)
                    {
                        throw new InvalidOperationException(
                            "The project was created, but this computer's setup request could not be identified. It remains pending.");
                    }
                    // Marks the caller's setup request complete for this machine name. A false
                    // result leaves it pending and fails the local setup.
                    var notifier = new ProjectNotifier(
                        _sync.TimesheetsFolder, _sync.UserName, appForLocalSetup.Supabase);
                    var pendingSetup = new PendingProject
                    {
                        RequestId = setupRequestId,
                        ProjectId = cloudId,
                        FullProjectName = info.FullProjectName
                    };
                    if (!await notifier.CompleteAsync(pendingSetup, Environment.MachineName))
                        throw new InvalidOperationException(
                            "The project was created, but this computer's setup request could not be confirmed. It remains pending.");
                }

                // Success path: the summary lists the project, the team, the folder, the
                // structure, email status and any template files that were not copied.
                _currentStep = 6;
                UpdateStep();

                var empStr = selectedEmployees.Count > 0
                    ? string.Join(", ", selectedEmployees) : "None";
                // Archiving is described as active only when the filing override was saved.
                var outlookStr = outlookPath != null
                    ? $"Emails: linked to {outlookPath}" + (overrideSaved ? " (archiving active)" : "")
                    : "Emails: not linked yet — link later under Settings → Projects → Filing structure";
                // Flag template files that were only online and so were not
                // copied (v4.0.69).
                var notCopiedNote = DescribeNotCopiedTemplateFiles(info.TemplateFilesNotCopied);
                // The summary ends with a line that depends on whether the current user is a
                // member.
                txtResultTitle.Text = "Project Created & Connected";
                txtResultDetails.Text =
                    $"Project: {info.FullProjectName}\n" +
                    $"Company: {info.Company}  |  Department: {info.Department}\n" +
                    $"Project Manager: {info.ProjectManager}\n" +
                    $"Assigned to: {empStr}\n\n" +
                    $"Created at: {oneDrivePath}\n" +
                    $"Structure: {structureName}\n" +
                    notCopiedNote +
                    $"{outlookStr}\n\n" +
                    $"✓ {info.ProjectManager} is the project manager.\n{(overrideSaved ? "✓ Filing links saved — diary, emails and documents all know their folders.\n" : "")}" +
                    (central.CurrentUserIncluded ? "\nThe project is now available in your time entry dropdown.\n" : "\nYou were not selected to work on this project, so it will not appear in your own timesheet.\n") +
                    "Team members will be notified on their next Syderio startup.";

                btnUndo.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // The exception type decides between rollback and keeping state. Only a transport
                // failure on both attempts counts as an unknown central outcome.
                unknownCentralOutcome = ex is CentralProjectOutcomeUnknownException;
                var cleanupFailures = new List<string>();
                // The folder to clean up starts as the path returned by folder creation, if that
                // step finished.
                string? cleanupFolder = oneDrivePath;

                // The central RPC is all-or-nothing if the result is known;
                // a timeout is not a rollback. Remove local cache/folder
                // evidence only when the server did not commit.
                if (!centralCreated && !unknownCentralOutcome)
                {
                    // Cleanup runs in reverse order of creation: assignments, catalogue entry,
                    // Outlook folders, then the disk folder. Each failure is collected rather than
                    // thrown.
                    if (assignmentsRegistered)
                    {
                        try { _sync.RemoveProjectAssignmentsStrict(projectId, selectedEmployees); }
                        catch (Exception cleanupEx) { cleanupFailures.Add(cleanupEx.Message); }
                    }

                    if (csvRegistered)
                    {
                        try { _sync.RemoveProjectStrict(projectId, info.FullProjectName); }
                        catch (Exception cleanupEx) { cleanupFailures.Add(cleanupEx.Message); }
                    }

                    if (outlookCreatedByWizard && outlookPath != null)
                    {
                        try { _creator.DeleteOutlookFolders(info.OutlookParentFolder, info.OutlookChildFolder); }
                        catch (Exception cleanupEx) { cleanupFailures.Add(cleanupEx.Message); }
                    }

                    // If folder creation threw after setting info.OneDriveFolderPath, that path is
                    // used so a partly built tree can still be removed.
                    cleanupFolder ??= info.OneDriveFolderPath;
                    // The disk folder is deleted only when every earlier cleanup succeeded, so
                    // files are not removed while catalogue or assignment entries still point at
                    // them.
                    if (cleanupFolder != null && cleanupFailures.Count == 0)
                    {
                        try { _creator.DeleteOneDriveFolder(cleanupFolder); }
                        catch (Exception cleanupEx) { cleanupFailures.Add(cleanupEx.Message); }
                    }
                }

                bool folderStillExists;
                // A failed existence check counts as the folder still being there, so the user is
                // told to look.
                try { folderStillExists = cleanupFolder != null && Directory.Exists(cleanupFolder); }
                catch { folderStillExists = true; }

                _currentStep = 6;
                UpdateStep();
                // There are three outcomes. A committed central project keeps everything and waits
                // for this computer's setup. An unknown outcome keeps all local state. A known
                // failure reports the rollback result.
                if (centralCreated)
                {
                    txtResultTitle.Text = "Project Created — This PC Still Needs Setup";
                    txtResultDetails.Text =
                        $"{info.FullProjectName} exists centrally and its team access was kept safe.\n\n" +
                        $"This computer did not finish setup:\n{ex.Message}\n\n" +
                        "Syderio has not marked this computer complete and will ask again. No project folder or team data was deleted.";
                }
                else if (unknownCentralOutcome)
                {
                    txtResultTitle.Text = "Central Result Needs Checking";
                    txtResultDetails.Text =
                        $"Syderio lost the central reply while creating {info.FullProjectName}. The central project may already exist.\n\n" +
                        $"{ex.Message}\n\n" +
                        "The new Q project folder and local catalogue entries were kept safe. Do not create the same project under another name. Reopen Syderio; if the central transaction completed, its setup request will appear.";
                }
                else
                {
                    txtResultTitle.Text = "Project Creation Failed";
                    // Collected cleanup errors come first, then a leftover folder with its path,
                    // otherwise a fully removed result.
                    string outcome = cleanupFailures.Count > 0
                        ? "Some local cleanup could not be verified. Nothing was reported as complete:\n- " +
                          string.Join("\n- ", cleanupFailures)
                        : folderStillExists
                            ? "The new local catalogue and assignment changes were removed, but the project folder is still on disk:\n" +
                              $"{cleanupFolder}\nDelete it yourself before trying again."
                            : "The new local catalogue, assignment and folder changes were removed.";
                    txtResultDetails.Text =
                        "The project was not created centrally:\n" +
                        ex.Message + "\n\n" + outcome;
                }
                btnUndo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resolves people, company and department to central ids, then posts one
        /// create_project_with_team call, retrying once. It returns the parsed result with
        /// CurrentUserIncluded filled in.
        /// </summary>
        private async Task<CloudProjectCreationResult> CreateCloudProjectWithTeamAsync(
            NewProjectInfo project, IReadOnlyCollection<string> participants,
            string projectRelativePath, string? outlookParent,
            string? outlookChild, string? emailRelativePath)
        {
            // Creating a formal project needs a signed-in client. Without one the method throws
            // before any network call.
            var supabase = (Application.Current as App)?.Supabase;
            if (supabase == null || !supabase.IsSignedIn)
                throw new InvalidOperationException("Syderio must be signed in before a formal project can be created.");

            try
            {
            var memberships = new ProjectMembershipSync(supabase, TenantContext.Require());
            // Each participant name must resolve to exactly one active profile. Resolution errors
            // are joined into one message.
            var profileResult = await memberships.ResolveExactProfilesAsync(participants);
            if (!profileResult.Success)
            {
                throw new InvalidOperationException(
                    string.Join("\n", profileResult.Errors));
            }
            // The project manager must have a profile of their own, because the payload sends the
            // manager's profile id.
            if (!profileResult.ProfilesByName.TryGetValue(project.ProjectManager, out var pmProfileId))
            {
                throw new InvalidOperationException(
                    $"{project.ProjectManager} does not have an active Syderio login.");
            }

            // The payload requires distinct members; each selected name must
            // map to exactly one profile.
            var memberIds = participants
                .Select(name => profileResult.ProfilesByName[name])
                .Distinct()
                .ToArray();
            // Two names that map to one profile shrink the distinct list. For example three names
            // and two ids give 2 against 3, which throws.
            if (memberIds.Length != participants.Count)
                throw new InvalidOperationException(
                    "One or more selected people could not be identified exactly.");

            // The token is refreshed before the client is created, so both attempts carry a
            // current token.
            await supabase.EnsureFreshTokenAsync();
            using var http = supabase.CreateAuthenticatedHttp();
            var (companyId, departmentId) = await ResolveCompanyAndDepartmentAsync(
                http, project.Company, project.Department);
            // The payload is serialized once, so both attempts send identical bytes with the same
            // request id.
            var payload = BuildCloudProjectCreationPayload(
                _creationRequestId, project, companyId, departmentId, pmProfileId,
                memberIds, projectRelativePath, outlookParent, outlookChild, emailRelativePath);

            // One replay only: the database RPC detects the original
            // transaction by request id and returns its outcome without
            // writing membership, notification, or project-meta rows again.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    // Content is created for each attempt because the previous one is disposed
                    // after its send.
                    using var content = new StringContent(
                        payload, System.Text.Encoding.UTF8, "application/json");
                    // A new request content goes out on each loop pass, against the same RPC
                    // endpoint.
                    using var response = await http.PostAsync(
                        "/rest/v1/rpc/create_project_with_team", content);
                    string body = await response.Content.ReadAsStringAsync();
                    // A 5xx status on the first attempt goes round again. A 4xx status, or a 5xx
                    // on the second attempt, throws as a known failure, and CreateProject then
                    // rolls back local changes.
                    if (!response.IsSuccessStatusCode)
                    {
                        // 5xx may happen after the transaction committed but
                        // before the response arrived — retry the identical
                        // request-id payload once. 4xx is a real validation
                        // failure and must not be blindly repeated.
                        if (attempt == 1 && (int)response.StatusCode >= 500) continue;
                        // The status code and response body are both put in the message so the
                        // cause can be read from the result screen.
                        throw new InvalidOperationException(
                            $"Central project registration failed ({(int)response.StatusCode}): {body}");
                    }

                    // Parsing also checks that the manager and the counts were confirmed, and
                    // throws if not.
                    using var doc = JsonDocument.Parse(body);
                    var result = ParseCloudProjectCreation(
                        doc.RootElement, participants.Count, pmProfileId);
                    // The caller is included only when the signed-in user's id parses as a Guid
                    // and is one of the member ids.
                    bool currentIncluded = Guid.TryParse(supabase.CurrentUser?.Id, out var currentUserId)
                        && memberIds.Contains(currentUserId);
                    return result with { CurrentUserIncluded = currentIncluded };
                }
                catch (HttpRequestException) when (attempt == 1) { continue; }
                catch (TaskCanceledException) when (attempt == 1) { continue; }
                catch (HttpRequestException ex)
                {
                    // A second transport failure or timeout becomes the unknown-outcome exception,
                    // which makes CreateProject keep local state.
                    throw new CentralProjectOutcomeUnknownException(
                        "The central service did not return a result after two attempts.", ex);
                }
                catch (TaskCanceledException ex)
                {
                    throw new CentralProjectOutcomeUnknownException(
                        "The central service did not return a result after two attempts.", ex);
                }
            }
            throw new InvalidOperationException(
                "The central project service did not answer after a safe retry.");
            }
            catch (Exception ex)
            {
                // Logs and rethrows with throw; so the exception type, which CreateProject
                // inspects, is kept.
                Logger.Warn($"[NewProjectWizard] CreateCloudProjectWithTeam: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Shared by the payload builder. Null values are left out, so a missing department id or
        /// skipped email fields are absent from the JSON.
        /// </summary>
        private static readonly JsonSerializerOptions ProjectSetupPayloadJsonOptions =
            new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

        /// <summary>Serialize the central project payload and its filing
        /// snapshot in one call.</summary>
        internal static string BuildCloudProjectCreationPayload(
            Guid requestId, NewProjectInfo project, Guid companyId,
            Guid? departmentId, Guid projectManagerId,
            IReadOnlyCollection<Guid> memberIds,
            string projectRelativePath, string? outlookParent,
            string? outlookChild, string? emailRelativePath)
        {
            // Top-level keys are the RPC's parameter names. p_project_path carries version 2, the
            // relative path, the email binding, the setup-request flag and the frozen filing
            // snapshot.
            return JsonSerializer.Serialize(new
            {
                p_request_id = requestId,
                p_name = project.FullProjectName,
                p_company_id = companyId,
                p_department_id = departmentId,
                p_project_manager_id = projectManagerId,
                p_member_ids = memberIds,
                p_project_path = new
                {
                    version = 2,
                    project_type = project.ProjectType,
                    q_relative_path = projectRelativePath,
                    outlook_parent = outlookParent,
                    outlook_child = outlookChild,
                    email_correspondence_path = emailRelativePath,
                    create_setup_requests = true,
                    starter = project.FilingSnapshot?.Starter,
                    filing_snapshot = project.FilingSnapshot
                }
            }, ProjectSetupPayloadJsonOptions);
        }

        /// <summary>
        /// CurrentUserIncluded defaults to false from parsing. CreateCloudProjectWithTeamAsync sets
        /// it with a with-expression.
        /// </summary>
        internal sealed record CloudProjectCreationResult(
            Guid ProjectId,
            int MembershipsAdded,
            int SetupRequestsCreated,
            bool PmGranted,
            bool Replayed,
            bool CurrentUserIncluded = false,
            Guid? CallerSetupRequestId = null);

        /// <summary>RPC responses may arrive as a one-element array or as a
        /// JSON string. Accept only the final verified structure.</summary>
        internal static CloudProjectCreationResult ParseCloudProjectCreation(
            JsonElement root, int expectedParticipants, Guid expectedProjectManager)
        {
            // A one-element array is unwrapped. An array of any other length stays an array and
            // fails the object check below.
            var element = root;
            if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() == 1)
                element = element[0];
            // A JSON string holding JSON is parsed and run through the same checks. A JSON null
            // string parses as an empty object, which has no project id.
            if (element.ValueKind == JsonValueKind.String)
            {
                using var nested = JsonDocument.Parse(element.GetString() ?? "{}");
                return ParseCloudProjectCreation(nested.RootElement, expectedParticipants, expectedProjectManager);
            }
            // The response must be an object with a non-empty Guid project_id, or nothing counts
            // as created.
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty("project_id", out var projectIdElement)
                || !Guid.TryParse(projectIdElement.GetString(), out var projectId)
                || projectId == Guid.Empty)
            {
                throw new InvalidOperationException(
                    "The central project service returned no project id.");
            }

            // A count may arrive as a number or as an array of rows. Both "members": 3 and a
            // three-element array give 3.
            int members = CountResult(element, "members");
            int requests = CountResult(element, "setup_requests");
            // The returned manager id must equal the one that was sent. A missing or different id
            // counts as not confirmed.
            bool pm = element.TryGetProperty("project_manager", out var pmElement)
                && Guid.TryParse(pmElement.GetString(), out var appointedPm)
                && appointedPm == expectedProjectManager;
            bool replayed = element.TryGetProperty("replayed", out var replayedElement)
                && replayedElement.ValueKind == JsonValueKind.True;
            // The caller's setup request id is optional here. CreateProject requires it only when
            // the caller is a member.
            Guid? callerSetupRequestId = element.TryGetProperty(
                    "caller_setup_request_id", out var setupRequestElement)
                && Guid.TryParse(setupRequestElement.GetString(), out var setupRequestId)
                && setupRequestId != Guid.Empty
                    ? setupRequestId : null;

            // Empty confirmation arrays mean the transaction did not complete,
            // even when the PostgreSQL wrapper itself returned HTTP 200.
            if (!pm)
                throw new InvalidOperationException("The selected project manager was not confirmed centrally.");
            // Counts are compared as at least the expected number. With 3 participants, 2
            // confirmed memberships throw, while 3 or more pass.
            if (members < expectedParticipants)
                throw new InvalidOperationException(
                    $"Only {members} of {expectedParticipants} project memberships were confirmed.");
            if (requests < expectedParticipants)
                throw new InvalidOperationException(
                    $"Only {requests} of {expectedParticipants} setup requests were confirmed.");
            return new CloudProjectCreationResult(
                projectId, members, requests, pm, replayed, false,
                callerSetupRequestId);
        }

        /// <summary>
        /// Missing properties, non-array values and numbers outside Int32 all count as 0, which
        /// fails the checks above whenever participants were sent.
        /// </summary>
        private static int CountResult(JsonElement result, string property)
        {
            if (!result.TryGetProperty(property, out var element)) return 0;
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int value)) return value;
            return element.ValueKind == JsonValueKind.Array
                ? element.GetArrayLength() : 0;
        }

        private static async Task<(Guid CompanyId, Guid? DepartmentId)> ResolveCompanyAndDepartmentAsync(
            System.Net.Http.HttpClient http, string companyName, string departmentName)
        {
            // The company is required. A blank name throws, and a name that does not resolve to
            // exactly one row is reported as not found.
            var companyId = await ResolveExactNamedIdAsync(http, "companies", companyName, required: true);
            if (companyId == null)
                throw new InvalidOperationException(
                    $"Company '{companyName}' was not found centrally.");
            // The department is looked up only within the resolved company. A blank department
            // name gives null, which is left out of the payload.
            var departmentId = string.IsNullOrWhiteSpace(departmentName) ? null
                : await ResolveExactNamedIdAsync(http, "departments", departmentName,
                    required: false, companyId: companyId.Value);
            if (!string.IsNullOrWhiteSpace(departmentName) && departmentId == null)
                throw new InvalidOperationException(
                    $"Department '{departmentName}' was not found centrally.");
            return (companyId.Value, departmentId);
        }

        /// <summary>
        /// Looks up an id by exact name through the REST filter. Any result other than exactly one
        /// row returns null, so an ambiguous name is treated the same as a missing one.
        /// </summary>
        private static async Task<Guid?> ResolveExactNamedIdAsync(
            System.Net.Http.HttpClient http, string table, string name,
            bool required, Guid? companyId = null)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                if (required) throw new InvalidOperationException($"{table} name is required.");
                return null;
            }
            // The company scope uses the hyphenated Guid format in the eq filter.
            string scope = companyId is Guid id ? $"&company_id=eq.{id:D}" : "";
            // The name is trimmed and URL-escaped. limit=2 is enough to tell one match apart from
            // several.
            using var response = await http.GetAsync(
                $"/rest/v1/{table}?name=eq.{Uri.EscapeDataString(name.Trim())}{scope}&select=id,name&limit=2");
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Could not verify {table} ({(int)response.StatusCode}): {body}");
            using var doc = JsonDocument.Parse(body);
            // Zero rows, two rows, a missing id or an unparseable id all return null.
            if (doc.RootElement.ValueKind != JsonValueKind.Array
                || doc.RootElement.GetArrayLength() != 1
                || !doc.RootElement[0].TryGetProperty("id", out var idElement)
                || !Guid.TryParse(idElement.GetString(), out var parsedId))
            {
                return null;
            }
            return parsedId;
        }

        /// <summary>The email folder relative to the project root. The
        /// project's recorded email folder is preferred, otherwise the
        /// structure's folder with the "emails" purpose.</summary>
        private static string? RelativeEmailPath(
            NewProjectInfo project,
            (string Id, string Name, ProjectTemplate? Template) structure,
            string projectRoot, bool emailRequested)
        {
            // Returns null when no email folder is wanted, so the payload sends no email binding.
            if (!emailRequested) return null;
            // The folder creation step may already have set an absolute email folder path on the
            // project. That value wins over the template lookup.
            string? parsedEmailPath = project.EmailCorrespondencePath;
            if (string.IsNullOrWhiteSpace(parsedEmailPath))
            {
                // Otherwise the first template folder whose purpose is "emails" is used, resolved
                // under the project root.
                var purposeFolder = structure.Template?.Folders.FirstOrDefault(folder =>
                        string.Equals(folder.Purpose, "emails",
                            StringComparison.OrdinalIgnoreCase));
                if (purposeFolder != null && !string.IsNullOrWhiteSpace(purposeFolder.Path))
                    parsedEmailPath = Path.Combine(projectRoot,
                        purposeFolder.Path.Replace('/', Path.DirectorySeparatorChar));
            }
            if (string.IsNullOrWhiteSpace(parsedEmailPath))
                throw new InvalidOperationException(
                    "The selected filing structure has no project email folder. Choose a structure with an email folder or skip email setup.");

            // Both paths are normalised and trailing separators trimmed so the prefix test below
            // compares like with like.
            string root = Path.GetFullPath(projectRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string candidate = Path.GetFullPath(parsedEmailPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Adding the separator stops "C:\P\X2\Mail" from passing as inside "C:\P\X". The root
            // itself also fails, because it lacks the trailing separator.
            if (!candidate.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The project email folder must be inside the Q project folder.");
            }
            // The folder must already exist on disk. This runs before the central call, so a
            // missing folder still allows rollback.
            if (!Directory.Exists(candidate))
            {
                throw new InvalidOperationException(
                    $"The project email folder was not created at {candidate}.");
            }
            // For root "C:\P\X" and "C:\P\X\03 Mail\In" the result is "03 Mail/In", stored with
            // forward slashes.
            string relative = Path.GetRelativePath(root, candidate).Replace('\\', '/');
            if (!ProjectSetupPolicy.IsSafeRelativePath(relative))
                throw new InvalidOperationException("The email folder in the selected structure is unsafe.");
            return relative;
        }

        /// <summary>
        /// Appoint Flo as the project's manager: upsert the project_meta row
        /// with flo_role='pm' and a flo_pm_since timestamp, then verify what
        /// the database returned. projectId is the central project id.
        /// </summary>
        private async Task EnsureFloPmAppointmentAsync(Guid projectId)
        {
            var app = Application.Current as App;
            var sb = app?.Supabase;
            // A missing app or sign-in throws. CreateProject catches this, logs it and keeps the
            // project.
            if (app == null || sb == null || !sb.IsSignedIn)
                throw new InvalidOperationException(
                    "The project was created centrally, but Flo could not be confirmed as its project manager because the cloud sign-in is unavailable.");

            var tenantId = TenantContext.Require();
            // The JSON is built by string concatenation. Guids and round-trip "o" timestamps
            // contain no characters that need escaping.
            var row = "{\"tenant_id\":\"" + tenantId + "\"," +
                "\"project_id\":\"" + projectId + "\"," +
                "\"flo_role\":\"pm\"," +
                "\"flo_pm_since\":\"" + DateTime.UtcNow.ToString("o") + "\"}";

            using var http = sb.CreateAuthenticatedHttp();
            // merge-duplicates with the on_conflict columns turns the POST into an upsert.
            // return=representation asks for the row back so it can be verified.
            http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates,return=representation");
            using var content = new StringContent(row, System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(
                "/rest/v1/project_meta?on_conflict=tenant_id,project_id" +
                "&select=tenant_id,project_id,flo_role,flo_pm_since", content);
            var body = await resp.Content.ReadAsStringAsync();
            // The status and the returned row are checked together. Any mismatch throws with the
            // reason included.
            if (!TryValidateNewProjectFloPmUpsertResponse(
                    (int)resp.StatusCode, body, tenantId, projectId,
                    out string resultError))
            {
                throw new InvalidOperationException(
                    $"The project was created centrally, but Flo could not be confirmed as its project manager. {resultError}");
            }
        }

        /// <summary>
        /// The shared role check runs first, for status, tenant, project and role "pm". Only after
        /// it passes is flo_pm_since read from the first returned row.
        /// </summary>
        internal static bool TryValidateNewProjectFloPmUpsertResponse(
            int statusCode, string? responseJson,
            Guid expectedTenantId, Guid expectedProjectId,
            out string error)
        {
            if (!FloProjectMemory.TryValidateFloRoleUpsertResponse(
                    statusCode, responseJson, expectedTenantId, expectedProjectId,
                    "pm", out error))
                return false;

            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(responseJson!);
                // The timestamp must be present and parse as a date. An empty or unparseable value
                // is a failure.
                string? appointedAt = document.RootElement[0]
                    .GetProperty("flo_pm_since").GetString();
                if (!string.IsNullOrWhiteSpace(appointedAt)
                    && DateTimeOffset.TryParse(appointedAt, out _))
                {
                    error = "";
                    return true;
                }
                error = "The database did not return Flo's PM appointment timestamp.";
                return false;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException
                                           or InvalidOperationException)
            {
                error = $"The database PM appointment timestamp could not be read: {ex.Message}";
                return false;
            }
        }

        /// <summary>Summarise template files that existed only online (OneDrive
        /// placeholders) and therefore were NOT copied — the user must open
        /// them once in the template folder and copy them (v4.0.69).</summary>
        private static string DescribeNotCopiedTemplateFiles(IReadOnlyList<string> notCopied)
        {
            // Null or empty gives an empty string, so the summary gets no warning line.
            if (notCopied == null || notCopied.Count == 0) return "";
            // At most 15 names are listed. For 18 files the text shows 15 names and "and 3 more".
            var shown = string.Join(", ", notCopied.Take(15));
            if (notCopied.Count > 15) shown += $" and {notCopied.Count - 15} more (all of them are listed in the Syderio log)";
            // Singular and plural wording follow the count.
            var verb = notCopied.Count == 1 ? "was" : "were";
            var noun = notCopied.Count == 1 ? "template file" : "template files";
            return $"⚠ {notCopied.Count} {noun} {verb} not downloaded on this PC yet and {verb} not copied: {shown}. Open them once in the template folder and copy them into the project.\n";
        }

        /// <summary>Materialise a template's folder tree under the project
        /// root and record the project and email folders.</summary>
        private static string CreateTemplateTreeOnDisk(NewProjectInfo project, string parentRoot, ProjectTemplate template)
        {
            // The parent is created if it is missing, but an existing project folder is refused,
            // so an earlier project is never merged into.
            Directory.CreateDirectory(parentRoot);
            var root = Path.Combine(parentRoot, project.FullProjectName);
            if (Directory.Exists(root))
                throw new InvalidOperationException($"Folder already exists: {root}");
            Directory.CreateDirectory(root);
            foreach (var folder in template.Folders)
            {
                if (string.IsNullOrWhiteSpace(folder.Path)) continue;
                // Template paths use forward slashes. They are converted and stripped of leading
                // and trailing separators so Path.Combine keeps them under the root.
                var rel = folder.Path.Replace('/', Path.DirectorySeparatorChar)
                    .Trim(Path.DirectorySeparatorChar);
                // One bad template path (illegal chars, path too long) must not
                // abort the whole project — skip it and keep creating (v146.0.58)
                try { Directory.CreateDirectory(Path.Combine(root, rel)); }
                catch (Exception ex) { Logger.Warn($"[NewProjectWizard] create '{rel}': {ex.Message}"); }
            }
            // Set before returning so a later failure can still find the folder to remove.
            project.OneDriveFolderPath = root;
            var emailFolder = template.Folders.FirstOrDefault(f =>
                string.Equals(f.Purpose, "emails", StringComparison.OrdinalIgnoreCase));
            // The first folder with the "emails" purpose becomes the absolute email path. With
            // none, it is null and RelativeEmailPath falls back to the template lookup.
            project.EmailCorrespondencePath = emailFolder != null
                ? Path.Combine(root, emailFolder.Path.Replace('/', Path.DirectorySeparatorChar)) : null;
            return root;
        }

        /// <summary>UPSERT the filing template that created this project into
        /// project_meta.folder_template_override, then refresh the local
        /// project override, resolver index and email-archive cache.
        /// Returns true if the override landed in cloud, false on any failure.</summary>
        private async Task<bool> WriteFilingOverrideAsync(
            Guid projectId,
            NewProjectInfo info,
            string targetPath,
            (string Id, string Name, ProjectTemplate? Template) resolution,
            string? outlookPath)
        {
            // Any failure, including not being signed in, returns false instead of throwing,
            // because the project already exists centrally.
            try
            {
                var app = Application.Current as App;
                var sb = app?.Supabase;
                if (sb == null || !sb.IsSignedIn) return false;

                // The database contains bindings only. Every path is resolved
                // from this computer's Q root; local links remain separate.
                ProjectTemplate effectiveTemplate;
                // A template object is deep-copied by a JSON round trip before it is edited.
                // Otherwise the frozen company snapshot on info is used.
                if (resolution.Template != null)
                {
                    effectiveTemplate = JsonSerializer.Deserialize<ProjectTemplate>(
                        JsonSerializer.Serialize(resolution.Template))
                        ?? throw new InvalidOperationException("The chosen filing template could not be copied.");
                    // The copy records the structure id as its starter.
                    effectiveTemplate.Starter = resolution.Id;
                    foreach (var startingFolder in effectiveTemplate.Folders)
                    {
                        // Each purpose not yet bound is bound to the first folder carrying it and
                        // marked starter-default. Later folders with the same purpose leave that
                        // binding alone.
                        if (!string.IsNullOrWhiteSpace(startingFolder.Purpose) &&
                            !effectiveTemplate.Purposes.ContainsKey(startingFolder.Purpose))
                        {
                            effectiveTemplate.Purposes[startingFolder.Purpose] = new PurposeBinding
                            {
                                Path = startingFolder.Path,
                                SetBy = "starter-default"
                            };
                        }
                    }
                }
                else
                {
                    // Without the snapshot there is nothing to store, and the method returns false
                    // through the catch.
                    effectiveTemplate = info.FilingSnapshot
                        ?? throw new InvalidOperationException("The frozen company filing snapshot is missing.");
                }
                foreach (var binding in effectiveTemplate.Purposes.Values)
                    // Outlook sources are computer-specific and never stored
                    // in the shared Q filing template (v4.0.71).
                    binding.OutlookSource = null;
                // Every folder path must pass the relative-path check. One unsafe path stops the
                // whole write.
                foreach (var folder in effectiveTemplate.Folders)
                {
                    if (!ProjectSetupPolicy.IsSafeRelativePath(folder.Path))
                        throw new InvalidOperationException(
                            $"The filing template contains a machine-specific or unsafe folder path: {folder.Path}");
                }
                // Purposes marked omitted are exempt, because their path is not used.
                foreach (var entry in effectiveTemplate.Purposes)
                {
                    if (!entry.Value.Omitted && !ProjectSetupPolicy.IsSafeRelativePath(entry.Value.Path))
                        throw new InvalidOperationException(
                            $"The filing purpose '{entry.Key}' contains a machine-specific or unsafe folder path.");
                }
                // Stored with snake_case names and nulls left out, matching the central payload
                // options.
                var foldertemplatejson = JsonSerializer.Serialize(effectiveTemplate,
                    new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    });
                var tenantId = TenantContext.Require();
                using (var http = sb.CreateAuthenticatedHttp())
                {
                    http.DefaultRequestHeaders.Add(
                        "Prefer", "resolution=merge-duplicates,return=minimal");
                    // The template JSON is embedded as an object value next to the Guid keys, and
                    // the request upserts on tenant and project.
                    var body = new StringContent(
                        $"{{\"tenant_id\":\"{tenantId}\",\"project_id\":\"{projectId}\",\"folder_template_override\":{foldertemplatejson}}}",
                        System.Text.Encoding.UTF8, "application/json");
                    var resp = await http.PostAsync(
                        "/rest/v1/project_meta?on_conflict=tenant_id,project_id",
                        body);
                    // A rejected upsert is logged with its status and body and returns false, so
                    // the summary leaves out the saved-links line.
                    if (!resp.IsSuccessStatusCode)
                    {
                        var detail = await resp.Content.ReadAsStringAsync();
                        Logger.Warn($"[NewProjectWizard] filing override UPSERT failed ({(int)resp.StatusCode}): {detail}");
                        return false;
                    }
                }

                // Refresh local cache of this project's row so chat/diary can use it now.
                try { await app!.FolderTemplates.LoadProjectOverrideAsync(projectId); }
                catch { /* non-fatal */ }
                // Each local refresh after a successful upsert is best effort. None of them can
                // change the true result.
                try { app!.FolderTemplates.ClearProjectRootCache(); } catch { }
                try { app!.RebuildResolverIndex(); } catch { }
                try
                {
                    if (app!.FolderTemplates != null && app.ProjectNameLookup != null)
                    {
                        await EmailArchive.Services.EmailArchiveCacheRebuilder.RebuildAsync(
                            _db, sb, app.FolderTemplates,
                            app.ProjectNameLookup,
                            null, tenantId);
                    }
                }
                catch (Exception cacheEx)
                {
                    Logger.Warn($"[NewProjectWizard] email-archive cache refresh: {cacheEx.Message}");
                }

                // True means the override reached the cloud, whether or not the local refreshes
                // worked.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[NewProjectWizard] WriteFilingOverride: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// There is no undo. The handler only tells the user where a central project can be closed
        /// or corrected.
        /// </summary>
        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "This project was created centrally and cannot be safely undone from one computer. Use the project administration screen if it must be closed or corrected.",
                "Central project", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion

        /// <summary>
        /// Releases _creator, which this window created in its constructor.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _creator.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Marks a central call whose result never arrived after two attempts. CreateProject tests
        /// for this type to keep local state instead of rolling back.
        /// </summary>
        private sealed class CentralProjectOutcomeUnknownException : Exception
        {
            public CentralProjectOutcomeUnknownException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }
    }
}
