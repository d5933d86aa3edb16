using System.Runtime.CompilerServices;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;

namespace project_export_mod;

/// <summary>
/// Hands the registries' card art to the card's portraits: an animation first, else a random face,
/// else a static image; with none the game's art stays.
/// </summary>
[HarmonyPatch]
internal static class CardPortraitPatch
{
    private static readonly AccessTools.FieldRef<NCard, TextureRect?> PortraitField =
        AccessTools.FieldRefAccess<NCard, TextureRect?>("_portrait");
    private static readonly AccessTools.FieldRef<NCard, TextureRect?> AncientPortraitField =
        AccessTools.FieldRefAccess<NCard, TextureRect?>("_ancientPortrait");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NCard), "Reload")]
    private static void ReloadPostfix(NCard __instance)
    {
        if (__instance.Model is not { } card)
        {
            return;
        }

        var cardId = card.GetType().FullName ?? card.GetType().Name;
        var portrait = PortraitField(__instance);
        var ancientPortrait = AncientPortraitField(__instance);
        if (AnimationReplacementRegistry.HasAnimation(cardId))
        {
            AnimationReplacementRegistry.Bind(cardId, portrait, ancientPortrait);
            return;
        }

        // A node reused for this card stops showing another card's animation.
        AnimationReplacementRegistry.UnbindTargets(portrait, ancientPortrait);
        Texture2D? texture;
        var found = RandomReplacementRegistry.HasReplacement(cardId)
            ? RandomReplacementRegistry.TryGetTexture(cardId, __instance.GetInstanceId(), LogicalKey(card), out texture)
            : CardReplacementRegistry.TryGetTexture(cardId, out texture);
        if (!found)
        {
            return;
        }

        foreach (var target in new[] { portrait, ancientPortrait })
        {
            if (target != null)
            {
                target.Texture = texture;
                target.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
            }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Hook), nameof(Hook.AfterCardPlayed))]
    private static void AfterCardPlayedPostfix(CardPlay cardPlay)
    {
        var card = cardPlay.Card;
        RandomReplacementRegistry.AdvanceSequentialAfterPlayed(card.GetType().FullName ?? card.GetType().Name, LogicalKey(card));
    }

    /// <summary>
    /// The card object's identity, so one card has one key on every node that shows it.
    /// </summary>
    private static int LogicalKey(CardModel card) => RuntimeHelpers.GetHashCode(card);
}
