// Example host: plays the game's part for project_export_mod. It points res:// at the mod folder,
// loads the mod as the game's mod loader does, then shows each card and prints what it shows.
using System.Reflection;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <mod folder> [card type name...]");
    return 2;
}

ProjectSettings.ResourceRoot = Path.GetFullPath(args[0]);
var mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "project_export_mod.dll"));
foreach (var type in mod.GetTypes())
{
    if (type.GetCustomAttribute<ModInitializerAttribute>() is { } initializer)
    {
        // Calls each initializer's static method, public or not, with no arguments; a missing
        // method throws through the null-forgiving access.
        type.GetMethod(initializer.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
    }
}

// Candidates are the concrete CardModel subclasses of the game's assembly; with no names given on
// the command line, each one is shown by its full name.
var cardTypes = typeof(CardModel).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(CardModel)) && !type.IsAbstract).ToList();
var tree = new SceneTree();
var screen = new NInspectCardScreen();
var tiny = new NTinyCard();
tree.Root.AddChild(screen);
tree.Root.AddChild(tiny);
foreach (var name in args.Length > 1 ? args[1..] : cardTypes.Select(type => type.FullName!).ToArray())
{
    var cardType = cardTypes.FirstOrDefault(type => type.FullName == name || type.Name == name);
    if (cardType == null)
    {
        Console.WriteLine($"== {name}: no such card");
        continue;
    }

    // Each card type needs a parameterless constructor.
    var card = (CardModel)Activator.CreateInstance(cardType)!;
    var node = new NCard();
    var holder = new NCardHolder(node);
    // The holder enters the tree before Model is set, so setting Model runs Reload, and the mod's
    // postfix on it, for a node already in the tree.
    tree.Root.AddChild(holder);
    node.Model = card;
    node.UpdateVisuals(PileType.Hand, CardPreviewMode.Normal);
    Console.WriteLine($"== {cardType.FullName} ({card.Rarity})");
    Console.WriteLine($"  shown: {Portraits(node)}");
    Console.WriteLine($"  fonts: {Fonts(node)}");
    // Clearing first makes the printed tips only those this holder's focus created.
    NHoverTipSet.Clear();
    holder.OnFocus();
    Console.WriteLine($"  hover tips: {Tips()}");
    NHoverTipSet.Clear();
    screen.Open(card);
    Console.WriteLine($"  inspect tips: {Tips()}");
    tiny.SetCard(card);
    // The banner colour comes from Rarity read inside a node class, so the mod's Ancient spoof
    // shows here.
    Console.WriteLine($"  tiny banner: {((Control)tiny.GetNodeOrNull("Banner")!).Modulate}");
    // Lets the mod's postfix on AfterCardPlayed run; setting Model again reloads the node so any
    // change it made is shown.
    await Hook.AfterCardPlayed(new CombatState(), new PlayerChoiceContext(), new CardPlay(card));
    node.Model = card;
    node.UpdateVisuals(PileType.Discard, CardPreviewMode.Normal);
    Console.WriteLine($"  played, shown again: {Portraits(node)}");
    // Three frames of 0.05 give node processing and scene-tree timers 0.15 seconds to change the
    // portraits.
    for (var frame = 1; frame <= 3; frame++)
    {
        tree.ProcessFrame(0.05);
        Console.WriteLine($"  frame {frame}: {Portraits(node)}");
    }

    // QueueFree only queues inside a tree; the zero-delta frame frees the holder, its card and the
    // tip sets Clear queued.
    holder.QueueFree();
    tree.ProcessFrame(0);
}

return 0;

static string Portraits(NCard node)
{
    var portrait = (TextureRect)node.GetNodeOrNull("Portrait")!;
    var ancient = (TextureRect)node.GetNodeOrNull("AncientPortrait")!;
    string Describe(TextureRect rect) =>
        (rect.Texture == null ? "no art" : rect.Texture.ResourcePath is { Length: > 0 } path ? path : $"image from bytes #{rect.Texture.GetInstanceId()}")
        + (rect.Visible ? " (visible)" : " (hidden)");
    return $"portrait {Describe(portrait)}, ancient portrait {Describe(ancient)}";
}

static string Fonts(NCard node) => string.Join(", ", new[] { "TitleLabel", "DescriptionLabel", "TypeLabel", "Enchantment/Label" }.Select(path =>
{
    var label = (Control)node.GetNodeOrNull(path)!;
    // A RichTextLabel keeps its font in the "normal_font" slot, other labels in "font"; no
    // override prints "default".
    var font = label.GetThemeFont(label is RichTextLabel ? "normal_font" : "font");
    return $"{path}={(font == null ? "default" : font.ResourcePath)}";
}));

static string Tips() => string.Join(" | ", NHoverTipSet.Shown.Select(set =>
    $"[at {set.AlignedTo?.Name}] " + (set.Tips.Count == 0 ? "no tips" : string.Join("; ", set.Tips.Select(tip => $"{tip.Title}: {tip.Description}")))));
