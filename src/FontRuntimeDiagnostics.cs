/*
 * Prints font replacement events to the Godot output, removing duplicates and capping the volume.
 * Each public method builds a key from the event's details and hands it with a message to Once.
 * Once prints only unseen keys and stops altogether after 120 printed lines. The counters and the
 * seen set are static and never reset, so the caps hold for the whole process.
 */
using Godot;

namespace project_export_mod;

internal static class FontRuntimeDiagnostics
{
    private const int MaxLines = 120;
    private const int MaxUnmatchedLines = 12;
    private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);

    private static int _lineCount;
    private static int _unmatchedLineCount;

    public static void RegistryLoaded(int entryCount)
    {
        Once("registry:" + entryCount, $"font registry loaded, entries={entryCount}");
    }

    public static void FontCacheHit(string cardId, string fontId, bool success)
    {
        // Success is part of the key, so a hit and a miss for the same card and font each print
        // once.
        var key = "cache:" + cardId + ":" + fontId + ":" + success;
        Once(key, $"font cache {(success ? "hit" : "miss")}, card={cardId}, font={fontId}");
    }

    public static void FontLoaded(string cardId, string fontId, string path, bool success)
    {
        var key = "load:" + cardId + ":" + path + ":" + success;
        Once(key, $"font load {(success ? "ok" : "failed")}, card={cardId}, font={fontId}, path={path}");
    }

    public static void CardMatched(string runtimeId, string matchedId, int appliedCount)
    {
        // The label count is in the key, so a card whose count differs between passes prints
        // again.
        Once("match:" + runtimeId + ":" + matchedId + ":" + appliedCount,
            $"font applied, runtimeCard={runtimeId}, matchedCard={matchedId}, labels={appliedCount}");
    }

    public static void CardUnmatched(string runtimeId)
    {
        if (_unmatchedLineCount >= MaxUnmatchedLines)
        {
            return;
        }

        // Counted before Once removes duplicates, so one card reported unmatched twelve times uses
        // up this whole budget while printing a single line.
        _unmatchedLineCount++;
        Once("unmatched:" + runtimeId, "font entry not matched, runtimeCard=" + runtimeId);
    }

    public static void ApplyFailed(string runtimeId, Exception ex)
    {
        Once("failed:" + runtimeId + ":" + ex.GetType().FullName,
            "font apply failed, runtimeCard=" + runtimeId + ", error=" + ex.Message);
    }

    private static void Once(string key, string message)
    {
        // Duplicates are rejected before counting, so only printed lines count toward MaxLines;
        // once the cap is reached, new keys are not even recorded.
        if (_lineCount >= MaxLines || !Seen.Add(key))
        {
            return;
        }

        _lineCount++;
        GD.Print("[project-export-mod] " + message);
    }
}
