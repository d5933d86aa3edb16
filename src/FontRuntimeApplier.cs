/*
 * Puts a registered replacement font on a card node's text labels. ApplyCore builds candidate ids
 * from the card model's type, using the full name first and then the short name, and asks
 * FontReplacementRegistry for a font. On a match it first removes the overrides it set earlier,
 * then sets theme font overrides on the named labels and on any Label or RichTextLabel under the
 * card that has a known label name. Metadata on the card records that a font was applied, and
 * metadata on each changed control marks it for later removal. That lets a later pass with no
 * match undo the overrides. Apply repeats the work once on a short timer when the first pass
 * matched.
 */
using Godot;
using MegaCrit.Sts2.Core.Nodes.Cards;

namespace project_export_mod;

internal static class FontRuntimeApplier
{
    /// <summary>
    /// Set on each control that gets an override; ClearPreviouslyAppliedFonts checks only whether
    /// the key exists.
    /// </summary>
    private const string AppliedMetaName = "__ProjectExportAppliedFontPath";
    /// <summary>
    /// Set on the card node with the matched id; only its presence is checked, to decide whether an
    /// unmatched card needs cleanup.
    /// </summary>
    private const string AppliedCardMetaName = "__ProjectExportFontAppliedCard";
    /// <summary>
    /// Shared depth limit for the name search and the recursive scan.
    /// </summary>
    private const int MaxScanDepth = 8;

    /// <summary>
    /// The deferred pass is scheduled only when this first pass finds a font; exceptions are
    /// reported, not thrown.
    /// </summary>
    public static void Apply(NCard cardNode)
    {
        try
        {
            if (ApplyCore(cardNode))
            {
                ScheduleDeferredApply(cardNode);
            }
        }
        catch (Exception ex)
        {
            FontRuntimeDiagnostics.ApplyFailed(ResolveRuntimeId(cardNode), ex);
        }
    }

    /// <summary>
    /// The timer callback calls this, and it never schedules another timer, so one Apply call leads
    /// to at most two passes.
    /// </summary>
    public static void ApplyImmediate(NCard cardNode)
    {
        try
        {
            ApplyCore(cardNode);
        }
        catch (Exception ex)
        {
            FontRuntimeDiagnostics.ApplyFailed(ResolveRuntimeId(cardNode), ex);
        }
    }

    private static bool ApplyCore(NCard cardNode)
    {
        var runtimeId = ResolveRuntimeId(cardNode);
        var candidates = BuildCardIdCandidates(cardNode);
        if (!FontReplacementRegistry.TryGetFont(candidates, out var font, out var matchedId) || font == null)
        {
            // 没匹配到时要主动清掉之前留下的 font override。
            if (cardNode.HasMeta(AppliedCardMetaName))
            {
                // Without this, a card node reused for a card with no entry would keep the
                // previous card's font.
                ClearPreviouslyAppliedFonts(cardNode);
                cardNode.RemoveMeta(AppliedCardMetaName);
            }

            FontRuntimeDiagnostics.CardUnmatched(runtimeId);
            return false;
        }

        // Cleared even on a match, so controls that got the font last time but are not reached
        // this time don't keep it.
        ClearPreviouslyAppliedFonts(cardNode);
        cardNode.SetMeta(AppliedCardMetaName, matchedId ?? string.Empty);

        // Instance ids of controls already changed in this pass; the named lookups and the scan
        // can reach the same label, and this keeps it from being counted twice.
        var applied = new HashSet<ulong>();
        var appliedCount = 0;
        ApplyNamed(cardNode, "TitleLabel", font, applied, ref appliedCount);
        ApplyNamed(cardNode, "DescriptionLabel", font, applied, ref appliedCount);
        ApplyNamed(cardNode, "TypeLabel", font, applied, ref appliedCount);
        ApplyNamed(cardNode, "Enchantment/Label", font, applied, ref appliedCount);

        // If the direct "Enchantment/Label" path is absent, this finds the first Enchantment node
        // at any depth and looks for its Label.
        var enchantment = FindNodeByName(cardNode, "Enchantment", MaxScanDepth);
        if (enchantment != null)
        {
            ApplyNamed(enchantment, "Label", font, applied, ref appliedCount);
        }

        // Matches every Label or RichTextLabel with a known name, every plain "Label" included,
        // down to nine levels below the card.
        ScanAndApplyKnownTextControls(cardNode, font, applied, ref appliedCount, 0);
        FontRuntimeDiagnostics.CardMatched(runtimeId, matchedId ?? string.Empty, appliedCount);
        return true;
    }

    private static void ScheduleDeferredApply(NCard cardNode)
    {
        var tree = cardNode.GetTree();
        // A card that is not in a scene tree gets no deferred pass.
        if (tree == null)
        {
            return;
        }

        var timer = tree.CreateTimer(0.01);
        timer.Timeout += () =>
        {
            // The card may be freed before the 0.01 s timer fires; this check keeps the callback
            // from touching a disposed node.
            if (GodotObject.IsInstanceValid(cardNode))
            {
                ApplyImmediate(cardNode);
            }
        };
    }

