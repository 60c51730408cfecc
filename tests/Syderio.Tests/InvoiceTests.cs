using Syderio.Modules.Invoice.Services;
using Xunit;

namespace Syderio.Tests;

public class InvoiceTests
{
    [Fact]
    public void VatIsFifteenPercentRoundedHalfAwayFromZero()
    {
        Assert.Equal(230.00m, VatCalculator.ExclToIncl(200m));
        Assert.Equal(0.06m, VatCalculator.ExclToIncl(0.05m));      // 0.0575 rounds up
        Assert.Equal(100.00m, VatCalculator.InclToExcl(115m));
        Assert.Equal(108.70m, VatCalculator.ExclToIncl(100m, 0.087m));
    }

    [Fact]
    public void PaymentMatchesFewestInvoicesFirstAndReportsTheNearestGap()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        var open = new[] { new PaymentCandidate(a, 5000), new PaymentCandidate(b, 3000),
                           new PaymentCandidate(c, 2000), new PaymentCandidate(Guid.NewGuid(), 0) };

        var exact = PaymentMatcher.Match(open, PaymentMatcher.ToCents(50.00m));
        Assert.Equal(new[] { a }, exact.ExactMatches[0].InvoiceIds);
        Assert.Equal(new[] { b, c }, exact.ExactMatches[1].InvoiceIds);
        Assert.Empty(exact.Closest);

        var near = PaymentMatcher.Match(open, 7900);
        Assert.Empty(near.ExactMatches);
        Assert.Equal(-100, near.ClosestDiffCents);                 // short by R1.00 against 8000
        Assert.Equal(new[] { a, b }, near.Closest.Single().InvoiceIds);

        var many = Enumerable.Range(0, PaymentMatcher.MaxCandidates + 1)
            .Select(_ => new PaymentCandidate(Guid.NewGuid(), 100)).ToList();
        Assert.True(PaymentMatcher.Match(many, 100).TooManyInvoices);
    }

    [Fact]
    public void CancelledNumbersStayGapsUntilAnInvoiceHoldsThem()
    {
        Assert.Equal(new[] { 3, 7 }, GapTracker.ComputeUnconsumed(new[] { 7, 3, 5, 3 }, new[] { 5, 9 }));

        Guid kept = Guid.NewGuid(), renumbered = Guid.NewGuid(), deleted = Guid.NewGuid();
        var stuck = GapTracker.ComputeStuck(
            new[] { (5, kept), (6, renumbered), (4, deleted), (8, deleted) },
            new Dictionary<Guid, int> { [kept] = 5, [renumbered] = 11 },
            new HashSet<int> { 5, 8, 11 });
        Assert.Equal(new[] { new StuckGap(4, deleted), new StuckGap(6, renumbered) }, stuck);
    }

    [Fact]
    public void StageMoveNeedsASecondPersonToConfirm()
    {
        Guid pm = Guid.NewGuid(), finance = Guid.NewGuid();
        Assert.Equal(StageActionResult.NoChange, StageActionDecider.Decide(2, null, null, 2, pm));
        Assert.Equal(StageActionResult.Proposed, StageActionDecider.Decide(2, null, null, 3, pm));
        Assert.Equal(StageActionResult.Proposed, StageActionDecider.Decide(2, 3, pm, 3, pm));
        Assert.Equal(StageActionResult.Confirmed, StageActionDecider.Decide(2, 3, pm, 3, finance));
        Assert.Equal(StageActionResult.Proposed, StageActionDecider.Decide(2, 3, pm, 4, finance));
    }
}
