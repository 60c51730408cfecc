namespace Syderio.Services.OwnerSetup;

/// <summary>
/// Which first-time steps a signed-in account should walk through, in order.
///
/// Pure, so the which-step-is-next question never depends on a window being
/// open or a database being reachable.
///
/// FloDrive-only accounts never see the project or booking steps. Their
/// plan-required modules refuse to open for them, so offering to fill them
/// in would be a dead end dressed as a setup.
/// </summary>
public static class OwnerSetupPlan
{
    /// <summary>The company step always comes first. The rest depend on the plan.</summary>
    public static IReadOnlyList<OwnerSetupStep> StepsFor(PlanProduct plan)
    {
        // Any value other than SydeRio, unknown ones included, gets the short plan, so a new
        // product never gets offered steps it cannot open.
        if (plan != PlanProduct.SydeRio)
        {
            // FloDrive only, or unknown. There are no projects or bookings
            // here for the account to fill in.
            return new[] { OwnerSetupStep.Company, OwnerSetupStep.People, OwnerSetupStep.Done };
        }

        return new[]
        {
            OwnerSetupStep.Company,
            OwnerSetupStep.Projects,
            OwnerSetupStep.Bookings,
            OwnerSetupStep.People,
            OwnerSetupStep.Done
        };
    }

    /// <summary>Steps that cannot run until the company drive is planted.</summary>
    public static bool NeedsDataFolder(OwnerSetupStep step)
        => step is OwnerSetupStep.Projects or OwnerSetupStep.Bookings;

    public static NextStepResult NextStep(
        PlanProduct plan,
        Func<OwnerSetupStep, StepState> stateOf,
        bool dataFolderReady)
    {
        IReadOnlyList<OwnerSetupStep> steps = StepsFor(plan);
        foreach (OwnerSetupStep step in steps)
        {
            // Done is a closing screen, not a task, so reaching it means nothing is left open.
            if (step == OwnerSetupStep.Done)
            {
                break;
            }

            // Done and Skipped steps are both passed over, so a skipped step is not offered again
            // here.
            if (stateOf(step) != StepState.Open)
            {
                continue;
            }

            // A drive step that is still open sends the owner back to Company, where the drive is
            // made, instead of moving on to People; later steps wait until the drive is ready.
            if (!dataFolderReady && NeedsDataFolder(step))
            {
                return new NextStepResult(OwnerSetupStep.Company, WaitingForDrive: true);
            }

            return new NextStepResult(step, WaitingForDrive: false);
        }

        return new NextStepResult(null, WaitingForDrive: false);
    }

    /// <summary>
    /// What a screen shows as its own step number, such as "Step 2 of 5".
    /// </summary>
    public static string StepLabel(PlanProduct plan, OwnerSetupStep step)
    {
        IReadOnlyList<OwnerSetupStep> steps = StepsFor(plan);
        // A step outside this plan gives -1, which is clamped so the label reads "Step 1" rather
        // than "Step 0".
        int index = steps.ToList().IndexOf(step);
        return $"Step {Math.Max(index, 0) + 1} of {steps.Count}";
    }
}

/// <summary>The answer to "what is next". Null <see cref="Step"/> means everything has been looked at.</summary>
public sealed record NextStepResult(OwnerSetupStep? Step, bool WaitingForDrive);
