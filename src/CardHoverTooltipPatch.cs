/*
 * A Harmony prefix on the card holder's CreateHoverTips. For card models whose full type name
 * ShouldShowFor accepts, it builds and shows its own tooltip set and returns false to skip the
 * game's method. Holders without a card model, and unaccepted types, return true and run the
 * original.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.HoverTips;

namespace project_export_mod;

[HarmonyPatch(typeof(NCardHolder), "CreateHoverTips")]
internal static class CardHoverTooltipPatch
{
    [HarmonyPrefix]
    private static bool CreateHoverTipsPrefix(NCardHolder __instance)
    {
        if (__instance.CardNode?.Model is not { } card)
        {
            return true;
        }

        var typeName = card.GetType().FullName ?? card.GetType().Name;
        if (!HoverTooltipTargetRegistry.ShouldShowFor(typeName))
        {
            return true;
        }

        var tips = BuildTips(__instance.CardNode, card);
        var tipSet = NHoverTipSet.CreateAndShow(__instance, tips);
        tipSet.SetAlignmentForCardHolder(__instance);
        return false;
    }

    /// <summary>
    /// The first tip pairs the card title with its description for the pile it is shown in and its
    /// current target. The card's own hover tips follow in their existing order.
    /// </summary>
    internal static IEnumerable<IHoverTip> BuildTips(NCard cardNode, CardModel card)
    {
        var descriptionTip = new HoverTip(
            card.TitleLocString,
            card.GetDescriptionForPile(cardNode.DisplayingPile, card.CurrentTarget));
        return new[] { descriptionTip }.Concat(card.HoverTips);
    }
}
