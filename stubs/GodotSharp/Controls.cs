// Stand-in for the Godot engine's C# API (GodotSharp): controls keep their state in managed code;
// nothing is drawn.
namespace Godot;

public readonly record struct Color(float R, float G, float B, float A = 1f)
{
    public override string ToString() => $"({R}, {G}, {B}, {A})";
}

/// <summary>
/// A UI node with visibility, a colour tint and theme font overrides by slot name.
/// </summary>
public class Control : Node
{
    private readonly Dictionary<string, Font> _fontOverrides = new();

    public bool Visible { get; set; } = true;

    public Color Modulate { get; set; } = new(1f, 1f, 1f);

    public void AddThemeFontOverride(string name, Font font) => _fontOverrides[name] = font;

    public void RemoveThemeFontOverride(string name) => _fontOverrides.Remove(name);

    /// <summary>
    /// Returns the font override in the slot, or null when there is none.
    /// </summary>
    public Font? GetThemeFont(string name) => _fontOverrides.GetValueOrDefault(name);
}

public class Label : Control
{
    public string Text { get; set; } = string.Empty;
}

public class RichTextLabel : Control
{
    public string Text { get; set; } = string.Empty;
}

public class TextureRect : Control
{
    public enum StretchModeEnum
    {
        Scale = 0,
        Tile = 1,
        Keep = 2,
        KeepCentered = 3,
        KeepAspect = 4,
        KeepAspectCentered = 5,
        KeepAspectCovered = 6,
    }

    public Texture2D? Texture { get; set; }

    public StretchModeEnum StretchMode { get; set; }
}
