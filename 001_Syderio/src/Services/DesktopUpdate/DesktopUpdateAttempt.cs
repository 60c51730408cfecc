using System;
using System.IO;
using System.Text.Json;

namespace Syderio.Services.DesktopUpdate
{
    /// <summary>
    /// One remembered attempt at one version - the version it was for, how many
    /// times it has been tried and failed, when the last of those failures was,
    /// and the digest it was tried with. A fresh update (a different version, or a
    /// different digest for the same one) starts at zero.
    /// </summary>
    public sealed class DesktopUpdateAttempt
    {
        public string Version { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public DateTime StartedUtc { get; set; }
        public int Failures { get; set; }
        public DateTime? LastFailureUtc { get; set; }

        // True once the failure count above has already been charged for this
        // attempt, so it is charged at most once however often it is settled.
        // Persisted with the rest of the record.
        public bool Settled { get; set; }
    }

    /// <summary>
    /// The begin / settle / hold rules for one update and its remembered attempts.
    /// The rules take the time as a parameter - no reading of the wall clock - so
    /// they are pure functions a test can drive without a real clock. Only
    /// <see cref="Read"/> and <see cref="Write"/> touch the file system, through the
    /// paths they are handed.
    /// </summary>
    public static class DesktopUpdateAttemptPolicy
    {
        /// <summary>
        /// How long a remembered failure holds back a retry of that same build. 0
        /// failures / 0.  1 failure /  1 hour. 2 failures /  6 hours.
        /// 3 and more / 24 hours.
        /// </summary>
        public static TimeSpan HoldAfter(int failures)
        {
            return failures switch
            {
                <= 0 => TimeSpan.Zero,
                1 => TimeSpan.FromHours(1),
                2 => TimeSpan.FromHours(6),
                _ => TimeSpan.FromHours(24),
            };
        }

        /// <summary>
        /// Whether <paramref name="attempt"/> still holds that build back right now.
        /// <para>
        /// Held back only when the attempt is for this same normalised version AND the
        /// same digest (a new digest for the same version is a rebuilt installer, so it
        /// gets a fresh chance) AND it has at least one failure AND the hold from the
        /// last failure has not yet elapsed. No attempt, no timestamp, a mismatch, an
        /// unparseable version, or a negative elapsed time (a clock change) are all
        /// simply "not held back".
        /// </para>
        /// </summary>
        public static bool IsHeld(DesktopUpdateAttempt? attempt, string version, string sha256, DateTime nowUtc)
        {
            // Versions are compared after normalising, so forms such as 1.2 and 1.2.0 can count as
            // the same version when the parser treats them as equal.
            bool sameVersion = UpdateVersionPolicy.TryParseNormalizedVersion(attempt?.Version, out Version? av)
                && UpdateVersionPolicy.TryParseNormalizedVersion(version, out Version? v)
                && av == v;
            if (attempt == null || attempt.Failures <= 0 || attempt.LastFailureUtc == null || !sameVersion)
            {
                return false;
            }
            if (!string.Equals(attempt.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            TimeSpan elapsed = nowUtc - attempt.LastFailureUtc.Value;
            // For example, with 2 failures the last at 10:00, a check at 15:59 is held and one at
            // 16:00 is not.
            return elapsed >= TimeSpan.Zero && elapsed < HoldAfter(attempt.Failures);
        }

        /// <summary>
        /// What the launcher writes just before starting this build's installer.
        /// <para>
        /// Same version AND same digest as <paramref name="previous"/> means a retry of
        /// the same build: its failure count and its last-failure time carry over, so a
        /// restart loop keeps backing off. A different version or a different digest
        /// means a fresh attempt: zero failures and no last-failure time, because
        /// nothing about this build has failed yet.
        /// </para>
        /// </summary>
        public static DesktopUpdateAttempt Begin(DesktopUpdateAttempt? previous, string version, string sha256, DateTime nowUtc)
        {
            bool sameRetry = previous != null
                && UpdateVersionPolicy.TryParseNormalizedVersion(previous.Version, out Version? pv)
                && UpdateVersionPolicy.TryParseNormalizedVersion(version, out Version? v)
                && pv == v
                && string.Equals(previous.Sha256, sha256, StringComparison.OrdinalIgnoreCase);
            return new DesktopUpdateAttempt
            {
                Version = version,
                Sha256 = sha256,
                StartedUtc = nowUtc,
                Failures = sameRetry ? previous!.Failures : 0,
                LastFailureUtc = sameRetry ? previous!.LastFailureUtc : null,
                Settled = false,
            };
        }

        /// <summary>
        /// Settles one remembered attempt against the release that is installed now,
        /// AT MOST ONCE per attempt, and returns whichever attempt the caller should
        /// carry forward - the charged copy, the unchanged one, or none at all.
        /// </summary>
        public static DesktopUpdateAttempt? Settle(DesktopUpdateAttempt? attempt, string? installedVersion, DateTime nowUtc)
        {
            if (attempt == null)
            {
                return null;
            }
            // An installed version that cannot be read is no evidence either way, so
            // the attempt is kept unchanged.
            if (!UpdateVersionPolicy.TryParseNormalizedVersion(installedVersion, out Version? installed))
            {
                return attempt;
            }
            // If the attempted version cannot be parsed, IsStrictlyNewer decides alone what
            // happens.
            if (!InstallerVerifier.IsStrictlyNewer(attempt.Version, installedVersion!))
            {
                // The attempted version is not newer than what is installed, so the
                // update took: nothing is left to remember.
                return null;
            }
            if (attempt.Settled)
            {
                // Already charged by an earlier settle - nothing further to record.
                return attempt;
            }
            // The attempt passed in is changed in place as well as returned.
            attempt.Failures++;
            attempt.LastFailureUtc = nowUtc;
            attempt.Settled = true;
            return attempt;
        }

        /// <summary>
        /// Reads the attempt record, or returns <c>null</c> when there is none or it
        /// cannot be read.
        /// </summary>
        public static DesktopUpdateAttempt? Read(DesktopUpdatePaths paths)
        {
            try
            {
                if (!File.Exists(paths.AttemptFile))
                {
                    return null;
                }
                // A file holding the literal null gives null, the same as having no record.
                return JsonSerializer.Deserialize<DesktopUpdateAttempt>(File.ReadAllText(paths.AttemptFile));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the attempt record, or - when <paramref name="attempt"/> is null -
        /// removes any record already there, which is the "failures cleared" state.
        /// Any IO or access failure is ignored.
        /// </summary>
        public static void Write(DesktopUpdatePaths paths, DesktopUpdateAttempt? attempt)
        {
            try
            {
                if (attempt == null)
                {
                    if (File.Exists(paths.AttemptFile))
                    {
                        File.Delete(paths.AttemptFile);
                    }
                    return;
                }
                // Written through WriteAtomic, so a crash during the write leaves the old record
                // and never a truncated one.
                DesktopUpdateFiles.WriteAtomic(paths.AttemptFile, JsonSerializer.Serialize(attempt));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
