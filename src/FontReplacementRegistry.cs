using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace project_export_mod;

internal static class FontReplacementRegistry
{
    /// <summary>
    /// Keyed by trimmed card id, compared ignoring case, so "Strike" and " strike " in the JSON
    /// collapse to one entry and the later one wins.
    /// </summary>
    private static readonly Dictionary<string, FontReplacementEntry> Entries =
        new Dictionary<string, FontReplacementEntry>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by font path, so cards that point at the same path share one loaded Font; a stored
    /// null records a failed load.
    /// </summary>
    private static readonly Dictionary<string, Godot.Font> FontCache =
        new Dictionary<string, Godot.Font>(StringComparer.OrdinalIgnoreCase);

    private static bool _loaded;

    public static int EntryCount
    {
        get
        {
            EnsureLoaded();
            return Entries.Count;
        }
    }

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set before reading, so a missing file, blank file or parse error is never
        // retried while the process runs.
        _loaded = true;
        Entries.Clear();
        FontCache.Clear();

        try
        {
            var jsonText = Godot.FileAccess.GetFileAsString("res://generated/font_replacements.json");
            // A missing or blank file leaves zero entries, with no warning and no diagnostics
            // line.
            if (string.IsNullOrWhiteSpace(jsonText))
            {
                return;
            }

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };

            var document = JsonSerializer.Deserialize<FontReplacementDocument>(jsonText, options);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                // Entries without a card id or font path are skipped; sourceType and fontId are
                // optional and become empty strings.
                if (string.IsNullOrWhiteSpace(entry.CardId) || string.IsNullOrWhiteSpace(entry.Font))
                {
                    continue;
                }

                Entries[Normalize(entry.CardId)] = new FontReplacementEntry
                {
                    CardId = Normalize(entry.CardId),
                    SourceType = entry.SourceType?.Trim() ?? string.Empty,
                    FontId = entry.FontId?.Trim() ?? string.Empty,
                    Font = entry.Font.Trim(),
                };
            }

            FontRuntimeDiagnostics.RegistryLoaded(Entries.Count);
        }
        catch (Exception ex)
        {
            GD.PushWarning("[project-export-mod] Failed to load font replacements: " + ex.Message);
            // An exception part way through the list drops the entries already added, so a load
            // either succeeds whole or yields none.
            Entries.Clear();
        }
    }

    public static bool TryGetFont(string cardId, out Godot.Font font)
    {
        return TryGetFont(cardId, out font, out _);
    }

    /// <summary>
    /// Tries candidates in order and returns on the first id whose font actually loads; an id whose
    /// entry has an unloadable font does not stop the search.
    /// </summary>
    public static bool TryGetFont(IEnumerable<string> cardIds, out Godot.Font font, out string matchedCardId)
    {
        EnsureLoaded();
        font = null;
        matchedCardId = null;

        foreach (var cardId in cardIds)
        {
            if (TryGetFont(cardId, out font, out matchedCardId))
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryGetFont(string cardId, out Godot.Font font, out string matchedCardId)
    {
        EnsureLoaded();
        font = null;
        matchedCardId = null;

        if (string.IsNullOrWhiteSpace(cardId) || !Entries.TryGetValue(Normalize(cardId), out var entry))
        {
            return false;
        }

        // Set as soon as an entry matches, before it is known whether the font loads.
        matchedCardId = entry.CardId;

        // A cached null makes this return false at once without retrying the load.
        if (FontCache.TryGetValue(entry.Font, out font))
        {
            FontRuntimeDiagnostics.FontCacheHit(entry.CardId, entry.FontId, font != null);
            return font != null;
        }

        font = LoadFont(entry);
        FontCache[entry.Font] = font;
        FontRuntimeDiagnostics.FontLoaded(entry.CardId, entry.FontId, entry.Font, font != null);
        return font != null;
    }

    private static Godot.Font LoadFont(FontReplacementEntry entry)
    {
        try
        {
            if (entry.Font.StartsWith("res://", StringComparison.OrdinalIgnoreCase) ||
                entry.Font.StartsWith("uid://", StringComparison.OrdinalIgnoreCase))
            {
                var resource = ResourceLoader.Load<Godot.Font>(entry.Font);
                if (resource != null)
                {
                    return resource;
                }

                if (!entry.Font.StartsWith("uid://", StringComparison.OrdinalIgnoreCase) &&
                    (entry.SourceType.Equals("System", StringComparison.OrdinalIgnoreCase) ||
                     entry.Font.StartsWith("res://generated/assets/fonts/", StringComparison.OrdinalIgnoreCase)))
                {
                    var fontFile = new FontFile();
                    var loadError = fontFile.LoadDynamicFont(entry.Font);
                    if (loadError == Error.Ok)
                    {
                        // These settings apply only to fonts built here, not to fonts returned by
                        // ResourceLoader.
                        fontFile.AllowSystemFallback = true;
                        fontFile.MultichannelSignedDistanceField = true;
                        return fontFile;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning("[project-export-mod] Failed to load font " + entry.FontId + ": " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Case is left alone because both dictionaries compare keys ignoring case.
    /// </summary>
    private static string Normalize(string value)
    {
        return value.Trim();
    }

    /// <summary>
    /// Used both as the JSON shape and as the stored, trimmed form held in Entries.
    /// </summary>
    internal sealed class FontReplacementEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [JsonPropertyName("sourceType")]
        public string SourceType { get; set; } = string.Empty;

        [JsonPropertyName("fontId")]
        public string FontId { get; set; } = string.Empty;

        [JsonPropertyName("font")]
        public string Font { get; set; } = string.Empty;
    }

    private sealed class FontReplacementDocument
    {
        [JsonPropertyName("entries")]
        public List<FontReplacementEntry> Entries { get; set; } = new List<FontReplacementEntry>();
    }
}
