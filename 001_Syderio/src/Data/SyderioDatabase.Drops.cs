using Syderio.Models;
using Syderio.Services;

namespace Syderio.Data;

/// <summary>
/// The writes behind dragging a block on the timeline: the dragged block takes its new place and
/// whatever it now covers in its lane is cut around it.
/// </summary>
public partial class SyderioDatabase
{
    /// <summary>
    /// Stores a dragged block in place of <paramref name="oldId"/> and cuts every other block of
    /// its lane that it now covers around it; what is left of a cut block is kept.
    /// </summary>
    public void ReplaceBlockAndOverwriteOverlaps(long oldId, TimeBlock dropped, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            var normalized = NormalizeMutationContext(context, "manual_drag", "user", "manual_drag", dropped.Date);
            using var tx = Conn.BeginTransaction();
            try
            {
                RemoveReplacedRow(oldId, dropped, normalized, tx);
                string lane = TimeBlockPolicy.EffectiveLane(dropped);
                foreach (var other in GetBlocksForDateInternal(dropped.Date, tx))
                {
                    if (!TimeBlockLane.Same(TimeBlockPolicy.EffectiveLane(other), lane)) continue;
                    if (other.StartTime >= dropped.EndTime || other.EndTime <= dropped.StartTime) continue;
                    CutAround(other, ParallelDropPolicy.Remainder(other.StartTime, other.EndTime, dropped.StartTime, dropped.EndTime),
                        normalized, tx);
                }
                dropped.Id = 0;
                InsertBlockCore(dropped, tx, normalized);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Carries out an accepted parallel drop in one transaction: the moved row goes, every trimmed
    /// block is replaced by what is left of it, and the dropped block is stored.
    /// </summary>
    public void ApplyDropPlan(long oldId, ParallelDropPlan plan, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            var dropped = plan.Dropped;
            var normalized = NormalizeMutationContext(context, "manual_drag", "user", "manual_drag", dropped.Date);
            using var tx = Conn.BeginTransaction();
            try
            {
                RemoveReplacedRow(oldId, dropped, normalized, tx);
                foreach (var trim in plan.Trims)
                {
                    // The plan was made from the day as read; a row gone since is not cut again.
                    var stored = GetBlockById(trim.Original.Id, tx);
                    if (stored is not null) CutAround(stored, trim.Pieces, normalized, tx);
                }
                dropped.Id = 0;
                InsertBlockCore(dropped, tx, normalized);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }
}
