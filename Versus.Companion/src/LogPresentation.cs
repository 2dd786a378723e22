using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Versus.Companion;

/// <summary>
/// One log row as shown and folded into the session evidence: the client's own event time,
/// module and message, and the evidence marker the row stands for ("" when none).
/// </summary>
internal sealed class LogDisplayEntry
{
    public DateTime? EventUtc;
    public string Time = "", Module = "", Message = "", Marker = "";
    public LogRow Row;
}

internal static class LogPresentation
{
    /// <summary>
    /// The client writes "2024-05-01T18:04:12.345Z,0.512345,1a2c,6 [FLog::Output] message": the
    /// UTC event time, comma-separated counters, then the module in brackets. Lines without the
    /// time prefix keep their module; lines without a module are all message.
    /// </summary>
    private static readonly Regex Line = new Regex(@"^(?:(?<time>\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d+)?Z)\S*\s+)?\[D?FLog::(?<module>[^\]]+)\]\s?(?<message>.*)$", RegexOptions.Compiled);
    private static readonly Regex RateLimit = new Regex(@"\b429\b|Too Many Requests", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Unprintable = new Regex(@"\p{C}", RegexOptions.Compiled);

    public static LogDisplayEntry Describe(LogRow row)
    {
        var entry = new LogDisplayEntry { Row = row, Message = row.Text };
        var match = Line.Match(row.Text);
        if (match.Success)
        {
            entry.Module = match.Groups["module"].Value;
            entry.Message = match.Groups["message"].Value;
            if (DateTime.TryParse(match.Groups["time"].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime eventUtc))
            {
                entry.EventUtc = eventUtc;
            }
        }
        // Rows without an event time are shown at the time they were read.
        entry.Time = (entry.EventUtc ?? row.ObservedUtc).ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        entry.Marker = row.Category == "App stage" ? "App menu"
            : row.Category == "Join failure" ? "Join failed"
            : row.Category == "Disconnect" ? "Disconnect reported"
            : row.Category == "Startup" ? "Launch requested"
            : entry.Module == "Output" && entry.Message.Contains("! Joining game '") ? "Joining requested place"
            : row.Category == "Connection attempt" ? "Connection attempt"
            : "";
        return entry;
    }

    /// <summary>
    /// Gives the two categories the session evidence counts beyond the classifier's: an HTTP error
    /// answered with 429 is a rate limit, and a plain line naming the selected transport is
    /// transport evidence. Other rows are returned unchanged.
    /// </summary>
    public static LogRow Normalize(LogRow row)
    {
        string message = Describe(row).Message;
        string category = row.Category == "HTTP error" && RateLimit.IsMatch(message) ? "Rate limit"
            : row.Category == "Other" && message.Contains("selectedTransport=") ? "Transport"
            : row.Category;
        return category == row.Category ? row : new LogRow { ObservedUtc = row.ObservedUtc, Historical = row.Historical, Source = row.Source, Category = category, Text = row.Text };
    }

    /// <summary>
    /// Text from a log or a path, made fit for one line of a label: control and format characters
    /// (such as line breaks and direction overrides) become spaces, then personal details are
    /// redacted.
    /// </summary>
    public static string Safe(string text)
    {
        return Privacy.Redact(Unprintable.Replace(text ?? "", " "));
    }
}
