using System.Globalization;
using BackupAgent.Core.Models;
using BackupAgent.Data;

namespace BackupAgent.Services.Retention;

/// <summary>
/// Decides which recorded runs expire. Pruned runs are never returned again, and each job's newest
/// successful run always survives, so cleanup can never remove a job's last good backup.
/// </summary>
public static class RetentionPlanner
{
    /// <summary>Live runs started before the cut-off, except each job's newest successful run.</summary>
    public static IReadOnlyCollection<string> ExpiredByAge(IReadOnlyList<RunInfo> runs, DateTime cutoffUtc)
    {
        var protectedRuns = LatestSuccessfulPerJob(runs).ToHashSet();
        return runs
            .Where(run => !run.Pruned && run.StartedUtc < cutoffUtc && !protectedRuns.Contains(run.Id))
            .Select(run => run.Id)
            .ToList();
    }

    /// <summary>The newest live successful run of every job.</summary>
    public static IReadOnlyCollection<string> LatestSuccessfulPerJob(IReadOnlyList<RunInfo> runs)
        => runs
            .Where(run => !run.Pruned && run.IsSuccessful)
            .GroupBy(run => run.JobId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.MaxBy(run => run.StartedUtc)!.Id)
            .ToList();

    /// <summary>
    /// For one job's runs: the newest successful run of each of the last KeepDaily days,
    /// KeepWeekly weeks and KeepMonthly months that have one (local time), plus the newest
    /// successful run.
    /// </summary>
    public static IReadOnlyCollection<string> SelectRunsToKeep(IReadOnlyList<RunInfo> jobRuns, RetentionPolicyDefinition policy)
    {
        var successful = jobRuns
            .Where(run => !run.Pruned && run.IsSuccessful)
            .OrderByDescending(run => run.StartedUtc)
            .ToList();
        var keep = successful.Take(1).Select(run => run.Id).ToHashSet();
        KeepNewestPerPeriod(successful, policy.KeepDaily, local => local.Date.ToString("yyyy-MM-dd"), keep);
        KeepNewestPerPeriod(successful, policy.KeepWeekly, local => $"{ISOWeek.GetYear(local)}-W{ISOWeek.GetWeekOfYear(local)}", keep);
        KeepNewestPerPeriod(successful, policy.KeepMonthly, local => local.ToString("yyyy-MM"), keep);
        return keep;
    }

    /// <summary>The job's live runs that are not kept.</summary>
    public static IReadOnlyCollection<string> ExpiredRuns(IReadOnlyList<RunInfo> jobRuns, IReadOnlyCollection<string> keep)
        => jobRuns.Where(run => !run.Pruned && !keep.Contains(run.Id)).Select(run => run.Id).ToList();

    /// <summary>Runs are newest first, so the first run met in a period is that period's newest.</summary>
    private static void KeepNewestPerPeriod(List<RunInfo> newestFirst, int periods, Func<DateTime, string> period, HashSet<string> keep)
    {
        foreach (var run in newestFirst.DistinctBy(run => period(run.StartedUtc.ToLocalTime())).Take(Math.Max(0, periods)))
        {
            keep.Add(run.Id);
        }
    }
}
