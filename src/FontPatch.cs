/*
 * Harmony postfixes run FontRuntimeApplier.Apply on a card node after each UpdateVisuals call and
 * after it enters the scene tree. The applier thus runs on first appearance and on every visual
 * refresh.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards;

namespace project_export_mod;

[HarmonyPatch]
internal static class FontPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(NCard), nameof(NCard.UpdateVisuals))]
    private static void UpdateVisualsPostfix(NCard __instance, PileType pileType, CardPreviewMode previewMode)
    {
        FontRuntimeApplier.Apply(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NCard), "_EnterTree")]
    private static void EnterTreePostfix(NCard __instance)
    {
        FontRuntimeApplier.Apply(__instance);
    }
}
