using System.Text.Json.Serialization;
using Godot;
using FileAccess = Godot.FileAccess;

namespace project_export_mod;

internal static class CardReplacementRegistry
{
    private static bool _loaded;
    private static readonly Dictionary<string, ReplacementEntry> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Texture2D?> TextureCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> ImagePaths = new(StringComparer.OrdinalIgnoreCase);

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading, so a failed or empty load is not retried.
        _loaded = true;
        Entries.Clear();
        ImagePaths.Clear();

        try
        {
            var json = FileAccess.GetFileAsString("res://generated/card_replacements.json");
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var document = System.Text.Json.JsonSerializer.Deserialize<ReplacementDocument>(json, options);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                // An entry needs both a card id and an image. A duplicate trimmed id replaces the
                // earlier entry; the image path is kept trimmed, as it is loaded and matched.
                if (string.IsNullOrWhiteSpace(entry.CardId) || string.IsNullOrWhiteSpace(entry.Image))
                {
                    continue;
                }

                entry.Image = entry.Image.Trim();
                Entries[Normalize(entry.CardId)] = entry;
                ImagePaths.Add(entry.Image);
            }
        }
        catch (Exception ex)
        {
            // Entries parsed before the exception stay registered.
            GD.PushWarning($"[project-export-mod] Failed to load card replacements: {ex.Message}");
        }
    }

    public static bool TryGetTexture(string cardId, out Texture2D? texture)
    {
        EnsureLoaded();
        texture = null;
        if (string.IsNullOrWhiteSpace(cardId) || !Entries.TryGetValue(Normalize(cardId), out var entry))
        {
            return false;
        }

        // A cached null returns false without calling GD.Load again.
        if (TextureCache.TryGetValue(entry.Image, out texture))
        {
            return texture != null;
        }

        texture = GD.Load<Texture2D>(entry.Image);
        TextureCache[entry.Image] = texture;
        return texture != null;
    }

    public static bool IsReplacementTexture(Texture2D? texture)
    {
        EnsureLoaded();
        if (texture == null)
        {
            return false;
        }

        // A texture without a resource path never matches.
        var resourcePath = texture.ResourcePath?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(resourcePath) && ImagePaths.Contains(resourcePath);
    }

    /// <summary>
    /// Only trims; case is handled by the OrdinalIgnoreCase comparers.
    /// </summary>
    private static string Normalize(string value)
    {
        return value.Trim();
    }

    private sealed class ReplacementDocument
    {
        [JsonPropertyName("entries")]
        public List<ReplacementEntry> Entries { get; set; } = [];
    }

    internal sealed class ReplacementEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [JsonPropertyName("image")]
        public string Image { get; set; } = string.Empty;
    }
}
