// Stand-in for the card game's assembly (sts2): card models, their rarities and piles, tips, hooks
// and the mod attribute, as the mod and the example use them. The game's rules are not here.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Models;

namespace MegaCrit.Sts2.Core.Entities.Cards
{
    public enum CardRarity
    {
        None,
        Basic,
        Common,
        Uncommon,
        Rare,
        Ancient,
    }

    public enum PileType
    {
        None,
        Draw,
        Hand,
        Discard,
        Exhaust,
    }

    public enum CardPreviewMode
    {
        Normal,
        Upgrade,
    }

    public sealed class CardPlay(CardModel card)
    {
        public CardModel Card { get; } = card;
    }
}

namespace MegaCrit.Sts2.Core.Localization
{
    public sealed class LocString(string text)
    {
        public string GetFormattedText() => text;
    }
}

namespace MegaCrit.Sts2.Core.Models
{
    /// <summary>
    /// A card's data: title, description, rarity, hover tips and the game's own portrait.
    /// </summary>
    public abstract class CardModel(string title, string description, CardRarity rarity)
    {
        public LocString TitleLocString { get; } = new(title);

        public CardRarity Rarity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => rarity;
        }

        /// <summary>
        /// The game's own art for the card, named after its type.
        /// </summary>
        public string PortraitPath => $"res://images/cards/{GetType().Name.ToLowerInvariant()}.png";

        public object? CurrentTarget { get; set; }

        public virtual IEnumerable<IHoverTip> HoverTips => [];

        public virtual string GetDescriptionForPile(PileType pileType, object? target) => description;
    }
}

namespace MegaCrit.Sts2.Core.Models.Cards
{
    public sealed class Strike() : CardModel("Strike", "Deal 6 damage.", CardRarity.Basic);

    public sealed class Bash() : CardModel("Bash", "Deal 8 damage. Apply 2 Vulnerable.", CardRarity.Common)
    {
        public override IEnumerable<IHoverTip> HoverTips =>
            [new HoverTip(new LocString("Vulnerable"), "Takes 50% more damage from attacks.")];
    }

    public sealed class Eclipse() : CardModel("Eclipse", "Gain 3 Energy.", CardRarity.Ancient);
}

namespace MegaCrit.Sts2.Core.HoverTips
{
    public interface IHoverTip
    {
        string Title { get; }

        string Description { get; }
    }

    public enum HoverTipAlignment
    {
        Left,
        Right,
    }

    public sealed class HoverTip(LocString title, string description) : IHoverTip
    {
        public string Title { get; } = title.GetFormattedText();

        public string Description { get; } = description;

        /// <summary>
        /// Tips open on the side with room; the stand-in lays nothing out, so always the right.
        /// </summary>
        public static HoverTipAlignment GetHoverTipAlignment(Godot.Node node) => HoverTipAlignment.Right;
    }
}

namespace MegaCrit.Sts2.Core.Combat
{
    public sealed class CombatState
    {
    }

    public sealed class PlayerChoiceContext
    {
    }
}

namespace MegaCrit.Sts2.Core.Hooks
{
    public static class Hook
    {
        /// <summary>
        /// Tells the game's listeners that a card was played; the stand-in has none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task AfterCardPlayed(
            Combat.CombatState combatState,
            Combat.PlayerChoiceContext choiceContext,
            CardPlay cardPlay) => Task.CompletedTask;
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    /// <summary>
    /// Marks a mod's start class; the loader calls its static method of the given name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModInitializerAttribute(string methodName) : Attribute
    {
        public string MethodName { get; } = methodName;
    }
}
