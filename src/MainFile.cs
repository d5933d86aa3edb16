/*
 * Adds hover tooltips to the card inspect screen and sets up the mod. After the game's
 * UpdateCardDisplay runs, a Harmony postfix reads the screen's private card and tooltip-anchor
 * fields, checks the card model's type name with HoverTooltipTargetRegistry, and shows tips built
 * by CardHoverTooltipPatch. Initialize calls EnsureLoaded on every registry before PatchAll
 * applies the patches.
 */
using System.Collections.Generic;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens;

namespace project_export_mod;

[HarmonyPatch(typeof(NInspectCardScreen), "UpdateCardDisplay")]
internal static class InspectCardHoverTooltipPatch
{
    /// <summary>
    /// Reads the private _card and _hoverTipRect fields of the screen through field references that
    /// are built once, when this class is initialized.
    /// </summary>
    private static readonly AccessTools.FieldRef<NInspectCardScreen, NCard?> CardField =
        AccessTools.FieldRefAccess<NInspectCardScreen, NCard?>("_card");
    private static readonly AccessTools.FieldRef<NInspectCardScreen, Control> HoverTipRectField =
        AccessTools.FieldRefAccess<NInspectCardScreen, Control>("_hoverTipRect");

    [HarmonyPostfix]
    private static void UpdateCardDisplayPostfix(NInspectCardScreen __instance)
    {
        NCard? card = CardField(__instance);
        CardModel? cardModel = card?.Model;
        if (cardModel == null)
        {
            return;
        }

        // FullName can be null for some types, so the short Name is the fallback key for the
        // registry.
        string targetName = cardModel.GetType().FullName ?? cardModel.GetType().Name;
        if (!HoverTooltipTargetRegistry.ShouldShowFor(targetName))
        {
            return;
        }

        Control hoverTipRect = HoverTipRectField(__instance);
        // Clears the tips already shown, so each display update shows only this card's set.
        NHoverTipSet.Clear();
        IEnumerable<IHoverTip> tips = CardHoverTooltipPatch.BuildTips(card!, cardModel);
        NHoverTipSet hoverTipSet = NHoverTipSet.CreateAndShow(__instance, tips);
        hoverTipSet.SetAlignment(hoverTipRect, HoverTip.GetHoverTipAlignment(__instance));
    }
}

[ScriptPath("res://MainFile.cs")]
[ModInitializer(nameof(Initialize))]
public partial class MainFile : Node
{
	internal const string ModId = "project-export-mod";

	public static void Initialize()
	{
		var harmony = new Harmony(ModId);
		CardReplacementRegistry.EnsureLoaded();
		AnimationReplacementRegistry.EnsureLoaded();
		RandomReplacementRegistry.EnsureLoaded();
		FrameReplacementRegistry.EnsureLoaded();
		TextReplacementRegistry.EnsureLoaded();
		FontReplacementRegistry.EnsureLoaded();
		HoverTooltipTargetRegistry.EnsureLoaded();
		harmony.PatchAll();
		GD.Print($"[{ModId}] initialized.");
	}
}
