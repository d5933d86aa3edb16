/*
 * Checks how the mod puts portrait art on card nodes: fixed replacement images, frame animations
 * driven by scene-tree ticks, and faces chosen per card from the random config. Each test shows a
 * card through ModHost, reads the resource paths back off the normal and Ancient portraits, and
 * compares them with the files ModHost writes for the run.
 */
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Nodes.Cards;
using static project_export_mod.Tests.ModHost;

namespace project_export_mod.Tests;

public class CardArtTests
{
    private const string Images = "res://generated/images/";

    [Fact]
    public void StaticArtGoesOnBothPortraits()
    {
        var node = Show(new StaticArtCard());
        Assert.Equal((Images + "static.png", Images + "static.png"), Portraits(node));
        // Beyond the path, the Ancient portrait is expected to use a covering stretch mode.
        Assert.Equal(TextureRect.StretchModeEnum.KeepAspectCovered, Child(node, "AncientPortrait").StretchMode);
    }

    [Fact]
    public void AnimationsRunWithTheTreeAndStopOnAReusedNode()
    {
        var looping = Show(new LoopAnimCard());
        var once = Show(new OnceAnimCard());
        // Each entry pairs the looping card's normal portrait with the one-shot card's Ancient
        // portrait, starting with the state before any tick.
        var seen = new List<(string, string)> { (Portraits(looping).Item1, Portraits(once).Item2) };
        for (var frame = 0; frame < 3; frame++)
        {
            Tree.ProcessFrame(0.034);
            seen.Add((Portraits(looping).Item1, Portraits(once).Item2));
        }

        // Each of the three 34 ms ticks steps one frame: the looping card wraps from a2 back to
        // a0, while the one-shot card stays on its last frame o1.
        Assert.Equal(
            new[] { ("a0", "o0"), ("a1", "o1"), ("a2", "o1"), ("a0", "o1") }.Select(pair => (Images + pair.Item1 + ".png", Images + pair.Item2 + ".png")),
            seen);

        // Reusing the node for a card with no animation entry must stop the old animation, so
        // after a tick both portraits hold StillCard's game art.
        Show(looping, new StillCard());
        Tree.ProcessFrame(0.034);
        Assert.Equal((GameArt<StillCard>(), GameArt<StillCard>()), Portraits(looping));
    }

    [Fact]
    public void TickLongerThanTheStepCapCarriesItsTimeOver()
    {
        var node = Show(new CapAnimCard());
        // Four 33 ms frames: the cap allows nine steps a tick, so 1000 ms moves to c1, not c2.
        Tree.ProcessFrame(1.0);
        Assert.Equal(Images + "c1.png", Portraits(node).Item1);
        // A zero-length tick still moves one frame here, which only the time left over from the
        // long tick can account for.
        Tree.ProcessFrame(0);
        Assert.Equal(Images + "c2.png", Portraits(node).Item1);
    }

    [Fact]
    public void RandomFaceFromDiskStaysAcrossRedraws()
    {
        var card = new RandomFaceCard();
        var node = Show(card);
        var face = Child(node, "Portrait").Texture;
        Assert.IsType<ImageTexture>(face);
        for (var redraw = 0; redraw < 10; redraw++)
        {
            // Even redraws reuse the node and odd ones use a fresh NCard with the same model, so
            // the chosen face must stay with the card model, down to the same texture instance.
            Assert.Same(face, Child(Show(redraw % 2 == 0 ? node : new NCard(), card), "Portrait").Texture);
        }
    }

    [Fact]
    public void RunLockedCopiesShareOneFace()
    {
        // Eight separate instances must all land on a single face, one of s0 to s2.
        var faces = Enumerable.Range(0, 8).Select(_ => Portraits(Show(new RunLockedCard())).Item1).Distinct().ToList();
        Assert.StartsWith(Images + "s", Assert.Single(faces));
    }

    [Fact]
    public async Task SequentialFacesAdvanceAfterEachPlayAndWrap()
    {
        var card = new SequentialCard();
        var node = Show(card);
        var seen = new List<string> { Portraits(node).Item1 };
        for (var play = 0; play < 3; play++)
        {
            // Each play runs the game hook, and the redraw after it must show the next face,
            // wrapping from s2 back to s0.
            await Hook.AfterCardPlayed(new CombatState(), new PlayerChoiceContext(), new CardPlay(card));
            seen.Add(Portraits(Show(node, card)).Item1);
        }

        Assert.Equal(new[] { "s0", "s1", "s2", "s0" }.Select(face => Images + face + ".png"), seen);
    }

    [Fact]
    public void RecordsWithFewerThanTwoUsableFacesAreNotRegistered()
    {
        // Each record has fewer than two usable faces (a disabled face, a blank path, or only one
        // face listed for preview), so the card keeps its game art.
        Assert.Equal(GameArt<ThinDisabledCard>(), Portraits(Show(new ThinDisabledCard())).Item1);
        Assert.Equal(GameArt<ThinBlankCard>(), Portraits(Show(new ThinBlankCard())).Item1);
        Assert.Equal(GameArt<ThinUnlistedCard>(), Portraits(Show(new ThinUnlistedCard())).Item1);
    }
}
