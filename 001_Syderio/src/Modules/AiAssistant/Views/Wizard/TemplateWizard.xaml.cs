/*
 * A five-step template wizard. The step controls are built once in the constructor, and ShowStep
 * puts the right one into StepHost while it restyles the step pills and the Back, Next and Finish
 * buttons. Template comes from step 2's selection, is handed on to steps 3, 4 and 5, and is read
 * by the opener once the dialog closes. Next checks its input only on steps 2 and 4, and Finish
 * saves only after step 5 is confirmed.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views.Wizard
{
    /// <summary>
    /// 5-step "Create a project template" wizard. Welcome → Pick a starter → Review &amp; edit JSON →
    /// Map purposes (folder links) → Confirm &amp; save. The chosen/built ProjectTemplate is exposed on
    /// Template for the opener (which also wires the folder links).
    /// </summary>
    public partial class TemplateWizard : Window
    {
        /// <summary>
        /// Null until a starter is taken from step 2, either on Next from step 2 or when step 3 is
        /// shown, and Finish refuses to save while it is still null.
        /// </summary>
        public ProjectTemplate? Template { get; set; }
        private readonly FilingTemplateService _filing;
        private readonly string _userName, _companyName;
        private readonly bool _isOwner;
        private readonly Step1Welcome _step1;
        private readonly Step2PickStarter _step2;
        private readonly Step3ReviewEdit _step3;
        private readonly Step4MapPurposes _step4;
        private readonly Step4Confirm _step5;
        /// <summary>
        /// One-based and kept in the range 1 to LastStep by the guards in the Next and Back
        /// handlers.
        /// </summary>
        private int _stepIndex = 1;
        private const int LastStep = 5;

        public TemplateWizard(FilingTemplateService filing, string userName, string companyName, bool isOwner = false)
        {
            InitializeComponent();
            _filing = filing;
            _userName = userName;
            _companyName = companyName;
            _isOwner = isOwner;
            // The same five instances are put back into StepHost as the user moves back and forth,
            // so each step is never built twice.
            _step1 = new Step1Welcome(_companyName);
            _step2 = new Step2PickStarter(_filing, _companyName);
            _step3 = new Step3ReviewEdit();
            _step4 = new Step4MapPurposes();
            _step5 = new Step4Confirm(_companyName);
            ShowStep(1);
        }

        private void ShowStep(int n)
        {
            _stepIndex = n;
            // Step n is active, lower steps show as done and higher ones as pending; for n = 3
            // pills 1 and 2 are done, 3 is active and 4 and 5 are pending.
            UpdatePill(StepPill1, StepLbl1, n == 1, n > 1);
            UpdatePill(StepPill2, StepLbl2, n == 2, n > 2);
            UpdatePill(StepPill3, StepLbl3, n == 3, n > 3);
            UpdatePill(StepPill4, StepLbl4, n == 4, n > 4);
            UpdatePill(StepPill5, StepLbl5, n == 5, false);
            BtnBack.IsEnabled = n > 1;
            // On the last step, Finish replaces Next, so the only way to save is through the
            // Finish handler.
            BtnNext.Visibility = n < LastStep ? Visibility.Visible : Visibility.Collapsed;
            BtnFinish.Visibility = n == LastStep ? Visibility.Visible : Visibility.Collapsed;
            switch (n)
            {
                case 1: StepHost.Content = _step1; break;
                case 2: StepHost.Content = _step2; break;
                case 3:
                    // Whenever step 3 is shown with a selection, including via Back from step 4,
                    // Template is reset to step 2's pick and passed to step 3 again.
                    if (_step2.SelectedTemplate is not null)
                    {
                        Template = _step2.SelectedTemplate;
                        _step3.LoadTemplate(Template);
                    }
                    StepHost.Content = _step3;
                    break;
                case 4:
                    // With no template, step 4 is shown without loading anything.
                    if (Template is not null)
                        _step4.Load(Template, _isOwner);
                    StepHost.Content = _step4;
                    break;
                case 5:
                    // The preview gets Template even when it is null.
                    _step5.PreviewTemplate(Template);
                    StepHost.Content = _step5;
                    break;
            }
        }

        private static void UpdatePill(Border pill, TextBlock label, bool active, bool done)
        {
            // Active takes precedence over done, and a pill that is neither gets the pending
            // colours.
            if (active)
            {
                pill.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(124, 58, 237));
                label.Foreground = System.Windows.Media.Brushes.White;
                label.FontWeight = FontWeights.SemiBold;
            }
            else if (done)
            {
                pill.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                label.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235));
                label.FontWeight = FontWeights.Normal;
            }
            else
            {
                pill.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 94));
                label.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 163, 175));
                label.FontWeight = FontWeights.Normal;
            }
        }

        /// <summary>
        /// Only steps 2 and 4 are checked before moving on; any other step advances with no check.
        /// </summary>
        private async void BtnNext_Click(object? sender, RoutedEventArgs e)
        {
            if (_stepIndex == 2)
            {
                // When step 2 reports it is not ready, the wizard stays on step 2 without a
                // message from here.
                var ready = await _step2.EnsureTemplateReadyAsync(this);
                if (!ready) return;
                Template = _step2.SelectedTemplate;
                if (Template is null)
                {
                    MessageBox.Show(this, "Please pick a starter before continuing.", "Pick a starter", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }
            else if (_stepIndex == 4)
            {
                // The names of the unbound required purposes go into the message, and the wizard
                // stays on step 4.
                if (!_step4.AllRequiredBound())
                {
                    var missing = string.Join(", ", _step4.UnboundRequired());
                    MessageBox.Show(this,
                        $"These required purposes still need a folder: {missing}.\n\nClick each one on the left and pick a folder on the right.",
                        "Missing links", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            if (_stepIndex < LastStep) ShowStep(_stepIndex + 1);
        }

        private void BtnBack_Click(object? sender, RoutedEventArgs e)
        {
            if (_stepIndex > 1) ShowStep(_stepIndex - 1);
        }

        private void BtnFinish_Click(object? sender, RoutedEventArgs e)
        {
            // Both the tick on step 5 and a chosen template are needed before anything is saved.
            if (!_step5.IsConfirmed || Template is null)
            {
                MessageBox.Show(this, "Tick the confirmation box first — saving the template is a deliberate action.",
                    "Confirm to save", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The save runs before DialogResult is set, so the caller sees true only once RunSave
            // has returned without throwing.
            _step5.RunSave();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            // False tells the caller the wizard was abandoned, and nothing is saved.
            DialogResult = false;
            Close();
        }
    }
}
