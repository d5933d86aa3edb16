/*
 * Checks that the mod's font replacement reaches every text slot of a card node and is removed
 * again when the node stops matching. The first test clears the title override twice to see the
 * font come back through each path the mod uses, and it captures console output to count the log
 * line. The second test reuses one node across cards.
 */
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using static project_export_mod.Tests.ModHost;

namespace project_export_mod.Tests;

public class FontTests
{
    /// <summary>
    /// The font file ModHost writes; BrokenFontCard points at a sibling path that is never written.
    /// </summary>
    private const string FontPath = "res://generated/assets/fonts/test.ttf";

    [Fact]
    public void ListedCardGetsTheFontOnShowOnEnterAndAfterTheTimer()
    {
        var output = Capture(() =>
        {
            var node = new NCard { Model = new FontCard() };
            // Model is set before the holder enters the tree, so the first check sees the font
            // applied on entering, with no UpdateVisuals call yet.
            Tree.Root.AddChild(new NCardHolder(node));
            Assert.All(Fonts(node), path => Assert.Equal(FontPath, path));

            Title(node).RemoveThemeFontOverride("font");
            node.UpdateVisuals(PileType.Hand, CardPreviewMode.Normal);
            Assert.All(Fonts(node), path => Assert.Equal(FontPath, path));

            Title(node).RemoveThemeFontOverride("font");
            // There is no redraw here: only the timer running on tree ticks can restore the title
            // font.
            Tree.ProcessFrame(0.02);
            Assert.All(Fonts(node), path => Assert.Equal(FontPath, path));
        });

        // FontCard's entry is keyed by its short name, so the log shows the full runtime id
        // matched against that name; the line must appear once although the font is applied three
        // times.
        var line = $"[project-export-mod] font applied, runtimeCard={Id<FontCard>()}, matchedCard={nameof(FontCard)}, labels=4";
        Assert.Single(output.Split('\n'), printed => printed.Trim() == line);
    }

    [Fact]
    public void OverridesGoWhenANodeIsReusedForAnUnlistedCardOrAFontThatDoesNotLoad()
    {
        var node = Show(new FontRuleCard());
        Assert.All(Fonts(node), path => Assert.Equal(FontPath, path));
        Show(node, new FontUnlistedCard());
        Assert.All(Fonts(node), path => Assert.Equal("none", path));

        Show(node, new FontRuleCard());
        Show(node, new BrokenFontCard());
        // The font that cannot load must clear FontRuleCard's overrides rather than leave them in
        // place.
        Assert.All(Fonts(node), path => Assert.Equal("none", path));
    }

    private static Label Title(NCard node) => (Label)node.GetNodeOrNull("TitleLabel")!;

    /// <summary>
    /// The font in every slot the mod sets: each label's font and the description's four slots.
    /// </summary>
    private static IEnumerable<string> Fonts(NCard node)
    {
        var description = (Control)node.GetNodeOrNull("DescriptionLabel")!;
        // Order is title, type, enchantment label, then the description's normal, bold, italic and
        // bold-italic slots; a slot with no font reads "none".
        return new[] { "TitleLabel", "TypeLabel", "Enchantment/Label" }
            .Select(path => ((Control)node.GetNodeOrNull(path)!).GetThemeFont("font"))
            .Concat(new[] { "normal_font", "bold_font", "italics_font", "bold_italics_font" }.Select(description.GetThemeFont))
            .Select(font => font?.ResourcePath ?? "none");
    }
}