    private static List<string> BuildCardIdCandidates(NCard cardNode)
    {
        var candidates = new List<string>();
        // A card without a model yields an empty list, which the registry treats as no match.
        var model = cardNode.Model;
        if (model != null)
        {
            var type = model.GetType();
            candidates.Add(type.FullName);
            candidates.Add(type.Name);
        }

        return candidates;
    }

    private static void ApplyNamed(
        Node root,
        string pathOrName,
        Godot.Font font,
        HashSet<ulong> applied,
        ref int appliedCount)
    {
        var node = FindControlNode(root, pathOrName);
        if (node != null)
        {
            ApplyControl(node, font, applied, ref appliedCount);
        }
    }

    private static void ScanAndApplyKnownTextControls(
        Node root,
        Godot.Font font,
        HashSet<ulong> applied,
        ref int appliedCount,
        int depth)
    {
        if (depth > MaxScanDepth)
        {
            return;
        }

        foreach (var child in root.GetChildren())
        {
            if ((child is Label || child is RichTextLabel) && IsKnownCardTextControl(child))
            {
                ApplyControl((Control)child, font, applied, ref appliedCount);
            }

            ScanAndApplyKnownTextControls(child, font, applied, ref appliedCount, depth + 1);
        }
    }

    private static bool IsKnownCardTextControl(Node node)
    {
        var name = node.Name.ToString();
        return string.Equals(name, "TitleLabel", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, "DescriptionLabel", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, "TypeLabel", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, "Label", StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyControl(
        Control control,
        Godot.Font font,
        HashSet<ulong> applied,
        ref int appliedCount)
    {
        var instanceId = control.GetInstanceId();
        // HashSet.Add returns false for an id already seen, so each control is changed and counted
        // once per pass.
        if (!applied.Add(instanceId))
        {
            return;
        }

        if (control is RichTextLabel richTextLabel)
        {
            // All four slots get the same font, so bold and italic BBCode spans use it too.
            richTextLabel.AddThemeFontOverride("normal_font", font);
            richTextLabel.AddThemeFontOverride("bold_font", font);
            richTextLabel.AddThemeFontOverride("italics_font", font);
            richTextLabel.AddThemeFontOverride("bold_italics_font", font);
            control.SetMeta(AppliedMetaName, font.ResourcePath ?? string.Empty);
            appliedCount++;
            return;
        }

        if (control is Label label)
        {
            label.AddThemeFontOverride("font", font);
            control.SetMeta(AppliedMetaName, font.ResourcePath ?? string.Empty);
            appliedCount++;
        }
    }

    private static void ClearPreviouslyAppliedFonts(Node root)
    {
        ClearPreviouslyAppliedFonts(root, 0);
    }

    private static void ClearPreviouslyAppliedFonts(Node root, int depth)
    {
        // The card itself is depth zero here, so this reaches the same nine levels below it as the
        // apply scan.
        if (depth > MaxScanDepth + 1)
        {
            return;
        }

        // Only marked controls are touched, so font overrides set elsewhere on unmarked controls
        // survive.
        if (root is Control rootControl && rootControl.HasMeta(AppliedMetaName))
        {
            ClearFontOverride(rootControl);
            rootControl.RemoveMeta(AppliedMetaName);
        }

        foreach (var child in root.GetChildren())
        {
            ClearPreviouslyAppliedFonts(child, depth + 1);
        }
    }

    private static void ClearFontOverride(Control control)
    {
        if (control is RichTextLabel richTextLabel)
        {
            richTextLabel.RemoveThemeFontOverride("normal_font");
            richTextLabel.RemoveThemeFontOverride("bold_font");
            richTextLabel.RemoveThemeFontOverride("italics_font");
            richTextLabel.RemoveThemeFontOverride("bold_italics_font");
            return;
        }

        if (control is Label label)
        {
            label.RemoveThemeFontOverride("font");
        }
    }

    /// <summary>
    /// Tries pathOrName as a node path relative to root first, then falls back to a name search
    /// through descendants.
    /// </summary>
    private static Control FindControlNode(Node root, string pathOrName)
    {
        var node = root.GetNodeOrNull(pathOrName);
        if (node is Control control)
        {
            return control;
        }

        return FindNodeByName(root, pathOrName, MaxScanDepth) as Control;
    }

    /// <summary>
    /// Depth-first search in child order that returns the first node whose name matches, ignoring
    /// case. Depth counts the levels left, so 8 examines root plus eight levels below it.
    /// </summary>
    private static Node FindNodeByName(Node root, string name, int depth)
    {
        if (depth < 0)
        {
            return null;
        }

        if (string.Equals(root.Name.ToString(), name, StringComparison.OrdinalIgnoreCase))
        {
            return root;
        }

        foreach (var child in root.GetChildren())
        {
            var found = FindNodeByName(child, name, depth - 1);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The model type's full name, or its short name if that is null; the node name is used when
    /// there is no model.
    /// </summary>
    private static string ResolveRuntimeId(NCard cardNode)
    {
        var model = cardNode.Model;
        if (model == null)
        {
            return cardNode.Name.ToString();
        }

        var type = model.GetType();
        return type.FullName ?? type.Name;
    }
}
