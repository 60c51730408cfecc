using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Models;

namespace Syderio.Data;

/// <summary>
/// The local project list (names, colours and how often each is booked), the folders projects
/// are found under, and each person's picks of a project stage.
/// </summary>
public partial class SyderioDatabase
{
    /// <summary>The colours new projects are given in turn (see GetNextColor).</summary>
    private static readonly string[] ColorPalette =
    {
        "#4A90D9", "#50B86C", "#E8A33D", "#D9534F", "#8E6CC9", "#3BB3B3", "#E07AB0", "#7F8C8D"
    };

    /// <summary>
    /// Picks colours round-robin by the current project count. For example, with 5 projects and an
    /// 8-colour palette, this returns entry 5. Deleting projects lowers the count, so colours can
    /// repeat.
    /// </summary>
    private string GetNextColor()
    {
        using var cmd = Conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Projects";
        // ExecuteScalar may return null; the fallback gives a count of 0 and the first palette
        // colour.
        var count = (long)(cmd.ExecuteScalar() ?? 0L);
        return ColorPalette[count % ColorPalette.Length];
    }

    /// <summary>Every local project, by name.</summary>
    public List<ProjectInfo> GetAllProjects()
    {
        lock (_gate)
        {
            var list = new List<ProjectInfo>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Id, Name, FolderRoot, Color, IsManual, UsageCount FROM Projects ORDER BY Name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new ProjectInfo
                {
                    Id = r.GetInt64(0),
                    Name = r.GetString(1),
                    FolderRoot = r.IsDBNull(2) ? null : r.GetString(2),
                    Color = r.IsDBNull(3) ? ColorPalette[0] : r.GetString(3),
                    IsManual = !r.IsDBNull(4) && r.GetInt64(4) != 0,
                    UsageCount = r.IsDBNull(5) ? 0 : r.GetInt32(5)
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Adds the project when no project of that name (in any casing) is stored yet; an existing
    /// one keeps its folder, colour and usage.
    /// </summary>
    public void EnsureProject(string name, string? folderRoot = null, bool isManual = false)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO Projects (Name, FolderRoot, Color, IsManual, UsageCount)
                                SELECT @name, @root, @color, @manual, 0
                                WHERE NOT EXISTS (SELECT 1 FROM Projects WHERE Name = @name COLLATE NOCASE)";
            cmd.Parameters.AddWithValue("@name", name.Trim());
            cmd.Parameters.AddWithValue("@root", (object?)folderRoot ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@color", GetNextColor());
            cmd.Parameters.AddWithValue("@manual", isManual ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Counts one more booking on the project, which orders the pickers' top three.</summary>
    public void IncrementProjectUsage(string name)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE Projects SET UsageCount = IFNULL(UsageCount, 0) + 1 WHERE Name = @name COLLATE NOCASE";
            cmd.Parameters.AddWithValue("@name", (name ?? "").Trim());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Removes the local projects the shared project list no longer holds, names compared in any
    /// casing. Projects added by hand on this computer (Admin, Private) are kept. Returns how many
    /// were removed.
    /// </summary>
    public int PruneProjectsNotIn(IEnumerable<string> sharedNames)
    {
        var keep = new HashSet<string>(sharedNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            var stale = new List<long>();
            using (var cmd = Conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, Name FROM Projects WHERE IFNULL(IsManual, 0) = 0";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    if (!keep.Contains(r.GetString(1).Trim())) stale.Add(r.GetInt64(0));
            }
            if (stale.Count == 0) return 0;
            using var tx = Conn.BeginTransaction();
            int removed = 0;
            foreach (var id in stale)
            {
                using var del = Conn.CreateCommand();
                del.Transaction = tx;
                del.CommandText = "DELETE FROM Projects WHERE Id = @id";
                del.Parameters.AddWithValue("@id", id);
                removed += del.ExecuteNonQuery();
            }
            tx.Commit();
            return removed;
        }
    }

    /// <summary>The folders projects are found under, in the order they were added.</summary>
    public List<ProjectRoot> GetProjectRoots()
    {
        lock (_gate)
        {
            var list = new List<ProjectRoot>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Id, Path, Marker, ProjectName, RootType FROM ProjectRoots ORDER BY Id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new ProjectRoot
                {
                    Id = r.GetInt64(0),
                    Path = r.GetString(1),
                    Marker = r.GetString(2),
                    ProjectName = r.IsDBNull(3) ? null : r.GetString(3),
                    RootType = r.IsDBNull(4) ? "extract" : r.GetString(4)
                });
            }
            return list;
        }
    }

    public bool HasProjectRoots()
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM ProjectRoots LIMIT 1";
            return cmd.ExecuteScalar() is not null;
        }
    }

    public void AddProjectRoot(string path, string marker, string? projectName, string rootType)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "INSERT INTO ProjectRoots (Path, Marker, ProjectName, RootType) VALUES (@path, @marker, @project, @type)";
            cmd.Parameters.AddWithValue("@path", path);
            cmd.Parameters.AddWithValue("@marker", marker);
            cmd.Parameters.AddWithValue("@project", (object?)projectName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@type", rootType);
            cmd.ExecuteNonQuery();
        }
    }

    public void DeleteProjectRoot(long id)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM ProjectRoots WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Counts one more pick of <paramref name="stage"/> on the project by the person, noting the
    /// project's stage at the time, and returns the count with the yes/no answer already given
    /// for this stage (null while unanswered).
    /// </summary>
    public (int PickCount, string? Decision) IncrementStageChoiceCounter(Guid projectId, Guid userId, int stage, int? currentStage)
    {
        lock (_gate)
        {
            using (var cmd = Conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO StageChoiceCounters (ProjectId, UserId, Stage, PickCount, AsOfCurrentStage, LastPickAt)
                                    VALUES (@p, @u, @s, 1, @cur, @at)
                                    ON CONFLICT(ProjectId, UserId, Stage) DO UPDATE SET
                                        PickCount = PickCount + 1, AsOfCurrentStage = @cur, LastPickAt = @at";
                cmd.Parameters.AddWithValue("@p", projectId.ToString());
                cmd.Parameters.AddWithValue("@u", userId.ToString());
                cmd.Parameters.AddWithValue("@s", stage);
                cmd.Parameters.AddWithValue("@cur", (object?)currentStage ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            using (var cmd = Conn.CreateCommand())
            {
                cmd.CommandText = "SELECT PickCount, Decision FROM StageChoiceCounters WHERE ProjectId = @p AND UserId = @u AND Stage = @s";
                cmd.Parameters.AddWithValue("@p", projectId.ToString());
                cmd.Parameters.AddWithValue("@u", userId.ToString());
                cmd.Parameters.AddWithValue("@s", stage);
                using var r = cmd.ExecuteReader();
                r.Read();
                return (r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1));
            }
        }
    }

    /// <summary>Records the person's yes or no for the stage, so the question is not asked again.</summary>
    public void SetStageChoiceDecision(Guid projectId, Guid userId, int stage, string decision)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO StageChoiceCounters (ProjectId, UserId, Stage, PickCount, Decision, LastPickAt)
                                VALUES (@p, @u, @s, 0, @d, @at)
                                ON CONFLICT(ProjectId, UserId, Stage) DO UPDATE SET Decision = @d";
            cmd.Parameters.AddWithValue("@p", projectId.ToString());
            cmd.Parameters.AddWithValue("@u", userId.ToString());
            cmd.Parameters.AddWithValue("@s", stage);
            cmd.Parameters.AddWithValue("@d", decision);
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }
}
