/*
 * Checks startup: Initialize prints its greeting and registers a patch owned by the mod on each
 * game method the mod relies on. A config file that cannot parse only produces a warning while
 * other features keep working.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.Screens;

namespace project_export_mod.Tests;

public class StartTests
{
    [Fact]
    public void InitializePrintsAndPatchesEveryTarget()
    {
        Assert.Contains("[project-export-mod] initialized.", ModHost.Output);
        var targets = new[]
        {
            AccessTools.Method(typeof(NCard), "Reload"),
            AccessTools.Method(typeof(NCard), nameof(NCard.UpdateVisuals)),
            AccessTools.Method(typeof(NCard), nameof(NCard._EnterTree)),
            AccessTools.Method(typeof(NCardHolder), "CreateHoverTips"),
            AccessTools.Method(typeof(NInspectCardScreen), "UpdateCardDisplay"),
            AccessTools.Method(typeof(NTinyCard), "GetBannerColor"),
            AccessTools.PropertyGetter(typeof(CardModel), nameof(CardModel.Rarity)),
            AccessTools.Method(typeof(Hook), nameof(Hook.AfterCardPlayed)),
        };
        foreach (var target in targets)
        {
            // GetPatchInfo gives null for an unpatched method; the empty fallback turns that into
            // a failed Contains rather than an exception.
            Assert.Contains("project-export-mod", Harmony.GetPatchInfo(target)?.Owners ?? []);
        }
    }

    [Fact]
    public void MalformedTextReplacementsWarnAndOtherJobsStillWork()
    {
        Assert.Contains("[project-export-mod] Failed to load text replacements: ", ModHost.Warnings);
        Assert.Contains("[project-export-mod] initialized.", ModHost.Output);
        // The card replacement still applies, showing that the failed text replacements did not
        // stop the rest of loading.
        var node = ModHost.Show(new TextCheckCard());
        Assert.Equal("res://generated/images/text.png", ModHost.PathOf(ModHost.Child(node, "Portrait").Texture));
    }
}
