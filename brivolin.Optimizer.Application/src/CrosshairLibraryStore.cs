/*
 * Holds the data shapes for the managed crosshair library, plus a static store that keeps
 * crosshair settings, the custom-image index and the library list as JSON files under
 * ApplicationPaths.Crosshairs. Each loader catches any exception and falls back to a default
 * object or an empty list, while the savers create the folder, overwrite the file and let
 * exceptions escape. LoadSettings also clamps and repairs what it reads, using CrosshairCatalog's
 * color parser. Cached preview and asset images are named by item id and version, so a different
 * version maps to a different file.
 */
using System.Net.Http.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

/// <summary>One row of the managed image library.</summary>
public sealed class CrosshairLibraryItem
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsFree { get; set; }
    public bool RequiresPremium { get; set; }
    public int Version { get; set; }
    public string PreviewUrl { get; set; } = "";
    public int SortOrder { get; set; }
}

public sealed class CrosshairLibraryResponse
{
    /// <summary>
    /// Starts as an empty list, so a JSON body with no Items property still deserializes to a
    /// usable, empty collection.
    /// </summary>
    public List<CrosshairLibraryItem> Items { get; set; } = new();
}

public sealed class AdminCrosshairItem
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsFree { get; set; }
    public bool RequiresPremium { get; set; }
    public bool Enabled { get; set; }
    public int Version { get; set; }
    public int SortOrder { get; set; }
    public bool HasPreview { get; set; }
    public bool HasAsset { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class AdminCrosshairList
{
    public List<AdminCrosshairItem> Items { get; set; } = new();
}

/// <summary>Local persistence for crosshair settings, user PNGs, and managed-library caches.</summary>
public static class CrosshairLocalStore
{
    /// <summary>5 MB size cap for user PNGs.</summary>
    public const long MaxBytes = 5L * 1024 * 1024;
    public const int MaxDimension = 2048;

    /// <summary>
    /// Every path is built from ApplicationPaths.Crosshairs and recomputed on each access.
    /// </summary>
    public static string SettingsPath => Path.Combine(ApplicationPaths.Crosshairs, "settings.json");
    public static string CustomIndexPath => Path.Combine(ApplicationPaths.Crosshairs, "custom.json");
    public static string LibraryCachePath => Path.Combine(ApplicationPaths.Crosshairs, "library.json");
    public static string CustomDir => Path.Combine(ApplicationPaths.Crosshairs, "custom");
    public static string CacheDir => Path.Combine(ApplicationPaths.Crosshairs, "cache");

    /// <summary>
    /// Case-insensitive names let files written with any property casing load, and WriteIndented
    /// false writes single-line JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Any exception, including unreadable or malformed JSON, returns a fresh default
    /// CrosshairSettings, never a partially read one.
    /// </summary>
    public static CrosshairSettings LoadSettings()
    {
        try
        {
            ApplicationPaths.EnsureCreated();
            if (!File.Exists(SettingsPath)) return new CrosshairSettings();
            var parsed = System.Text.Json.JsonSerializer.Deserialize<CrosshairSettings>(File.ReadAllText(SettingsPath), Json);
            // A file holding the JSON literal null is treated like a missing file.
            if (parsed is null) return new CrosshairSettings();
            // Math.Clamp pulls values to the range bounds, so a saved Size of 150 loads as 100 and
            // a Gap of -3 loads as 0.
            parsed.Size = Math.Clamp(parsed.Size, 1, 100);
            parsed.Opacity = Math.Clamp(parsed.Opacity, 0, 100);
            parsed.Thickness = Math.Clamp(parsed.Thickness, 1, 20);
            parsed.Gap = Math.Clamp(parsed.Gap, 0, 50);
            parsed.Length = Math.Clamp(parsed.Length, 1, 100);
            parsed.OutlineThickness = Math.Clamp(parsed.OutlineThickness, 1, 10);
            parsed.DotSize = Math.Clamp(parsed.DotSize, 1, 20);
            parsed.Rotation = Math.Clamp(parsed.Rotation, 0, 360);
            parsed.OffsetX = Math.Clamp(parsed.OffsetX, -400, 400);
            parsed.OffsetY = Math.Clamp(parsed.OffsetY, -400, 400);
            if (string.IsNullOrWhiteSpace(parsed.SelectedId)) parsed.SelectedId = "classic-dot";
            if (string.IsNullOrWhiteSpace(parsed.Hotkey)) parsed.Hotkey = "F8";
            // A color that TryParseColor rejects, such as "#FFF" or a null from the file, is
            // replaced with the catalog default.
            if (string.IsNullOrWhiteSpace(parsed.Color) || !CrosshairCatalog.TryParseColor(parsed.Color, out _, out _, out _)) parsed.Color = CrosshairCatalog.DefaultColor;
            return parsed;
        }
        catch { return new CrosshairSettings(); }
    }

    /// <summary>
    /// Writes without clamping, so values are checked only when LoadSettings reads them back.
    /// </summary>
    public static void SaveSettings(CrosshairSettings settings)
    {
        ApplicationPaths.EnsureCreated();
        Directory.CreateDirectory(ApplicationPaths.Crosshairs);
        File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(settings, Json));
    }

    public static IReadOnlyList<CustomCrosshairRecord> LoadCustom()
    {
        try
        {
            // A missing file means no custom images, a JSON null becomes an empty list, and any
            // read or parse failure returns an empty array.
            if (!File.Exists(CustomIndexPath)) return Array.Empty<CustomCrosshairRecord>();
            return System.Text.Json.JsonSerializer.Deserialize<List<CustomCrosshairRecord>>(File.ReadAllText(CustomIndexPath), Json)
                   ?? new List<CustomCrosshairRecord>();
        }
        catch { return Array.Empty<CustomCrosshairRecord>(); }
    }

    public static void SaveCustom(IReadOnlyList<CustomCrosshairRecord> items)
    {
        Directory.CreateDirectory(ApplicationPaths.Crosshairs);
        File.WriteAllText(CustomIndexPath, System.Text.Json.JsonSerializer.Serialize(items, Json));
    }

    /// <summary>
    /// The file name is the record Id in "N" format (32 hex digits, no hyphens) plus the extension
    /// of the original FileName, so the path depends only on Id and extension, not on Name.
    /// </summary>
    public static string CustomFile(CustomCrosshairRecord item) => Path.Combine(CustomDir, $"{item.Id:N}{Path.GetExtension(item.FileName)}");

    // ----- managed library cache -----

    public static void CacheLibrary(IReadOnlyList<CrosshairLibraryItem> items)
    {
        Directory.CreateDirectory(ApplicationPaths.Crosshairs);
        // Wraps the list in CrosshairLibraryResponse, so the cache file has the shape that
        // LoadLibraryCache reads back.
        File.WriteAllText(LibraryCachePath, System.Text.Json.JsonSerializer.Serialize(new CrosshairLibraryResponse { Items = items.ToList() }, Json));
    }

    public static IReadOnlyList<CrosshairLibraryItem> LoadLibraryCache()
    {
        try
        {
            if (!File.Exists(LibraryCachePath)) return Array.Empty<CrosshairLibraryItem>();
            // A null document and a null Items both end up as an empty list.
            return System.Text.Json.JsonSerializer.Deserialize<CrosshairLibraryResponse>(File.ReadAllText(LibraryCachePath), Json)?.Items
                   ?? new List<CrosshairLibraryItem>();
        }
        catch { return Array.Empty<CrosshairLibraryItem>(); }
    }

    /// <summary>Versioned on-disk cache path for a preview image (versioning invalidates stale files).</summary>
    public static string CachedPreviewPath(Guid id, int version) => Path.Combine(CacheDir, $"{id:N}-p{version}.png");
    /// <summary>
    /// Preview and asset files for the same id and version differ only by the "-p" or "-a" tag, so
    /// version 3 of an item gives "&lt;id&gt;-p3.png" and "&lt;id&gt;-a3.png".
    /// </summary>
    public static string CachedAssetPath(Guid id, int version) => Path.Combine(CacheDir, $"{id:N}-a{version}.png");
}
