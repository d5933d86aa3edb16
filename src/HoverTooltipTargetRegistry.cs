using System.Text.Json.Serialization;
using GD = Godot.GD;
using FileAccess = Godot.FileAccess;

namespace project_export_mod;

/// <summary>
/// Card types whose hover tips start with the card's own title and description.
/// </summary>
internal static class HoverTooltipTargetRegistry
{
    private static bool _loaded;
    private static readonly HashSet<string> CardIds = new(StringComparer.OrdinalIgnoreCase);

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading, so a bad or missing file is tried only once.
        _loaded = true;
        CardIds.Clear();

        try
        {
            var json = FileAccess.GetFileAsString("res://generated/hover_tooltip_targets.json");
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var document = System.Text.Json.JsonSerializer.Deserialize<TargetDocument>(json, options);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                if (!string.IsNullOrWhiteSpace(entry.CardId))
                {
                    CardIds.Add(entry.CardId.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[project-export-mod] Failed to load hover tooltip targets: {ex.Message}");
        }
    }

    /// <summary>
    /// True when the full type name, or its short name after the last '.', is listed.
    /// </summary>
    public static bool ShouldShowFor(string typeName)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return false;
        }

        var trimmed = typeName.Trim();
        return CardIds.Contains(trimmed) || CardIds.Contains(trimmed[(trimmed.LastIndexOf('.') + 1)..]);
    }

    private sealed class TargetDocument
    {
        [JsonPropertyName("entries")]
        public List<TargetEntry> Entries { get; set; } = [];
    }

    private sealed class TargetEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;
    }
}
