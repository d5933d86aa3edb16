using System.Diagnostics;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using GD = Godot.GD;

namespace project_export_mod;

/// <summary>
/// Cards whose frame replacement asks for the Ancient UI mode report Ancient to the game's UI, so
/// their nodes lay them out as Ancient cards. Game rules reading the rarity keep the real value.
/// </summary>
[HarmonyPatch(typeof(CardModel), nameof(CardModel.Rarity), MethodType.Getter)]
internal static class CardUiModeSpoofPatch
{
    private const string UiNamespace = "MegaCrit.Sts2.Core.Nodes";

    [HarmonyPostfix]
    private static void RarityPostfix(CardModel __instance, ref CardRarity __result)
    {
        if (__result == CardRarity.Ancient)
        {
            return;
        }

        var cardId = __instance.GetType().FullName ?? __instance.GetType().Name;
        if (FrameReplacementRegistry.IsAncientUiMode(cardId) && ShouldSpoofForUi())
        {
            __result = CardRarity.Ancient;
        }
    }

    /// <summary>
    /// True when a caller on the current stack is declared in the game's node namespace or below,
    /// that is when the value is read for the game's UI.
    /// </summary>
    internal static bool ShouldSpoofForUi()
    {
        try
        {
            foreach (var frame in new StackTrace(1, false).GetFrames())
            {
                // Patched methods run as replacements; Harmony maps those frames to the original.
                var space = Harmony.GetMethodFromStackframe(frame)?.DeclaringType?.Namespace;
                if (space != null && (space == UiNamespace || space.StartsWith(UiNamespace + ".", StringComparison.Ordinal)))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[project-export-mod] Failed to read the call stack: {ex.Message}");
        }

        return false;
    }
}
