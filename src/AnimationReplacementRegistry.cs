using System.Text.Json.Serialization;
using Godot;
using FileAccess = Godot.FileAccess;

namespace project_export_mod;

internal static partial class AnimationReplacementRegistry
{
    private static bool _loaded;
    /// <summary>
    /// Keys are trimmed card ids compared case-insensitively; a later entry with the same id
    /// replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, AnimationEntry> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Texture2D> TextureCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One running animation per trimmed card id. RemoveTargetBindings and Tick delete a session
    /// once it has no bindings left.
    /// </summary>
    private static readonly Dictionary<string, AnimationSession> Sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Trimmed paths of every kept frame, checked by IsAnimationTexture. Paths from an entry later
    /// replaced by a duplicate id remain here.
    /// </summary>
    private static readonly HashSet<string> AnimationTexturePaths = new(StringComparer.OrdinalIgnoreCase);
    private static AnimationHost? _host;

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // Flagged before reading, so an exception or empty file still counts as loaded and the
        // file is not read again.
        _loaded = true;
        Entries.Clear();
        TextureCache.Clear();
        AnimationTexturePaths.Clear();

        try
        {
            var json = FileAccess.GetFileAsString("res://generated/animations/card_animations.json");
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var document = System.Text.Json.JsonSerializer.Deserialize<AnimationDocument>(json, options);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                // An entry needs a card id and at least one frame with a non-blank image.
                // Blank-image frames are dropped first, and an entry left with no frames is
                // skipped, so every stored entry has a Frames[0].
                if (string.IsNullOrWhiteSpace(entry.CardId) || entry.Frames.Count == 0)
                {
                    continue;
                }

                entry.Frames = entry.Frames.Where(frame => !string.IsNullOrWhiteSpace(frame.Image)).ToList();
                if (entry.Frames.Count == 0)
                {
                    continue;
                }

                Entries[entry.CardId.Trim()] = entry;
                foreach (var frame in entry.Frames)
                {
                    // Trimmed in place on the stored entry, so LoadTexture cache keys and
                    // IsAnimationTexture lookups use the same form.
                    frame.Image = frame.Image.Trim();
                    AnimationTexturePaths.Add(frame.Image);
                }
            }
        }
        catch (Exception ex)
        {
            // Entries added before the failure stay registered.
            GD.PushWarning($"[project-export-mod] Failed to load animation replacements: {ex.Message}");
        }
    }

    public static bool HasAnimation(string cardId)
    {
        EnsureLoaded();
        return !string.IsNullOrWhiteSpace(cardId) && Entries.ContainsKey(cardId.Trim());
    }

    /// <summary>
    /// Uses fallbackImage when it is set, else the first frame. Returns false for an unknown card
    /// or when the load gives null.
    /// </summary>
    public static bool TryGetFallbackTexture(string cardId, out Texture2D? texture)
    {
        EnsureLoaded();
        texture = null;
        if (string.IsNullOrWhiteSpace(cardId) || !Entries.TryGetValue(cardId.Trim(), out var entry))
        {
            return false;
        }

        var imagePath = !string.IsNullOrWhiteSpace(entry.FallbackImage)
            ? entry.FallbackImage.Trim()
            : entry.Frames[0].Image.Trim();
        texture = LoadTexture(imagePath);
        return texture != null;
    }

    /// <summary>
    /// Returns false for an unknown card or when no given rect is non-null and still valid.
    /// Example: Bind("A", r1) then Bind("B", r1) moves r1 from A's session to B's, and deletes A's
    /// session if r1 was its only rect.
    /// </summary>
    public static bool Bind(string cardId, params TextureRect?[] targets)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(cardId) || !Entries.TryGetValue(cardId.Trim(), out var entry))
        {
            return false;
        }

        var validTargets = targets
            .Where(target => target != null && GodotObject.IsInstanceValid(target))
            .Cast<TextureRect>()
            .ToList();
        if (validTargets.Count == 0)
        {
            return false;
        }

        var normalizedCardId = cardId.Trim();
        var targetIds = validTargets.Select(target => target.GetInstanceId()).ToHashSet();
        // Passing this card as the exception keeps its existing session, and its frame position,
        // intact while the rects leave all other sessions.
        RemoveTargetBindings(targetIds, normalizedCardId);
        // The first rect supplies the scene tree. Without a tree no host is added and frames do
        // not advance, though the current frame is still applied below.
        EnsureHost(validTargets[0]);
        if (!Sessions.TryGetValue(normalizedCardId, out var session))
        {
            // A new session starts at frame 0 with no elapsed time. An existing one keeps its
            // timing, so newly bound rects join mid-animation.
            session = new AnimationSession
            {
                CardId = normalizedCardId,
                Entry = entry
            };
            Sessions[normalizedCardId] = session;
        }

        foreach (var target in validTargets)
        {
            var targetId = target.GetInstanceId();
            // Rects already in this session are skipped, so a repeated Bind adds no duplicate
            // bindings.
            if (session.Bindings.Any(binding => binding.TargetId == targetId))
            {
                continue;
            }

            session.Bindings.Add(new AnimationBinding
            {
                TargetId = targetId,
                Target = target
            });
            target.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        }

        // Shows the current frame at once instead of waiting for the next Tick.
        ApplyCurrentFrame(session);
        return true;
    }

    /// <summary>
    /// Takes the rects out of every session, with no card excepted, and deletes sessions left
    /// empty. Null or freed rects are ignored; if none remain, nothing changes.
    /// </summary>
    public static void UnbindTargets(params TextureRect?[] targets)
    {
        EnsureLoaded();
        var validTargetIds = targets
            .Where(target => target != null && GodotObject.IsInstanceValid(target))
            .Cast<TextureRect>()
            .Select(target => target.GetInstanceId())
            .ToHashSet();
        RemoveTargetBindings(validTargetIds, null);
    }

    /// <summary>
    /// Drops the card's whole session. The rects keep whatever texture they last received.
    /// </summary>
    public static void Unbind(string cardId)
    {
        EnsureLoaded();
        if (!string.IsNullOrWhiteSpace(cardId))
        {
            Sessions.Remove(cardId.Trim());
        }
    }

    /// <summary>
    /// Compares the texture's trimmed resource path, ignoring case, with all frame paths. A texture
    /// without a resource path never matches.
    /// </summary>
    public static bool IsAnimationTexture(Texture2D? texture)
    {
        EnsureLoaded();
        var path = texture?.ResourcePath?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(path) && AnimationTexturePaths.Contains(path);
    }

    /// <summary>
    /// Reuses the cached host while it is valid, then a node of that name and type under the root.
    /// Only otherwise does it add a new one, so repeated calls do not stack hosts.
    /// </summary>
    private static void EnsureHost(Node source)
    {
        if (_host != null && GodotObject.IsInstanceValid(_host))
        {
            return;
        }

        var tree = source.GetTree();
        if (tree?.Root == null)
        {
            return;
        }

        var existing = tree.Root.GetNodeOrNull("__ProjectExportAnimationHost") as AnimationHost;
        if (existing != null)
        {
            _host = existing;
            return;
        }

        _host = new AnimationHost
        {
            Name = "__ProjectExportAnimationHost"
        };
        tree.Root.AddChild(_host);
    }

    /// <summary>
    /// Besides the listed rects, it also prunes null or freed bindings in every scanned session.
    /// Keys are copied to an array so sessions can be removed during the loop.
    /// </summary>
    private static void RemoveTargetBindings(HashSet<ulong> targetIds, string? exceptCardId)
    {
        if (targetIds.Count == 0)
        {
            return;
        }

        // A blank exception matches no session, so every session is scanned.
        var normalizedException = exceptCardId?.Trim() ?? string.Empty;
        foreach (var cardId in Sessions.Keys.ToArray())
        {
            if (!string.IsNullOrWhiteSpace(normalizedException) &&
                string.Equals(cardId, normalizedException, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var session = Sessions[cardId];
            session.Bindings.RemoveAll(binding =>
                binding.Target == null ||
                !GodotObject.IsInstanceValid(binding.Target) ||
                targetIds.Contains(binding.TargetId));
            if (session.Bindings.Count == 0)
            {
                Sessions.Remove(cardId);
            }
        }
    }

    /// <summary>
    /// Run by the host once per frame, with delta in seconds.
    /// </summary>
    private static void Tick(double delta)
    {
        foreach (var cardId in Sessions.Keys.ToArray())
        {
            var session = Sessions[cardId];
            session.Bindings.RemoveAll(binding => binding.Target == null || !GodotObject.IsInstanceValid(binding.Target));
            if (session.Bindings.Count == 0)
            {
                Sessions.Remove(cardId);
                continue;
            }

            // A single-frame entry has nothing to advance but is still reapplied every tick, like
            // the multi-frame path.
            if (session.Entry.Frames.Count <= 1)
            {
                ApplyCurrentFrame(session);
                continue;
            }

            // FrameIndex is clamped before indexing, so an out-of-range value cannot throw.
            var frame = session.Entry.Frames[Math.Clamp(session.FrameIndex, 0, session.Entry.Frames.Count - 1)];
            // A negative delta counts as zero. Time is kept in milliseconds to match durationMs.
            session.ElapsedMs += Math.Max(0, delta) * 1000.0;
            // Caps the advances per tick at twice the frame count plus one; leftover time carries
            // into the next tick. Example: 3 frames of 33 ms and a 1000 ms delta give 7 advances,
            // leaving 1000 - 7*33 = 769 ms in ElapsedMs.
            var guard = session.Entry.Frames.Count * 2 + 1;
            // Durations below 1 ms count as 1 ms, so a zero or negative durationMs still uses up
            // time.
            while (session.ElapsedMs >= Math.Max(1, frame.DurationMs) && guard-- > 0)
            {
                session.ElapsedMs -= Math.Max(1, frame.DurationMs);
                // On the last frame a looping entry wraps to 0. A non-looping one stays there and
                // drops leftover time, and it does the same on every later tick, so it holds the
                // last frame.
                if (session.FrameIndex >= session.Entry.Frames.Count - 1)
                {
                    if (!session.Entry.Loop)
                    {
                        session.FrameIndex = session.Entry.Frames.Count - 1;
                        session.ElapsedMs = 0;
                        break;
                    }

                    session.FrameIndex = 0;
                }
                else
                {
                    session.FrameIndex++;
                }

                frame = session.Entry.Frames[Math.Clamp(session.FrameIndex, 0, session.Entry.Frames.Count - 1)];
            }

            ApplyCurrentFrame(session);
        }
    }

    /// <summary>
    /// Sets the same texture on each live bound rect. It hides the rect when the texture is null
    /// and resets the stretch mode each time.
    /// </summary>
    private static void ApplyCurrentFrame(AnimationSession session)
    {
        if (session.Entry.Frames.Count == 0)
        {
            return;
        }

        var frame = session.Entry.Frames[Math.Clamp(session.FrameIndex, 0, session.Entry.Frames.Count - 1)];
        var texture = LoadTexture(frame.Image);
        foreach (var binding in session.Bindings)
        {
            if (binding.Target == null || !GodotObject.IsInstanceValid(binding.Target))
            {
                continue;
            }

            binding.Target.Texture = texture;
            binding.Target.Visible = texture != null;
            binding.Target.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        }
    }

    /// <summary>
    /// Whatever GD.Load returns, null included, is cached by path, ignoring case, so each path is
    /// loaded at most once.
    /// </summary>
    private static Texture2D? LoadTexture(string path)
    {
        if (TextureCache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        var texture = GD.Load<Texture2D>(path);
        TextureCache[path] = texture;
        return texture;
    }

    /// <summary>
    /// Root of the JSON file: an object whose entries array is read.
    /// </summary>
    private sealed class AnimationDocument
    {
        [JsonPropertyName("entries")]
        public List<AnimationEntry> Entries { get; set; } = [];
    }

    internal sealed class AnimationEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [JsonPropertyName("animationId")]
        public string AnimationId { get; set; } = string.Empty;

        /// <summary>
        /// A missing loop key makes the animation repeat.
        /// </summary>
        [JsonPropertyName("loop")]
        public bool Loop { get; set; } = true;

        /// <summary>
        /// Optional still image used by TryGetFallbackTexture. When it is blank, the first frame
        /// stands in.
        /// </summary>
        [JsonPropertyName("fallbackImage")]
        public string FallbackImage { get; set; } = string.Empty;

        [JsonPropertyName("frames")]
        public List<AnimationFrame> Frames { get; set; } = [];
    }

    internal sealed class AnimationFrame
    {
        [JsonPropertyName("image")]
        public string Image { get; set; } = string.Empty;

        [JsonPropertyName("durationMs")]
        public int DurationMs { get; set; } = 33;
    }

    /// <summary>
    /// Keeps the rect's instance id next to the rect, so rects passed to Bind or UnbindTargets are
    /// matched by id.
    /// </summary>
    private sealed class AnimationBinding
    {
        public ulong TargetId { get; init; }
        public TextureRect Target { get; init; } = null!;
    }

    /// <summary>
    /// Playback state shared by all rects bound to one card. ElapsedMs holds the time not yet spent
    /// on FrameIndex.
    /// </summary>
    private sealed class AnimationSession
    {
        public string CardId { get; init; } = string.Empty;
        public AnimationEntry Entry { get; init; } = null!;
        public List<AnimationBinding> Bindings { get; } = [];
        public int FrameIndex { get; set; }
        public double ElapsedMs { get; set; }
    }

    private sealed partial class AnimationHost : Node
    {
        /// <summary>
        /// Godot calls this each idle frame while the host is in the tree, and this is what
        /// advances every session.
        /// </summary>
        public override void _Process(double delta)
        {
            AnimationReplacementRegistry.Tick(delta);
        }
    }
}
