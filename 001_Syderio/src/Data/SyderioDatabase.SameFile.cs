using System.Collections.Generic;
using Syderio.Services;

namespace Syderio.Data;

public partial class SyderioDatabase
{
    /// <summary>
    /// Writes the same-file, same-day placements onto their captures and returns how many rows
    /// changed. A capture that meanwhile got a project, went idle or was cleared by the person is
    /// left alone.
    /// </summary>
    public int ApplySameFileAllocations(IEnumerable<SameFileAllocationPolicy.Placement> plan)
    {
        lock (_gate)
        {
            int applied = 0;
            using var tx = Conn.BeginTransaction();
            foreach (var placement in plan)
            {
                using var cmd = Conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE Activities SET ProjectName = @p, Confidence = 'Auto'
                    WHERE Id = @id AND IsIdle = 0
                      AND trim(IFNULL(ProjectName, '')) = ''
                      AND lower(trim(IFNULL(Confidence, ''))) <> lower(@cleared)";
                cmd.Parameters.AddWithValue("@p", placement.ProjectName);
                cmd.Parameters.AddWithValue("@id", placement.ActivityId);
                cmd.Parameters.AddWithValue("@cleared", TimeBlockPolicy.ClearedActivityConfidence);
                applied += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return applied;
        }
    }
}
