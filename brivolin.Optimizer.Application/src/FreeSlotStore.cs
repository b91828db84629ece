/*
 * Persists small per-user settings under ApplicationPaths.Config as JSON and marker files: a
 * capped list of cached assignment ids, favorites, two completion flags and one ui-settings.json.
 * Readers return defaults instead of throwing when a file is missing or unparsable. The motion
 * toggles also live in static properties that LoadMotion fills, and SaveUi and SaveAmbient write
 * the whole settings file from them. Stored toggles are therefore overwritten with defaults unless
 * LoadMotion or SaveUi ran first.
 */
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

public static class FreeSlotStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string FreeSlotsFile => Path.Combine(ApplicationPaths.Config, "free-slots.json");
    private static string UiFile => Path.Combine(ApplicationPaths.Config, "ui-settings.json");

    /// <summary>
    /// A missing file, invalid JSON or a non-array root all yield an empty set, and duplicate ids
    /// in the file collapse into one.
    /// </summary>
    public static HashSet<string> LoadCachedAssignments()
    {
        ApplicationPaths.EnsureCreated();
        if (!File.Exists(FreeSlotsFile)) return [];
        try
        {
            var list = JsonSerializer.Deserialize<string[]>(File.ReadAllText(FreeSlotsFile), Json);
            return list is { Length: > 0 } ? [.. list] : [];
        }
        catch
        {
            return [];
        }
    }

    public static void SaveCachedAssignments(IEnumerable<string> ids)
    {
        ApplicationPaths.EnsureCreated();
        // Keeps the first ten ids in enumeration order: passing fifteen writes the first ten and
        // drops five, and a duplicate still counts toward the ten.
        var picked = ids.Take(10).ToArray();
        File.WriteAllText(FreeSlotsFile, JsonSerializer.Serialize(picked, Json));
    }

    public static bool AmbientEnabled()
    {
        ApplicationPaths.EnsureCreated();
        if (!File.Exists(UiFile)) return true;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(UiFile));
            // A missing "ambient" key means enabled; a non-boolean value throws into the catch,
            // which also answers true.
            return !doc.RootElement.TryGetProperty("ambient", out var el) || el.GetBoolean();
        }
        catch
        {
            return true;
        }
    }

    public static void SaveAmbient(bool enabled)
    {
        ApplicationPaths.EnsureCreated();
        // Only ambient comes from the argument; the email is re-read from disk, and every motion
        // value comes from the static properties rather than from the file.
        File.WriteAllText(UiFile, JsonSerializer.Serialize(new UiSettings(
            enabled,
            RuntimeReducedMotion,
            RememberedEmail(),
            MotionIntensity,
            PageTransitions,
            TextAnimations,
            CardAnimations,
            BackgroundEffects,
            AutoCleanRam), Json));
    }

    public static bool ReducedMotion()
    {
        ApplicationPaths.EnsureCreated();
        if (!File.Exists(UiFile)) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(UiFile));
            return doc.RootElement.TryGetProperty("reducedMotion", out var el) && el.GetBoolean();
        }
        catch
        {
            return false;
        }
    }

    public static string RememberedEmail()
    {
        if (!File.Exists(UiFile)) return string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(UiFile));
            return doc.RootElement.TryGetProperty("email", out var el) ? el.GetString() ?? "" : "";
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string MotionIntensity { get; set; } = "High";
    public static bool PageTransitions { get; set; } = true;
    public static bool TextAnimations { get; set; } = true;
    public static bool CardAnimations { get; set; } = true;
    public static bool BackgroundEffects { get; set; } = true;
    public static bool RuntimeReducedMotion { get; set; }
    public static bool AutoCleanRam { get; set; }

    public static void LoadMotion()
    {
        // Reduced motion is read by its own parse before the exists check. It therefore resets to
        // false when there is no file, while the other properties keep their values.
        RuntimeReducedMotion = ReducedMotion();
        if (!File.Exists(UiFile)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(UiFile));
            var root = doc.RootElement;
            // A missing key keeps the current intensity, but an explicit JSON null sets "Medium",
            // not the "High" default.
            if (root.TryGetProperty("intensity", out var item)) MotionIntensity = item.GetString() ?? "Medium";
            // If a key holds a non-boolean, GetBoolean throws and the catch keeps the properties
            // already assigned above it, while the later ones stay unchanged.
            PageTransitions = !root.TryGetProperty("page", out var page) || page.GetBoolean();
            TextAnimations = !root.TryGetProperty("text", out var text) || text.GetBoolean();
            CardAnimations = !root.TryGetProperty("cards", out var cards) || cards.GetBoolean();
            BackgroundEffects = !root.TryGetProperty("background", out var back) || back.GetBoolean();
            AutoCleanRam = root.TryGetProperty("autoCleanRam", out var cleanRam) && cleanRam.GetBoolean();
        }
        catch
        {
        }
    }

    public static HashSet<string> LoadFavorites()
    {
        var path = Path.Combine(ApplicationPaths.Config, "favorites.json");
        ApplicationPaths.EnsureCreated();
        if (!File.Exists(path)) return [];
        try
        {
            var list = JsonSerializer.Deserialize<string[]>(File.ReadAllText(path), Json);
            return list is { Length: > 0 } ? [.. list] : [];
        }
        catch
        {
            return [];
        }
    }

    public static void SaveFavorites(IEnumerable<string> ids)
    {
        ApplicationPaths.EnsureCreated();
        // Distinct drops duplicates in first-seen order; unlike cached assignments, the count is
        // not capped.
        File.WriteAllText(Path.Combine(ApplicationPaths.Config, "favorites.json"), JsonSerializer.Serialize(ids.Distinct().ToArray(), Json));
    }

    /// <summary>
    /// Only the marker file's existence is checked, so deleting it resets the flag.
    /// </summary>
    public static bool AdminTourDone() => File.Exists(Path.Combine(ApplicationPaths.Config, "admin-tour.done"));

    public static void MarkAdminTourDone()
    {
        ApplicationPaths.EnsureCreated();
        File.WriteAllText(Path.Combine(ApplicationPaths.Config, "admin-tour.done"), "1");
    }

    public static bool OnboardingDone() => File.Exists(Path.Combine(ApplicationPaths.Config, "onboarding.done"));

    public static void MarkOnboardingDone()
    {
        ApplicationPaths.EnsureCreated();
        File.WriteAllText(Path.Combine(ApplicationPaths.Config, "onboarding.done"), "1");
    }

    /// <summary>
    /// A null optional argument keeps the current static value, so passing only cards: false
    /// changes that toggle and writes the others as they are in memory.
    /// </summary>
    public static void SaveUi(bool ambient, bool reduced, string email, string? intensity = null, bool? page = null, bool? text = null, bool? cards = null, bool? background = null)
    {
        ApplicationPaths.EnsureCreated();
        RuntimeReducedMotion = reduced;
        if (intensity is not null) MotionIntensity = intensity;
        if (page is not null) PageTransitions = page.Value;
        if (text is not null) TextAnimations = text.Value;
        if (cards is not null) CardAnimations = cards.Value;
        if (background is not null) BackgroundEffects = background.Value;
        File.WriteAllText(UiFile, JsonSerializer.Serialize(new UiSettings(ambient, reduced, email ?? "", MotionIntensity, PageTransitions, TextAnimations, CardAnimations, BackgroundEffects, AutoCleanRam), Json));
    }

    /// <summary>
    /// With no naming policy set, these parameter names become the JSON keys verbatim, which
    /// matches the keys the readers look up, such as "reducedMotion" and "autoCleanRam".
    /// </summary>
    private sealed record UiSettings(bool ambient, bool reducedMotion, string email, string intensity, bool page, bool text, bool cards, bool background, bool autoCleanRam = false);
}
