/*
 * A Harmony postfix on the tiny card's GetBannerColor. When ShouldSpoofForUi is true, it replaces
 * the banner color with one fixed color for every rarity except Ancient.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards;

namespace project_export_mod;

[HarmonyPatch(typeof(NTinyCard), "GetBannerColor")]
internal static class TinyCardBannerColorPatch
{
    [HarmonyPostfix]
    private static void Postfix(ref Color __result, CardRarity rarity)
    {
        if (rarity != CardRarity.Ancient && CardUiModeSpoofPatch.ShouldSpoofForUi())
        {
            __result = new Color(0.82f, 0.68f, 0.34f);
        }
    }
}
