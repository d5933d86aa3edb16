/*
 * Chooses which alternate face image to show for a card: sequentially, locked for the run, or at
 * weighted random among the faces set up for it. A JSON config is read once into per-card records.
 * Each lookup rebuilds the usable candidate list, resolves an index and loads that face's texture,
 * caching textures by path. Random and run-locked choices are remembered per instance id and per
 * logical card key, tagged with the load version and a signature of the candidate list, so entries
 * that no longer match are ignored. Sequential cards change face only when
 * AdvanceSequentialAfterPlayed is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;

namespace project_export_mod;

internal static class RandomReplacementRegistry
{
    /// <summary>
    /// Keyed by trimmed card id, case-insensitively; holds only records that yielded at least two
    /// candidates when loaded.
    /// </summary>
    private static readonly Dictionary<string, RandomRecord> Records =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Texture2D> TextureCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembered choice per instance id; consulted before the logical-key map.
    /// </summary>
    private static readonly Dictionary<ulong, Assignment> InstanceAssignments = [];
    private static readonly Dictionary<int, Assignment> LogicalAssignments = [];
    /// <summary>
    /// Current sequential position per logical card key; a missing key means position 0.
    /// </summary>
    private static readonly Dictionary<int, int> SequentialIndexes = [];
    /// <summary>
    /// One pick per card id, shared by every instance while the loaded data lasts.
    /// </summary>
    private static readonly Dictionary<string, int> RunLockedSelections = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stamped into each Assignment; entries whose stamp differs from the current value are not
    /// reused.
    /// </summary>
    private static int _version;
    private static bool _loaded;

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading, so a missing, empty or failing config is not read again on later
        // calls.
        _loaded = true;
        _version++;
        Records.Clear();
        TextureCache.Clear();
        InstanceAssignments.Clear();
        LogicalAssignments.Clear();
        SequentialIndexes.Clear();
        RunLockedSelections.Clear();

        try
        {
            var json = Godot.FileAccess.GetFileAsString("res://generated/random/random_config.json");
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var options = new System.Text.Json.JsonSerializerOptions(
                System.Text.Json.JsonSerializerDefaults.General)
            {
                PropertyNameCaseInsensitive = true,
            };
            var document = System.Text.Json.JsonSerializer.Deserialize<RandomDocument>(
                json, options);
            if (document?.Records == null)
            {
                return;
            }

            foreach (var record in document.Records)
            {
                if (string.IsNullOrWhiteSpace(record.CardId))
                {
                    continue;
                }

                record.Faces ??= [];
                record.PreviewFaceIds ??= [];
                // Cards with fewer than two usable faces are dropped, so HasReplacement reports
                // false for them.
                if (BuildCandidates(record).Count < 2)
                {
                    continue;
                }
                // A later record with the same trimmed id, in any letter case, replaces an earlier
                // one.
                Records[record.CardId.Trim()] = record;
            }
        }
        catch (Exception exception)
        {
            // Records added before the exception stay registered.
            GD.PushWarning(
                "[project-export-mod] Failed to load random replacements: "
                + $"{exception.Message}");
        }
    }

    public static bool HasReplacement(string? cardId)
    {
        EnsureLoaded();
        return !string.IsNullOrWhiteSpace(cardId)
            && Records.ContainsKey(cardId.Trim());
    }

    public static bool TryGetTexture(
        string? cardId,
        ulong instanceId,
        int logicalCardKey,
        out Texture2D? texture)
    {
        EnsureLoaded();
        texture = null;
        if (string.IsNullOrWhiteSpace(cardId)
            || !Records.TryGetValue(cardId.Trim(), out var record))
        {
            return false;
        }

        var candidates = BuildCandidates(record);
        if (candidates.Count == 0)
        {
            return false;
        }

        // The signature ties stored assignments to this exact list of ids, paths and weights.
        var signature = BuildSignature(candidates);
        var index = ResolveIndex(
            cardId.Trim(),
            instanceId,
            logicalCardKey,
            record.PlaybackMode,
            candidates,
            signature);
        if (index < 0 || index >= candidates.Count)
        {
            return false;
        }

        // A face whose image cannot be loaded makes the call return false.
        texture = LoadTexture(candidates[index].SourcePath);
        return texture != null;
    }

    public static void AdvanceSequentialAfterPlayed(string? cardId, int logicalCardKey)
    {
        EnsureLoaded();
        // Only Sequential cards with a nonzero logical key advance; other modes keep their
        // assigned face.
        if (string.IsNullOrWhiteSpace(cardId)
            || logicalCardKey == 0
            || !Records.TryGetValue(cardId.Trim(), out var record)
            || !string.Equals(
                record.PlaybackMode,
                "Sequential",
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var candidates = BuildCandidates(record);
        if (candidates.Count <= 1)
        {
            return;
        }

        // With 3 candidates and a stored position of 2, the next position is (2 + 1) % 3 = 0. With
        // no stored position, the first call moves to 1.
        var currentIndex = SequentialIndexes.TryGetValue(logicalCardKey, out var index)
            ? index
            : 0;
        var nextIndex = (currentIndex + 1) % candidates.Count;
        SequentialIndexes[logicalCardKey] = nextIndex;
        LogicalAssignments[logicalCardKey] = new Assignment(
            cardId.Trim(),
            _version,
            BuildSignature(candidates),
            nextIndex);
    }

    private static int ResolveIndex(
        string cardId,
        ulong instanceId,
        int logicalCardKey,
        string? playbackMode,
        IReadOnlyList<Candidate> candidates,
        string signature)
    {
        // Sequential mode bypasses stored assignments and random picks. A zero logical key always
        // yields face 0 and stores nothing.
        if (string.Equals(playbackMode, "Sequential", StringComparison.OrdinalIgnoreCase))
        {
            if (logicalCardKey != 0
                && SequentialIndexes.TryGetValue(logicalCardKey, out var index))
            {
                return Math.Clamp(index, 0, candidates.Count - 1);
            }
            if (logicalCardKey != 0)
            {
                SequentialIndexes[logicalCardKey] = 0;
            }
            return 0;
        }

        // For the other modes, an existing matching assignment wins, so a card keeps the face it
        // was first given.
        if (TryResolveAssignment(cardId, instanceId, logicalCardKey, signature, candidates.Count, out var assigned))
        {
            return assigned;
        }

        if (string.Equals(playbackMode, "RunLocked", StringComparison.OrdinalIgnoreCase))
        {
            // The first lookup for a card id fixes its face; later instances reuse it and store it
            // as their own assignment.
            if (!RunLockedSelections.TryGetValue(cardId, out var lockedIndex))
            {
                lockedIndex = PickWeightedRandomIndex(candidates);
                RunLockedSelections[cardId] = lockedIndex;
            }
            StoreAssignment(cardId, instanceId, logicalCardKey, signature, lockedIndex);
            return lockedIndex;
        }

        // Any other mode string, or a null one, falls through to a fresh weighted random pick.
        var randomIndex = PickWeightedRandomIndex(candidates);
        StoreAssignment(cardId, instanceId, logicalCardKey, signature, randomIndex);
        return randomIndex;
    }

    private static bool TryResolveAssignment(
        string cardId,
        ulong instanceId,
        int logicalCardKey,
        string signature,
        int candidateCount,
        out int index)
    {
        index = -1;
        // The instance match needs the same version, signature and card id; the card id is
        // compared without regard to case.
        if (instanceId != 0
            && InstanceAssignments.TryGetValue(instanceId, out var instance)
            && instance.Version == _version
            && instance.Signature == signature
            && string.Equals(instance.CardId, cardId, StringComparison.OrdinalIgnoreCase))
        {
            index = Math.Clamp(instance.Index, 0, candidateCount - 1);
            return true;
        }
        if (logicalCardKey != 0
            && LogicalAssignments.TryGetValue(logicalCardKey, out var logical)
            && logical.Version == _version
            && logical.Signature == signature
            && string.Equals(logical.CardId, cardId, StringComparison.OrdinalIgnoreCase))
        {
            index = Math.Clamp(logical.Index, 0, candidateCount - 1);
            if (instanceId != 0)
            {
                // Copies the logical key's choice onto the instance so later lookups hit the first
                // branch.
                InstanceAssignments[instanceId] = new Assignment(
                    cardId,
                    _version,
                    signature,
                    index);
            }
            return true;
        }
        return false;
    }

    private static void StoreAssignment(
        string cardId,
        ulong instanceId,
        int logicalCardKey,
        string signature,
        int index)
    {
        // Zero ids are not tracked. If both are zero, every call picks again.
        if (logicalCardKey != 0)
        {
            LogicalAssignments[logicalCardKey] = new Assignment(
                cardId,
                _version,
                signature,
                index);
        }
        if (instanceId != 0)
        {
            InstanceAssignments[instanceId] = new Assignment(
                cardId,
                _version,
                signature,
                index);
        }
    }

    private static List<Candidate> BuildCandidates(RandomRecord record)
    {
        // Faces are indexed by exact, case-sensitive id; when ids repeat, the first face wins.
        var faces = record.Faces
            .Where(face => !string.IsNullOrWhiteSpace(face.Id))
            .GroupBy(face => face.Id, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.Ordinal);
        var candidates = new List<Candidate>();
        // Candidate order follows PreviewFaceIds, not Faces. An id listed twice adds the face
        // twice and raises its share. Unknown, disabled or pathless faces are skipped.
        foreach (var faceId in record.PreviewFaceIds.Where(id => !string.IsNullOrWhiteSpace(id)))
        {
            if (!faces.TryGetValue(faceId, out var face)
                || !face.Enabled
                || string.IsNullOrWhiteSpace(face.SourcePath))
            {
                continue;
            }
            candidates.Add(new Candidate(
                face.Id,
                face.SourcePath,
                Math.Max(1, face.Weight)));
        }
        return candidates;
    }

    /// <summary>
    /// Walks cumulative weights: with weights 1 and 3, the total is 4; a roll of 0 gives index 0
    /// and rolls 1–3 give index 1.
    /// </summary>
    private static int PickWeightedRandomIndex(IReadOnlyList<Candidate> candidates)
    {
        var totalWeight = candidates.Sum(candidate => Math.Max(1, candidate.Weight));
        var roll = Random.Shared.Next(Math.Max(1, totalWeight));
        for (var index = 0; index < candidates.Count; index++)
        {
            roll -= Math.Max(1, candidates[index].Weight);
            if (roll < 0)
            {
                return index;
            }
        }
        // Reached only if the loop ends without a roll dropping below zero.
        return candidates.Count - 1;
    }

    private static Texture2D? LoadTexture(string path)
    {
        // Failed loads are cached as null too, so a bad path is not loaded again.
        if (TextureCache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        Texture2D? texture = null;
        // A real file on disk is decoded from raw bytes first; otherwise, or if decoding fails,
        // Godot resource loading is tried.
        if (File.Exists(path))
        {
            texture = LoadTextureFromFileBytes(path);
        }
        texture ??= GD.Load<Texture2D>(path);
        TextureCache[path] = texture;
        return texture;
    }

    private static Texture2D? LoadTextureFromFileBytes(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var image = new Image();
            // Formats are tried in order: PNG, JPEG, WebP, then BMP. The first that decodes wins.
            if (image.LoadPngFromBuffer(bytes) == Error.Ok
                || image.LoadJpgFromBuffer(bytes) == Error.Ok
                || image.LoadWebpFromBuffer(bytes) == Error.Ok
                || image.LoadBmpFromBuffer(bytes) == Error.Ok)
            {
                return ImageTexture.CreateFromImage(image);
            }
        }
        catch (Exception exception)
        {
            GD.PushWarning($"[{nameof(RandomReplacementRegistry)}] "
                           + $"Failed to load random card-face image '{path}': "
                           + exception.Message);
        }
        return null;
    }

    /// <summary>
    /// Produces "id:path:weight" entries joined by "|" in candidate order, so reordering or editing
    /// faces changes it.
    /// </summary>
    private static string BuildSignature(IEnumerable<Candidate> candidates) =>
        string.Join("|", candidates.Select(candidate =>
            $"{candidate.Id}:{candidate.SourcePath}:{candidate.Weight}"));

    private sealed class RandomDocument
    {
        [System.Text.Json.Serialization.JsonPropertyName("records")]
        public List<RandomRecord> Records { get; set; } = [];
    }

    private sealed class RandomRecord
    {
        [System.Text.Json.Serialization.JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Used when the field is absent; an explicit null reaches ResolveIndex as null and picks
        /// at random.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("playbackMode")]
        public string? PlaybackMode { get; set; } = "Sequential";

        [System.Text.Json.Serialization.JsonPropertyName("faces")]
        public List<RandomFace> Faces { get; set; } = [];

        [System.Text.Json.Serialization.JsonPropertyName("previewFaceIds")]
        public List<string> PreviewFaceIds { get; set; } = [];
    }

    private sealed class RandomFace
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("sourcePath")]
        public string SourcePath { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Values of zero or below are raised to 1 when candidates are built.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("weight")]
        public int Weight { get; set; } = 1;
    }

    private readonly record struct Candidate(string Id, string SourcePath, int Weight);

    /// <summary>
    /// Index is clamped to the current candidate count when reused.
    /// </summary>
    private readonly record struct Assignment(
        string CardId,
        int Version,
        string Signature,
        int Index);
}
