using Syderio.Services;
using Syderio.Services.DesktopUpdate;
using Syderio.Services.OwnerSetup;
using Xunit;

namespace Syderio.Tests;

public class StartTests
{
    [Fact]
    public void FarmOnlyStartOpensTheRememberedLoginOfflineAndLetsACompanyLoginWin()
    {
        // Offline: the cloud read failed, but this computer remembers the login.
        var unknown = FarmOnlyPolicy.Decide(membershipRead: false, hasFarmMembership: false, tenantRead: false, currentTenantId: null);
        Assert.Equal(FarmOnlyDecision.Unknown, unknown);
        Assert.True(FarmOnlyPolicy.Resolve(unknown, "{6F9619FF-8B86-D011-B42D-00CF4FC964FF}", "6f9619ff-8b86-d011-b42d-00cf4fc964ff"));
        Assert.Equal(FarmOnlyStartStep.OpenFarmOnly, FarmOnlyPolicy.NextStartStep(remembered: true, answered: false, farmOnly: false));
        // A clean computer whose mode is not known yet asks to try again rather than guessing.
        Assert.Equal(FarmOnlyStartStep.AskTryAgainOrExit, FarmOnlyPolicy.NextStartStep(remembered: false, answered: false, farmOnly: false));

        // A company found by the cloud wins even when the membership read failed, and clears the remembered login.
        var company = FarmOnlyPolicy.Decide(false, true, true, Guid.NewGuid());
        Assert.Equal(FarmOnlyDecision.Company, company);
        Assert.False(FarmOnlyPolicy.Resolve(company, "u1", "u1"));
        Assert.Equal("", FarmOnlyPolicy.RememberAfter(company, false, "u1", "u1"));
        Assert.Equal(FarmOnlyStartStep.ContinueCompanyStartUp, FarmOnlyPolicy.NextStartStep(false, true, false));
    }

    [Fact]
    public void DesktopUpdateGoesToTheSilentServiceOnlyWhileItsHeartbeatIsFresh()
    {
        var root = Path.Combine(Path.GetTempPath(), "syderio-update-" + Guid.NewGuid().ToString("N"));
        try
        {
            var paths = new DesktopUpdatePaths(root);
            Assert.Null(DesktopUpdateRouting.ReadLastRunUtc(paths));
            var ran = new DateTime(2026, 5, 4, 8, 0, 0, DateTimeKind.Utc);
            Directory.CreateDirectory(paths.Root);
            File.WriteAllText(paths.LastRunFile, DesktopUpdateRouting.BuildLastRunJson(ran, "up to date", "4.1.0", null));
            var lastRun = DesktopUpdateRouting.ReadLastRunUtc(paths);
            Assert.Equal(ran, lastRun);

            Assert.Equal(DesktopUpdateRoute.WaitForService,
                DesktopUpdateRouting.Decide(TaskProbe.Present, lastRun, ran.AddMinutes(20)).Route);
            Assert.Equal(DesktopUpdateRoute.UacFallback,
                DesktopUpdateRouting.Decide(TaskProbe.Present, lastRun, ran.AddDays(2)).Route);
            Assert.Equal(DesktopUpdateRoute.UacFallback,
                DesktopUpdateRouting.Decide(TaskProbe.Missing, lastRun, ran.AddMinutes(20)).Route);
            Assert.Equal(DesktopUpdateRoute.UacFallback,
                DesktopUpdateRouting.Decide(TaskProbe.Present, null, ran).Route);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void PastedResetProofIsReadAsACodeOrARecoveryLinkAndNothingElse()
    {
        Assert.Equal(new ResetProof(ResetProofKind.Code, "123456"), PasswordResetProof.Read(" 123 456 "));
        var link = PasswordResetProof.Read("https://reset.example/#access_token=aaa&refresh_token=bbb&type=recovery");
        Assert.Equal(new ResetProof(ResetProofKind.Session, "aaa", "bbb"), link);
        // A link line-wrapped and encoded by a mail client still reads.
        Assert.Equal(ResetProofKind.TokenHash,
            PasswordResetProof.Read("https://safe.example/?u=https%3A%2F%2Fx.example%2Fverify%3Ftoken_hash%3Dzz\n9%26type%3Drecovery")!.Value.Kind);
        Assert.Null(PasswordResetProof.Read("https://x.example/verify?token=t&type=signup"));
        Assert.Null(PasswordResetProof.Read("hello"));
    }
}
