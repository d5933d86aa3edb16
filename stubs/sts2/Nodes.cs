// Stand-in for the card game's assembly (sts2): the card nodes, the card holder, the hover-tip set
// and the inspect screen, built on the Godot stand-in. They fill their own nodes and draw nothing.
using System.Runtime.CompilerServices;
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.HoverTips;

namespace MegaCrit.Sts2.Core.Nodes.Cards
{
    /// <summary>
    /// A full card: portraits, title, description, type and enchantment labels, filled from its model.
    /// </summary>
    public partial class NCard : Control
    {
        private readonly Label _titleLabel = new() { Name = "TitleLabel" };
        private readonly RichTextLabel _descriptionLabel = new() { Name = "DescriptionLabel" };
        private readonly TextureRect _portrait = new() { Name = "Portrait" };
        private readonly TextureRect _ancientPortrait = new() { Name = "AncientPortrait" };
        private CardModel? _model;

        public NCard()
        {
            Name = "Card";
            var enchantment = new Control { Name = "Enchantment" };
            enchantment.AddChild(new Label { Name = "Label" });
            AddChild(_portrait);
            AddChild(_ancientPortrait);
            AddChild(_titleLabel);
            AddChild(_descriptionLabel);
            AddChild(new Label { Name = "TypeLabel" });
            AddChild(enchantment);
        }

        public CardModel? Model
        {
            get => _model;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _model = value;
                Reload();
            }
        }

        public PileType DisplayingPile { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVisuals(PileType pileType, CardPreviewMode previewMode)
        {
            DisplayingPile = pileType;
            if (_model != null)
            {
                _descriptionLabel.Text = _model.GetDescriptionForPile(pileType, _model.CurrentTarget);
            }
        }

        /// <summary>
        /// A card added to the tree shows its model again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _EnterTree()
        {
            if (_model != null)
            {
                Reload();
            }
        }

        /// <summary>
        /// Fills the labels and puts the game's art on both portraits; an Ancient card shows the
        /// Ancient portrait and hides the normal one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Reload()
        {
            if (_model == null)
            {
                return;
            }

            _titleLabel.Text = _model.TitleLocString.GetFormattedText();
            _descriptionLabel.Text = _model.GetDescriptionForPile(DisplayingPile, _model.CurrentTarget);
            var art = GD.Load<Texture2D>(_model.PortraitPath);
            var ancient = _model.Rarity == CardRarity.Ancient;
            _portrait.Texture = art;
            _ancientPortrait.Texture = art;
            _portrait.Visible = !ancient;
            _ancientPortrait.Visible = ancient;
        }
    }

    /// <summary>
    /// A small card with a title and a banner coloured by rarity.
    /// </summary>
    public partial class NTinyCard : Control
    {
        private readonly Label _titleLabel = new() { Name = "TitleLabel" };
        private readonly Control _banner = new() { Name = "Banner" };

        public NTinyCard()
        {
            Name = "TinyCard";
            AddChild(_titleLabel);
            AddChild(_banner);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCard(CardModel card)
        {
            _titleLabel.Text = card.TitleLocString.GetFormattedText();
            _banner.Modulate = GetBannerColor(card.Rarity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Color GetBannerColor(CardRarity rarity) => rarity switch
        {
            CardRarity.Uncommon => new Color(0.3f, 0.55f, 0.85f),
            CardRarity.Rare => new Color(0.95f, 0.8f, 0.2f),
            CardRarity.Ancient => new Color(0.45f, 0.85f, 0.8f),
            _ => new Color(0.6f, 0.6f, 0.6f),
        };
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Cards.Holders
{
    /// <summary>
    /// Holds a card node in a pile or hand and shows the card's tips while the pointer is on it.
    /// </summary>
    public partial class NCardHolder : Control
    {
        public NCardHolder(NCard cardNode)
        {
            Name = "CardHolder";
            CardNode = cardNode;
            AddChild(cardNode);
        }

        public NCard? CardNode { get; }

        /// <summary>
        /// The host calls this when the pointer enters the holder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFocus() => CreateHoverTips();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateHoverTips()
        {
            if (CardNode?.Model is { } card)
            {
                NHoverTipSet.CreateAndShow(this, card.HoverTips).SetAlignmentForCardHolder(this);
            }
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.HoverTips
{
    /// <summary>
    /// A set of tips on screen. Shown lists the sets showing now, for the host to read.
    /// </summary>
    public partial class NHoverTipSet : Control
    {
        private static readonly List<NHoverTipSet> ShownSets = [];

        public static IReadOnlyList<NHoverTipSet> Shown => ShownSets;

        public IReadOnlyList<IHoverTip> Tips { get; private init; } = [];

        public Control? AlignedTo { get; private set; }

        public HoverTipAlignment Alignment { get; private set; }

        public static NHoverTipSet CreateAndShow(Node owner, IEnumerable<IHoverTip> tips)
        {
            var set = new NHoverTipSet { Name = "HoverTipSet", Tips = tips.ToList() };
            owner.AddChild(set);
            ShownSets.Add(set);
            return set;
        }

        public static void Clear()
        {
            foreach (var set in ShownSets)
            {
                set.QueueFree();
            }

            ShownSets.Clear();
        }

        public void SetAlignmentForCardHolder(NCardHolder holder) =>
            SetAlignment(holder, HoverTip.GetHoverTipAlignment(holder));

        public void SetAlignment(Control node, HoverTipAlignment alignment)
        {
            AlignedTo = node;
            Alignment = alignment;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens
{
    /// <summary>
    /// Shows one card large, with its tips beside the hover-tip rect.
    /// </summary>
    public partial class NInspectCardScreen : Control
    {
        private readonly NCard _card = new();
        private readonly Control _hoverTipRect = new() { Name = "HoverTipRect" };

        public NInspectCardScreen()
        {
            Name = "InspectCardScreen";
            Visible = false;
            AddChild(_card);
            AddChild(_hoverTipRect);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(CardModel card)
        {
            _card.Model = card;
            Visible = true;
            UpdateCardDisplay();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateCardDisplay()
        {
            _card.UpdateVisuals(PileType.None, CardPreviewMode.Normal);
            if (_card.Model is { } card)
            {
                NHoverTipSet.CreateAndShow(this, card.HoverTips).SetAlignment(_hoverTipRect, HoverTip.GetHoverTipAlignment(this));
            }
        }
    }
}
