// Stand-in for the Godot engine's C# API (GodotSharp): res:// files, resource loading, images and
// fonts in plain managed code. Images are recognised by their signatures, not decoded to pixels.
namespace Godot;

public enum Error
{
    Ok = 0,
    Failed = 1,
    FileNotFound = 7,
    FileCorrupt = 16,
}

public class Resource : GodotObject
{
    public string ResourcePath { get; set; } = string.Empty;
}

public class Texture2D : Resource
{
}

public class ImageTexture : Texture2D
{
    /// <summary>
    /// Returns null for an image that holds no decoded data.
    /// </summary>
    public static ImageTexture? CreateFromImage(Image image) => image.Data == null ? null : new ImageTexture();
}

/// <summary>
/// Holds the bytes of an image once a loader has recognised their format.
/// </summary>
public class Image : Resource
{
    internal byte[]? Data { get; private set; }

    public Error LoadPngFromBuffer(byte[] buffer) => Accept(buffer, HasAt(buffer, 0, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]));

    public Error LoadJpgFromBuffer(byte[] buffer) => Accept(buffer, HasAt(buffer, 0, [0xFF, 0xD8, 0xFF]));

    public Error LoadWebpFromBuffer(byte[] buffer) => Accept(buffer, HasAt(buffer, 0, "RIFF"u8) && HasAt(buffer, 8, "WEBP"u8));

    public Error LoadBmpFromBuffer(byte[] buffer) => Accept(buffer, HasAt(buffer, 0, "BM"u8));

    private static bool HasAt(byte[] buffer, int offset, ReadOnlySpan<byte> signature) =>
        buffer.Length >= offset + signature.Length && buffer.AsSpan(offset, signature.Length).SequenceEqual(signature);

    private Error Accept(byte[] buffer, bool recognised)
    {
        if (!recognised)
        {
            return Error.FileCorrupt;
        }

        Data = buffer;
        return Error.Ok;
    }
}

public class Font : Resource
{
}

public class FontFile : Font
{
    public bool AllowSystemFallback { get; set; }

    public bool MultichannelSignedDistanceField { get; set; }

    public Error LoadDynamicFont(string path) =>
        File.Exists(ProjectSettings.GlobalizePath(path)) ? Error.Ok : Error.FileNotFound;
}

public static class ProjectSettings
{
    /// <summary>
    /// The folder that res:// paths resolve against. The host sets it to the mod's folder before it
    /// starts the mod.
    /// </summary>
    public static string ResourceRoot { get; set; } = Directory.GetCurrentDirectory();

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal) ? Path.Combine(ResourceRoot, path["res://".Length..]) : path;
}

public static class FileAccess
{
    /// <summary>
    /// Returns the file's text, or an empty string when there is no such file.
    /// </summary>
    public static string GetFileAsString(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
    }
}

public static class ResourceLoader
{
    private static readonly Dictionary<string, Resource> Loaded = new();

    /// <summary>
    /// Loads a texture or a font file that exists at the path, one instance per path, else null.
    /// </summary>
    public static T? Load<T>(string path) where T : class
    {
        if (!Loaded.TryGetValue(path, out var resource))
        {
            if (!File.Exists(ProjectSettings.GlobalizePath(path)))
            {
                return null;
            }

            resource = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" => new Texture2D(),
                ".ttf" or ".otf" or ".woff" or ".woff2" => new FontFile(),
                _ => null,
            };
            if (resource == null)
            {
                return null;
            }

            resource.ResourcePath = path;
            Loaded[path] = resource;
        }

        return resource as T;
    }
}

public static class GD
{
    public static T? Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);

    public static void Print(string what) => Console.WriteLine(what);

    public static void PushWarning(string message) => Console.Error.WriteLine(message);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute(string path) : Attribute
{
    public string Path { get; } = path;
}
