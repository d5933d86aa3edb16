/*
 * Sets up the one shared environment every test runs in. It writes a mod folder of images, fonts
 * and JSON configs to a temporary directory, points the resource root at it, runs
 * MainFile.Initialize once with console output and errors captured, and creates the scene tree.
 * All of this starts lazily on the first use of Tree, Output, Warnings or Capture. The Show, Hold,
 * Child and Portraits helpers put cards on nodes in that tree and read the portraits back as path
 * strings.
 */
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace project_export_mod.Tests;

/// <summary>
/// Plays the game's part for every test: one mod folder, one MainFile.Initialize and one scene tree
/// for the run, since a second Initialize would patch twice.
/// </summary>
internal static class ModHost
{
    /// <summary>
    /// Lazy runs Start only on first access and keeps what Initialize printed to standard output
    /// and to standard error.
    /// </summary>
    private static readonly Lazy<(SceneTree Tree, string Output, string Warnings)> Started = new(Start);

    public static SceneTree Tree => Started.Value.Tree;

    public static string Output => Started.Value.Output;

    public static string Warnings => Started.Value.Warnings;

    /// <summary>
    /// Named by process id, so separate test runs don't write into each other's folder.
    /// </summary>
    public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "project_export_mod_tests_" + Environment.ProcessId);

    /// <summary>
    /// Full type name, the card id most config entries use; the font and hover files also use short
    /// names.
    /// </summary>
    public static string Id<T>() => typeof(T).FullName!;

    public static NCard Show(CardModel card, PileType pile = PileType.Hand) => Hold(card, pile).CardNode!;

    /// <summary>
    /// Puts a new card node in a holder in the tree and shows the card on it.
    /// </summary>
    public static NCardHolder Hold(CardModel card, PileType pile = PileType.Hand)
    {
        // Every call adds a new holder under the root and none is removed, so earlier nodes stay
        // in the tree for the rest of the run.
        var holder = new NCardHolder(new NCard());
        Tree.Root.AddChild(holder);
        Show(holder.CardNode!, card, pile);
        return holder;
    }

    public static NCard Show(NCard node, CardModel card, PileType pile = PileType.Hand)
    {
        // The model is set before the redraw; calling this on a node that already showed another
        // card is how the tests check that the mod undoes its changes.
        node.Model = card;
        node.UpdateVisuals(pile, CardPreviewMode.Normal);
        return node;
    }

    /// <summary>
    /// A missing child gives null here, which fails later at the first member access.
    /// </summary>
    public static TextureRect Child(NCard node, string name) => (TextureRect)node.GetNodeOrNull(name)!;

    /// <summary>
    /// The resource paths on the normal and the Ancient portrait, or "none".
    /// </summary>
    public static (string, string) Portraits(NCard node) => (PathOf(Child(node, "Portrait").Texture), PathOf(Child(node, "AncientPortrait").Texture));

    /// <summary>
    /// A null texture and a null path both read as "none", so a cleared portrait compares as a
    /// plain string.
    /// </summary>
    public static string PathOf(Texture2D? texture) => texture?.ResourcePath ?? "none";

    public static string GameArt<T>() => $"res://images/cards/{typeof(T).Name.ToLowerInvariant()}.png";

    public static string Capture(Action action)
    {
        // Forces startup first, so Initialize's own printing goes to Start's writers and not into
        // this capture.
        _ = Started.Value;
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // Restored in finally because assertions inside the action throw, and a writer left in
            // place would swallow all later output.
            Console.SetOut(previous);
        }

        return output.ToString();
    }

    private static (SceneTree, string, string) Start()
    {
        WriteModFolder();
        ProjectSettings.ResourceRoot = Folder;
        var output = new StringWriter();
        var warnings = new StringWriter();
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(warnings);
        try
        {
            MainFile.Initialize();
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }

        // The tree is created only after Initialize has applied its patches.
        return (new SceneTree(), output.ToString(), warnings.ToString());
    }

    private static void WriteModFolder()
    {
        // The same bytes are written as every image file below.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        // Named frames and faces for the art configs, plus one game-art image for each CardModel
        // subclass in this assembly, which GameArt points at.
        var images = new[] { "static", "text", "a0", "a1", "a2", "o0", "o1", "c0", "c1", "c2", "c3", "s0", "s1", "s2" }
            .Select(name => $"generated/images/{name}.png")
            .Concat(typeof(ModHost).Assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(CardModel)))
                .Select(type => $"images/cards/{type.Name.ToLowerInvariant()}.png"));
        foreach (var image in images)
        {
            Write(image, png);
        }

        // No missing.ttf is written, so BrokenFontCard's font cannot load.
        Write("generated/assets/fonts/test.ttf", [0]);
        Write("disk/face1.png", png);
        Write("disk/face2.bmp", "BM"u8.ToArray());

        Json("card_replacements.json", new
        {
            entries = new[]
            {
                new { cardId = Id<StaticArtCard>(), image = "res://generated/images/static.png" },
                new { cardId = Id<TextCheckCard>(), image = "res://generated/images/text.png" },
            },
        });
        Json("animations/card_animations.json", new
        {
            entries = new object[]
            {
                new { cardId = Id<LoopAnimCard>(), frames = Frames("a0", "a1", "a2") },
                new { cardId = Id<OnceAnimCard>(), loop = false, frames = Frames("o0", "o1") },
                new { cardId = Id<CapAnimCard>(), frames = Frames("c0", "c1", "c2", "c3") },
            },
        });
        Json("random/random_config.json", new
        {
            records = new object[]
            {
                Record<RandomFaceCard>("Random", ["r1", "r2"], Face("r1", Folder + "/disk/face1.png"), Face("r2", Folder + "/disk/face2.bmp")),
                Record<RunLockedCard>("RunLocked", ["s0", "s1", "s2"], Face("s0"), Face("s1"), Face("s2")),
                new { cardId = Id<SequentialCard>(), faces = new[] { Face("s0"), Face("s1"), Face("s2") }, previewFaceIds = new[] { "s0", "s1", "s2" } },
                Record<ThinDisabledCard>("Random", ["s0", "s1"], Face("s0"), new { id = "s1", sourcePath = "res://generated/images/s1.png", enabled = false }),
                Record<ThinBlankCard>("Random", ["s0", "s1"], Face("s0"), Face("s1", " ")),
                Record<ThinUnlistedCard>("Random", ["s0"], Face("s0"), Face("s1")),
            },
        });
        Json("frame_replacements.json", new
        {
            entries = new[]
            {
                new { cardId = Id<AncientFrameCard>(), uiMode = "ancient" },
                new { cardId = Id<BannerSpoofCard>(), uiMode = "Ancient" },
            },
        });
        // Raw bytes that stop inside the first entry, so this file cannot parse; StartTests
        // expects a warning while the other configs still load.
        Write("generated/text_replacements.json", "{\"entries\":[{\"cardId\":"u8.ToArray());
        Json("font_replacements.json", new
        {
            entries = new[]
            {
                new { cardId = nameof(FontCard), sourceType = "Custom", fontId = "test", font = "res://generated/assets/fonts/test.ttf" },
                new { cardId = Id<FontRuleCard>(), sourceType = "Custom", fontId = "test", font = "res://generated/assets/fonts/test.ttf" },
                new { cardId = Id<BrokenFontCard>(), sourceType = "Custom", fontId = "missing", font = "res://generated/assets/fonts/missing.ttf" },
            },
        });
        Json("hover_tooltip_targets.json", new
        {
            entries = new[] { new { cardId = Id<HoverListedCard>() }, new { cardId = " " + nameof(InspectListedCard) } },
        });
    }

    private static object[] Frames(params string[] names) => names.Select(name => new { image = $"res://generated/images/{name}.png" }).ToArray();

    /// <summary>
    /// A null path defaults to the generated image named by the id; callers also pass absolute
    /// paths or whitespace.
    /// </summary>
    private static object Face(string id, string? path = null) => new { id, sourcePath = path ?? $"res://generated/images/{id}.png" };

    /// <summary>
    /// The anonymous property names become the JSON keys as written, such as cardId and
    /// previewFaceIds.
    /// </summary>
    private static object Record<T>(string playbackMode, string[] previewFaceIds, params object[] faces) =>
        new { cardId = Id<T>(), playbackMode, faces, previewFaceIds };

    private static void Json(string name, object document) => Write("generated/" + name, JsonSerializer.SerializeToUtf8Bytes(document));

    private static void Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Folder, name);
        // Creates parent folders such as generated/animations on demand; an existing file is
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}
