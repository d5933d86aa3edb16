/*
 * Checks the mod's UI changes: a description tip added first for listed cards, both on hover and
 * on the inspect screen; the Ancient portrait layout for cards with an Ancient uiMode; and a fixed
 * banner colour on tiny cards. The tip tests clear the shared tip state, run the UI action and
 * read back the single set shown.
 */
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens;
using static project_export_mod.Tests.ModHost;

namespace project_export_mod.Tests;

public class UiTests
{
    /// <summary>
    /// Banner colour the mod is expected to give tiny cards that are not Ancient.
    /// </summary>
    private static readonly Color FixedBanner = new(0.82f, 0.68f, 0.34f);
    // The game stand-in's own Ancient banner colour.
    private static readonly Color AncientBanner = new(0.45f, 0.85f, 0.8f);

    [Fact]
    public void HoveringAListedCardShowsItsDescriptionTipFirst()
    {
        var listed = Hold(new HoverListedCard(), PileType.Discard);
        var unlisted = Hold(new HoverUnlistedCard(), PileType.Discard);

        // The listed card gets its pile description as a first tip, before the game's own Weak
        // tip; the unlisted card keeps only the game tip, and both sets align to their holder.
        Assert.Equal(["HoverListedCard: HoverListedCard in Discard.", "Weak: Deals less damage."], TipsAfter(listed.OnFocus, listed));
        Assert.Equal(["Weak: Deals less damage."], TipsAfter(unlisted.OnFocus, unlisted));
    }

    [Fact]
    public void InspectingAListedCardReplacesTheGameTips()
    {
        var screen = new NInspectCardScreen();
        Tree.Root.AddChild(screen);
        var rect = screen.GetNodeOrNull("HoverTipRect");

        // The inspect screen passes no pile, so the description reads "in None.", and the set
        // aligns to the screen's HoverTipRect.
        Assert.Equal(["InspectListedCard: InspectListedCard in None.", "Weak: Deals less damage."], TipsAfter(() => screen.Open(new InspectListedCard()), rect));
        Assert.Equal(["Weak: Deals less damage."], TipsAfter(() => screen.Open(new InspectUnlistedCard()), rect));
    }

    [Fact]
    public void AncientUiModeShowsTheAncientLayoutOnlyInTheUi()
    {
        var card = new AncientFrameCard();
        var ancient = Show(card);
        var plain = Show(new PlainFrameCard());

        Assert.Equal((false, true), (Child(ancient, "Portrait").Visible, Child(ancient, "AncientPortrait").Visible));
        // Only the UI changes: the model's rarity still reads Common.
        Assert.Equal(CardRarity.Common, card.Rarity);
        Assert.Equal((true, false), (Child(plain, "Portrait").Visible, Child(plain, "AncientPortrait").Visible));
    }

    [Fact]
    public void TinyBannerIsFixedExceptForAncientCards()
    {
        var tiny = new NTinyCard();
        Tree.Root.AddChild(tiny);
        Color Banner(CardModel card)
        {
            // One tiny card is reused for all three cards, so each call also checks that the
            // banner follows the current card.
            tiny.SetCard(card);
            return ((Control)tiny.GetNodeOrNull("Banner")!).Modulate;
        }

        Assert.Equal(FixedBanner, Banner(new BannerCommonCard()));
        Assert.Equal(AncientBanner, Banner(new BannerAncientCard()));
        // A Rare card is still expected to get the Ancient banner through its Ancient uiMode
        // entry.
        Assert.Equal(AncientBanner, Banner(new BannerSpoofCard()));
    }

    /// <summary>
    /// Runs the action on a clear screen and returns the one tip set then shown, after checking
    /// what it is aligned to.
    /// </summary>
    private static string[] TipsAfter(Action action, Node? alignedTo)
    {
        // Clearing first means Assert.Single sees only the set this action shows.
        NHoverTipSet.Clear();
        action();
        var set = Assert.Single(NHoverTipSet.Shown);
        Assert.Same(alignedTo, set.AlignedTo);
        return set.Tips.Select(tip => $"{tip.Title}: {tip.Description}").ToArray();
    }
}
