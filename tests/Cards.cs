/*
 * Defines the card models the tests show: a TestCard base with fixed text, one hover tip and a
 * pile-aware description, and one empty sealed subclass per test case. Each subclass is a distinct
 * type, so its full type name is a distinct card id that ModHost's config files can target, and
 * ModHost writes a game-art image for every one of them.
 */
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Models;

namespace project_export_mod.Tests;

/// <summary>
/// The tests' own cards, one set for each test; the mod folder lists them by type name.
/// </summary>
public class TestCard(string title, CardRarity rarity = CardRarity.Common) : CardModel(title, title + " text.", rarity)
{
    /// <summary>
    /// UiTests expect this tip to read "Weak: Deals less damage." after any description tip the mod
    /// adds.
    /// </summary>
    public override IEnumerable<IHoverTip> HoverTips => [new HoverTip(new LocString("Weak"), "Deals less damage.")];

    /// <summary>
    /// Gives, for example, "HoverListedCard in Discard." for HoverListedCard in the discard pile,
    /// the text UiTests expect in the mod's description tip.
    /// </summary>
    public override string GetDescriptionForPile(PileType pileType, object? target) => $"{TitleLocString.GetFormattedText()} in {pileType}.";
}

public sealed class StaticArtCard() : TestCard(nameof(StaticArtCard));
public sealed class TextCheckCard() : TestCard(nameof(TextCheckCard));
public sealed class LoopAnimCard() : TestCard(nameof(LoopAnimCard));
public sealed class OnceAnimCard() : TestCard(nameof(OnceAnimCard));
public sealed class StillCard() : TestCard(nameof(StillCard));
public sealed class CapAnimCard() : TestCard(nameof(CapAnimCard));
public sealed class RandomFaceCard() : TestCard(nameof(RandomFaceCard));
public sealed class RunLockedCard() : TestCard(nameof(RunLockedCard));
public sealed class SequentialCard() : TestCard(nameof(SequentialCard));
public sealed class ThinDisabledCard() : TestCard(nameof(ThinDisabledCard));
public sealed class ThinBlankCard() : TestCard(nameof(ThinBlankCard));
public sealed class ThinUnlistedCard() : TestCard(nameof(ThinUnlistedCard));
public sealed class AncientFrameCard() : TestCard(nameof(AncientFrameCard));
public sealed class PlainFrameCard() : TestCard(nameof(PlainFrameCard));
public sealed class BannerCommonCard() : TestCard(nameof(BannerCommonCard));
/// <summary>
/// Only the banner cards change rarity: Ancient here, and Rare for the spoof card, which UiTests
/// still expect to get the Ancient banner from its uiMode "Ancient" frame entry.
/// </summary>
public sealed class BannerAncientCard() : TestCard(nameof(BannerAncientCard), CardRarity.Ancient);
public sealed class BannerSpoofCard() : TestCard(nameof(BannerSpoofCard), CardRarity.Rare);
public sealed class HoverListedCard() : TestCard(nameof(HoverListedCard));
public sealed class HoverUnlistedCard() : TestCard(nameof(HoverUnlistedCard));
public sealed class InspectListedCard() : TestCard(nameof(InspectListedCard));
public sealed class InspectUnlistedCard() : TestCard(nameof(InspectUnlistedCard));
public sealed class FontCard() : TestCard(nameof(FontCard));
public sealed class FontRuleCard() : TestCard(nameof(FontRuleCard));
public sealed class FontUnlistedCard() : TestCard(nameof(FontUnlistedCard));
public sealed class BrokenFontCard() : TestCard(nameof(BrokenFontCard));
