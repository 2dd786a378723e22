using System.Collections.Generic;

namespace Versus.Companion;

/// <summary>
/// Counts the problem rows of the log being read and warns once per log when a count reaches its
/// limit: two join failures, three HTTP errors or one rate limit. A batch from a new or restarted
/// log starts the counts again.
/// </summary>
internal sealed class CompatibilityDetector
{
    private int joinFailures, httpErrors, rateLimits;

    public List<string> Detect(LogBatch batch)
    {
        if (batch.Changed)
        {
            joinFailures = httpErrors = rateLimits = 0;
        }
        int joinBefore = joinFailures, httpBefore = httpErrors, rateBefore = rateLimits;
        foreach (var row in batch.Rows)
        {
            switch (LogPresentation.Normalize(row).Category)
            {
                case "Join failure": joinFailures++; break;
                case "HTTP error": httpErrors++; break;
                case "Rate limit": rateLimits++; break;
            }
        }
        var warnings = new List<string>();
        if (joinBefore < 2 && joinFailures >= 2)
        {
            warnings.Add("Roblox failed to join " + joinFailures + " times in this log. A firewall, VPN or blocked UDP traffic can stop the game connection.");
        }
        if (httpBefore < 3 && httpErrors >= 3)
        {
            warnings.Add(httpErrors + " HTTP errors in this log. Roblox web services may be unreachable through this network, proxy or filter.");
        }
        if (rateBefore < 1 && rateLimits >= 1)
        {
            warnings.Add("Roblox rate-limited this client (HTTP 429). Wait a few minutes before rejoining or relaunching.");
        }
        return warnings;
    }
}
