/*
 * Parses a duration written as a whole number with an optional unit suffix (ms, s, m, h, d) into a
 * TimeSpan. Each unit pattern is tried in turn, and null is returned when none matches.
 */
using System.Text.RegularExpressions;

namespace Agent.Plugins.Postgresql.Common.Extensions;

/// <summary>
/// Extensions for working with the <see cref="TimeSpan"/> class
/// </summary>
public static class TimeSpanExtension
{
    /// <summary>
    /// Method for converting a string to a time interval
    /// </summary>
    public static TimeSpan? ToTimeSpan(this string timeoutString)
    {
        // Every pattern is anchored and accepts only digits, so signs, decimals, spaces or
        // combined units such as "1h30m" fail all matches and yield null.
        var millisecondsMatch = Regex.Match(timeoutString, @"^(?<milliseconds>\d+)ms$");

        if (millisecondsMatch.Success)
        {
            return TimeSpan.FromMilliseconds(double.Parse(millisecondsMatch.Groups["milliseconds"].Value));
        }

        // A bare number counts as seconds, so "90" and "90s" both give 1 minute 30 seconds.
        var secondsMatch = Regex.Match(timeoutString, @"^(?<seconds>\d+)s$|^(?<seconds>\d+)$");

        if (secondsMatch.Success)
        {
            return TimeSpan.FromSeconds(double.Parse(secondsMatch.Groups["seconds"].Value));
        }

        var minutesMatch = Regex.Match(timeoutString, @"^(?<minutes>\d+)m$");

        if (minutesMatch.Success)
        {
            return TimeSpan.FromMinutes(double.Parse(minutesMatch.Groups["minutes"].Value));
        }

        var hoursMatch = Regex.Match(timeoutString, @"^(?<hours>\d+)h$");

        if (hoursMatch.Success)
        {
            // An oversized value such as a very long digit string makes the TimeSpan factory throw
            // OverflowException instead of returning null.
            return TimeSpan.FromHours(double.Parse(hoursMatch.Groups["hours"].Value));
        }

        var daysMatch = Regex.Match(timeoutString, @"^(?<days>\d+)d$");

        if (daysMatch.Success)
        {
            return TimeSpan.FromDays(double.Parse(daysMatch.Groups["days"].Value));
        }

        return null;
    }
}
