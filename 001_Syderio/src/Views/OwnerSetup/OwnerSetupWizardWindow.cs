using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Services;
using Syderio.Services.OwnerSetup;

namespace Syderio.Views.OwnerSetup;

/// <summary>
/// The owner's first-time setup: the steps of the plan in order (company, projects, bookings,
/// people, done), one page at a time, with the progress strip, the footer and Carry on later.
/// Each step's answer is remembered in <see cref="OwnerSetupProgress"/>, so a later run carries
/// on where this one stopped.
/// </summary>
internal sealed class OwnerSetupWizardWindow : Window
{
    private readonly OwnerSetupContext _ctx;
    private readonly OwnerSetupSummary _summary = new();
    private readonly IReadOnlyList<OwnerSetupStep> _steps;
    private readonly TextBlock _stepLabel = UiKit.Label("", 11, UiKit.Muted, bold: true, margin: new Thickness(0, 0, 0, 4));
    private readonly TextBlock _title = UiKit.Title("");
    private readonly ContentControl _content = new();
    private readonly TextBlock _message = UiKit.Message();
    private readonly Button _back;
    private readonly Button _later;
    private readonly Button _secondary;
    private readonly Button _next;
    private IOwnerSetupPage? _page;
    private int _index;
    private bool _busy;

    public OwnerSetupWizardWindow(OwnerSetupContext ctx, OwnerSetupStep? startAt)
    {
        _ctx = ctx;
        _steps = OwnerSetupPlan.StepsFor(ctx.Plan);
        Title = OwnerSetupText.WindowTitle(ctx.CompanyName);
        Width = 720;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = UiKit.Background;

        _back = UiKit.MakeButton(OwnerSetupText.Back, (_, _) => Show(_index - 1));
        _later = UiKit.MakeButton(OwnerSetupText.CarryOnLater, (_, _) => CarryOnLater());
        _secondary = UiKit.MakeButton("", async (_, _) => await MoveOnAsync(secondary: true));
        _next = UiKit.MakeButton(OwnerSetupText.Next, async (_, _) => await MoveOnAsync(secondary: false), primary: true);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        DockPanel.SetDock(_back, Dock.Left);
        DockPanel.SetDock(_later, Dock.Left);
        DockPanel.SetDock(_next, Dock.Right);
        DockPanel.SetDock(_secondary, Dock.Right);
        footer.Children.Add(_back);
        footer.Children.Add(_later);
        footer.Children.Add(_next);
        footer.Children.Add(_secondary);

        var root = new DockPanel { Margin = new Thickness(24) };
        var head = new StackPanel();
        head.Children.Add(_stepLabel);
        head.Children.Add(_title);
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(_message, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(footer);
        root.Children.Add(_message);
        root.Children.Add(new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // A step to resume at wins; otherwise the first step of the plan still open.
        OwnerSetupStep first = startAt is { } s && _steps.Contains(s)
            ? s
            : OwnerSetupPlan.NextStep(ctx.Plan, ctx.Progress.StateOf, SafeDataFolderReady()).Step ?? OwnerSetupStep.Company;
        Show(Math.Max(0, _steps.ToList().IndexOf(first)));
    }

    private bool SafeDataFolderReady()
    {
        try { return _ctx.DataFolderReady(); }
        catch { return false; }
    }

    private void Show(int index)
    {
        if (index < 0 || index >= _steps.Count) return;
        if (_page != null) _page.Changed -= RefreshFooter;
        _index = index;
        OwnerSetupStep step = _steps[index];
        _stepLabel.Text = OwnerSetupPlan.StepLabel(_ctx.Plan, step).ToUpperInvariant();
        UiKit.Show(_message, "");
        _page = step switch
        {
            OwnerSetupStep.Company => new CompanyPage(_ctx),
            OwnerSetupStep.Projects => new ProjectsPage(_ctx, _summary),
            OwnerSetupStep.Bookings => new BookingsPage(_ctx, _summary),
            _ => null,
        };
        _title.Text = step switch
        {
            OwnerSetupStep.Company => OwnerSetupText.CompanyTitle,
            OwnerSetupStep.Projects => OwnerSetupText.ProjectsTitle,
            OwnerSetupStep.Bookings => OwnerSetupText.BookingsTitle,
            OwnerSetupStep.People => "Your staff",
            _ => OwnerSetupText.DoneTitle,
        };
        if (_page != null)
        {
            _page.Changed += RefreshFooter;
            _content.Content = _page.View;
        }
        else
        {
            _content.Content = step == OwnerSetupStep.People ? PeopleView() : DoneView();
        }
        RefreshFooter();
    }

    private void RefreshFooter()
    {
        OwnerSetupStep step = _steps[_index];
        _back.Visibility = _index > 0 ? Visibility.Visible : Visibility.Collapsed;
        _later.Visibility = step == OwnerSetupStep.Done ? Visibility.Collapsed : Visibility.Visible;
        string? secondary = _page?.SecondaryLabel ?? (step == OwnerSetupStep.People ? "Skip for now" : null);
        _secondary.Content = secondary ?? "";
        _secondary.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;
        _next.Content = _page?.NextLabel ?? (step == OwnerSetupStep.Done ? OwnerSetupText.Finish : OwnerSetupText.Next);
        _next.IsEnabled = !_busy && (_page?.NextEnabled ?? true);
    }

    // Next or the second choice: the page decides whether the step may be left; its result is
    // remembered, and the wizard moves to the following step.
    private async Task MoveOnAsync(bool secondary)
    {
        if (_busy) return;
        OwnerSetupStep step = _steps[_index];
        if (step == OwnerSetupStep.Done)
        {
            _ctx.Progress.Mark(OwnerSetupStep.Done, StepState.Done);
            Close();
            return;
        }
        _busy = true;
        RefreshFooter();
        try
        {
            bool leave;
            StepState result;
            if (_page != null)
            {
                leave = secondary ? await _page.SecondaryAsync() : await _page.NextAsync();
                result = _page.ResultState;
            }
            else
            {
                // The people step: Next opens the staff window, the second choice skips it.
                if (!secondary) await _ctx.RunPeopleStepAsync();
                leave = true;
                result = secondary ? StepState.Skipped : StepState.Done;
            }
            if (!leave) return;
            _ctx.Progress.Mark(step, result);
        }
        catch (Exception ex)
        {
            Logger.Info("[OwnerSetup] A step could not finish (" + ex.GetType().Name + ").");
            UiKit.Show(_message, OwnerSetupText.StepNotYet);
            return;
        }
        finally
        {
            _busy = false;
            RefreshFooter();
        }
        Show(_index + 1);
    }

    private void CarryOnLater()
    {
        _ctx.Progress.Later = true;
        Close();
    }

    private UIElement PeopleView()
    {
        var panel = new StackPanel();
        panel.Children.Add(UiKit.Hint("Invite the people who work with you. They get an email and join your company when they sign in. You still accept each person yourself."));
        return panel;
    }

    private UIElement DoneView()
    {
        var panel = new StackPanel();
        panel.Children.Add(UiKit.Label(_ctx.Plan == PlanProduct.SydeRio ? OwnerSetupText.DoneSydeRio : OwnerSetupText.DoneFloDrive));
        if (_summary.ProjectsAdded > 0)
            panel.Children.Add(UiKit.Label(OwnerSetupText.AddedProjects(_summary.ProjectsAdded), margin: new Thickness(0, 8, 0, 0)));
        if (_summary.BookingsAdded > 0)
            panel.Children.Add(UiKit.Label(OwnerSetupText.AddedBookings(_summary.BookingsAdded), margin: new Thickness(0, 4, 0, 0)));
        if (_ctx.BringIn != null)
        {
            var note = UiKit.Message(UiKit.Muted);
            string? folder = _summary.ScannedFolder;
            var bring = UiKit.MakeButton(folder != null ? OwnerSetupText.BringThisFolder : OwnerSetupText.BringAFolder, async (_, _) =>
            {
                BringInLaunchResult opened = await _ctx.BringIn.OpenAsync(folder ?? "");
                UiKit.Show(note, opened.Opened ? "" : opened.Note ?? OwnerSetupText.BringNotesWhereToFind);
            });
            bring.Margin = new Thickness(0, 16, 0, 0);
            bring.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(bring);
            panel.Children.Add(note);
        }
        return panel;
    }
}
