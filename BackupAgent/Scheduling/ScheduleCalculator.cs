/*
 * Validates schedule definitions and computes when a job runs next in local time. Every public
 * method first maps the mode through Normalize, so mode casing is ignored and a blank mode means
 * Daily. GetNextOccurrence validates first and returns null for an invalid schedule;
 * GetTypicalPeriod reuses it for cron and other non-fixed modes. Signature and Describe turn a
 * definition into comparable and displayable text.
 */
using System.Globalization;
using BackupAgent.Core.Models;
using Cronos;

namespace BackupAgent.Scheduling;

/// <summary>
/// Computes the next run time of a job from its schedule definition, evaluated in local time.
/// Supported modes: Daily (HH:mm), Interval (every N hours from a fixed anchor), Cron (5-field).
/// </summary>
public static class ScheduleCalculator
{
    /// <summary>
    /// Fixed origin for Interval mode, so the run times of an interval schedule are the same
    /// whatever the start time of the process.
    /// </summary>
    private static readonly DateTime IntervalAnchor = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Local);

    public static bool TryValidate(JobScheduleDefinition schedule, out string error)
    {
        error = string.Empty;
        // Unknown modes pass through Normalize unchanged and reach the default branch as an error.
        switch (Normalize(schedule.Mode))
        {
            case "Daily":
                if (!TryParseTime(schedule.Time, out _)) error = "Time must be HH:mm.";
                break;
            case "Interval":
                // Accepts 1 to 168 hours, which is one hour up to one week.
                if (schedule.IntervalHours is < 1 or > 168)
                    error = "Interval must be between 1 and 168 hours.";
                else if (!TryParseTime(schedule.Time, out _))
                    error = "Start time must be HH:mm.";
                break;
            case "Cron":
                // A null or blank cron string is parsed as empty and so fails here too.
                try { CronExpression.Parse((schedule.Cron ?? string.Empty).Trim()); }
                catch (CronFormatException) { error = "Cron expression is invalid (expected 5 fields: minute hour day month weekday)."; }
                break;
            default:
                error = "Unknown schedule mode.";
                break;
        }

        return error.Length == 0;
    }

    /// <summary>Next occurrence strictly after <paramref name="fromLocal"/>, or null if undeterminable.</summary>
    public static DateTime? GetNextOccurrence(JobScheduleDefinition schedule, DateTime fromLocal)
    {
        if (!TryValidate(schedule, out _))
            return null;
        // Marks the input as local so the DateTimeOffset built for Cron uses the local offset.
        fromLocal = DateTime.SpecifyKind(fromLocal, DateTimeKind.Local);

        switch (Normalize(schedule.Mode))
        {
            case "Daily":
            {
                TryParseTime(schedule.Time, out var time);
                var candidate = fromLocal.Date.Add(time);
                // Example: Time 02:30 and fromLocal 10:00 give today's 02:30, which is not later,
                // so tomorrow's 02:30 is returned; exactly 02:30 also moves to tomorrow.
                return candidate > fromLocal ? candidate : candidate.AddDays(1);
            }
            case "Interval":
            {
                TryParseTime(schedule.Time, out var offset);
                var anchor = IntervalAnchor.Add(offset);
                var period = TimeSpan.FromHours(schedule.IntervalHours);
                if (fromLocal < anchor)
                    return anchor;
                // Integer division counts whole periods since the anchor. Example: Time 06:00, 8
                // hours, fromLocal 15:00 on the anchor day gives 9 hours elapsed, periods 1,
                // result 22:00; at exactly 14:00 the result is also 22:00, keeping it strictly
                // later.
                var periods = (fromLocal - anchor).Ticks / period.Ticks;
                return anchor.AddTicks((periods + 1) * period.Ticks);
            }
            case "Cron":
            {
                var expression = CronExpression.Parse((schedule.Cron ?? string.Empty).Trim());
                // Cronos excludes the start instant by default and returns null when no later
                // occurrence exists.
                var next = expression.GetNextOccurrence(new DateTimeOffset(fromLocal), TimeZoneInfo.Local);
                return next is null ? null : next.Value.LocalDateTime;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Estimated length of one schedule period — used to judge whether the last successful backup is
    /// overdue. For cron schedules it is the gap between the next two occurrences; null when it can't be determined.
    /// </summary>
    public static TimeSpan? GetTypicalPeriod(JobScheduleDefinition schedule, DateTime nowLocal)
    {
        // Daily and Interval need no calculation; every other mode is measured by stepping two
        // occurrences forward.
        switch (Normalize(schedule.Mode))
        {
            case "Daily":
                return TimeSpan.FromDays(1);
            case "Interval":
                return schedule.IntervalHours > 0 ? TimeSpan.FromHours(schedule.IntervalHours) : null;
            default:
                var next = GetNextOccurrence(schedule, nowLocal);
                var following = next is null ? null : GetNextOccurrence(schedule, next.Value);
                // Example: "0 2 * * 1" gives two Mondays at 02:00, so the period is 7 days; an
                // invalid schedule returns null.
                return next is not null && following is not null ? following.Value - next.Value : null;
        }
    }

    /// <summary>Fingerprint of the schedule-relevant fields, used to detect definition changes.</summary>
    public static string Signature(JobScheduleDefinition schedule)
        => string.Join("|", Normalize(schedule.Mode), schedule.Time?.Trim() ?? string.Empty,
            schedule.IntervalHours.ToString(CultureInfo.InvariantCulture), schedule.Cron?.Trim() ?? string.Empty);

    /// <summary>Human-readable schedule summary.</summary>
    public static string Describe(JobScheduleDefinition schedule)
    {
        // Returns the raw Time, IntervalHours or Cron values inside a fixed label for each mode.
        return Normalize(schedule.Mode) switch
        {
            "Daily" => "روزانه ساعت " + schedule.Time,
            "Interval" => $"هر {schedule.IntervalHours} ساعت (از {schedule.Time})",
            "Cron" => $"Cron: {schedule.Cron}",
            _ => "نامشخص"
        };
    }

    /// <summary>
    /// Accepts one- or two-digit hours, such as "6:05" or "06:05", and the range check keeps the
    /// result within a single day.
    /// </summary>
    public static bool TryParseTime(string? value, out TimeSpan time)
        => TimeSpan.TryParseExact(value?.Trim(), ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out time)
           && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);

    /// <summary>
    /// Known modes map to their canonical spelling, and null or whitespace map to Daily.
    /// </summary>
    private static string Normalize(string? mode)
        => string.Equals(mode, "Interval", StringComparison.OrdinalIgnoreCase) ? "Interval"
           : string.Equals(mode, "Cron", StringComparison.OrdinalIgnoreCase) ? "Cron"
           : string.Equals(mode, "Daily", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(mode)
               ? "Daily"
               : mode;
}
