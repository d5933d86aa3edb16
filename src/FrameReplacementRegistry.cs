using System.Text.Json.Serialization;
using GD = Godot.GD;
using FileAccess = Godot.FileAccess;

namespace project_export_mod;

/// <summary>
/// Card types whose frame shows another rarity's UI layout.
/// </summary>
internal static class FrameReplacementRegistry
{
    private static bool _loaded;
    private static readonly Dictionary<string, FrameEntry> Entries = new(StringComparer.OrdinalIgnoreCase);

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading, so a bad or missing file is tried only once.
        _loaded = true;
        Entries.Clear();

        try
        {
            var json = FileAccess.GetFileAsString("res://generated/frame_replacements.json");
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var document = System.Text.Json.JsonSerializer.Deserialize<FrameDocument>(json, options);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                // A later entry with the same trimmed id replaces an earlier one.
                if (!string.IsNullOrWhiteSpace(entry.CardId))
                {
                    Entries[entry.CardId.Trim()] = entry;
                }
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[project-export-mod] Failed to load frame replacements: {ex.Message}");
        }
    }

    /// <summary>
    /// True when the card's entry asks for the Ancient UI mode, in any case.
    /// </summary>
    public static bool IsAncientUiMode(string cardId)
    {
        EnsureLoaded();
        return !string.IsNullOrWhiteSpace(cardId)
            && Entries.TryGetValue(cardId.Trim(), out var entry)
            && string.Equals(entry.UiMode, "Ancient", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class FrameDocument
    {
        [JsonPropertyName("entries")]
        public List<FrameEntry> Entries { get; set; } = [];
    }

    private sealed class FrameEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [JsonPropertyName("uiMode")]
        public string? UiMode { get; set; }
    }
}
