using System.Text.Json.Serialization;
using GD = Godot.GD;
using FileAccess = Godot.FileAccess;

namespace project_export_mod;

/// <summary>
/// Replacement titles and descriptions by card type, loaded with the other settings at start.
/// </summary>
internal static class TextReplacementRegistry
{
    private static bool _loaded;
    /// <summary>
    /// Keys compare ordinally ignoring case, so "Strike" and "strike" name the same entry.
    /// </summary>
    private static readonly Dictionary<string, TextEntry> Entries = new(StringComparer.OrdinalIgnoreCase);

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
            var json = FileAccess.GetFileAsString("res://generated/text_replacements.json");
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // JSON property names match in any case; the JsonPropertyName attributes give the
            // expected spellings.
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var document = System.Text.Json.JsonSerializer.Deserialize<TextDocument>(json, options);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                if (!string.IsNullOrWhiteSpace(entry.CardId))
                {
                    // Entries with a blank id are skipped. A later entry with the same trimmed id
                    // replaces an earlier one: " Bash" then "bash" keep only the second.
                    Entries[entry.CardId.Trim()] = entry;
                }
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[project-export-mod] Failed to load text replacements: {ex.Message}");
            // A file that fails partway leaves no partial entries behind.
            Entries.Clear();
        }
    }

    private sealed class TextDocument
    {
        [JsonPropertyName("entries")]
        public List<TextEntry> Entries { get; set; } = [];
    }

    private sealed class TextEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
    }
}
