/*
 * Defines the built-in crosshair styles and the small parsers that the overlay settings depend on.
 * A private factory, Entry, fills each style with defaults, so each catalog row only states what
 * differs. All holds the finished list, Find looks a style up by id ignoring case, and Default
 * returns a clone of the first style. TryParseHotkey turns a hotkey label into Win32 modifier
 * flags and a virtual-key code, and TryParseColor and ToHex convert between "#RRGGBB" strings and
 * byte components. CrosshairSettings and CustomCrosshairRecord are the plain data shapes that
 * CrosshairLocalStore serializes to disk.
 */
namespace brivolin.Optimizer.Application;

/// <summary>
/// The 30 built-in crosshair styles.
/// </summary>
public static class CrosshairCatalog
{
    /// <summary>
    /// Count and FreeCount are plain constants, and nothing derives them from All, so they must be
    /// edited by hand when rows are added or a premium flag changes. Today All has 30 rows, and
    /// only the first 2 pass premium as false.
    /// </summary>
    public const int Count = 30;
    public const int FreeCount = 2;

    /// <summary>
    /// Also the color Entry falls back to when a style passes no color, and the first entry of
    /// ColorPresets.
    /// </summary>
    public static readonly string DefaultColor = "#3B82F6";

    /// <summary>
    /// Every entry has the six-digit "#RRGGBB" form that TryParseColor accepts, and the first is
    /// the same value as DefaultColor.
    /// </summary>
    public static IReadOnlyList<string> ColorPresets { get; } =
        ["#3B82F6", "#FFFFFF", "#22D3EE", "#4ADE80", "#F87171", "#FBBF24", "#E879F9", "#FB923C"];

    /// <summary>
    /// Every label here is one that TryParseHotkey resolves to a nonzero key: F6 to F10, Ctrl+F8
    /// and Ctrl+Shift+C.
    /// </summary>
    public static IReadOnlyList<string> HotkeyChoices { get; } =
        ["F8", "F7", "F9", "F10", "F6", "Ctrl+F8", "Ctrl+Shift+C"];

    /// <summary>
    /// Builds one style from named arguments, so each row in All lists only what it changes.
    /// Unlisted shape flags stay false, and size, thickness, gap and length fall back to 50, 2, 4
    /// and 12. Opacity is fixed at 100, and a null color becomes DefaultColor, so the
    /// "tactical-plus" row, which passes no color, gets "#3B82F6". The fourth argument sets
    /// IsPremium, which is how the first two rows end up free.
    /// </summary>
    private static CrosshairStyle Entry(string id, string name, string category, bool premium, string description,
        bool plus = false, bool diagonals = false, bool circle = false, bool diamond = false,
        bool chevron = false, bool endCaps = false, bool outerDots = false, bool centerDot = false,
        int size = 50, int thickness = 2, int gap = 4, int length = 12,
        int dot = 4, int radius = 12, bool outline = false, int outlineT = 1,
        double rotation = 0, bool dynamic = false, string? color = null) => new()
    {
        Id = id, Name = name, Category = category, Description = description, IsPremium = premium,
        Plus = plus, Diagonals = diagonals, Circle = circle, Diamond = diamond, Chevron = chevron,
        EndCaps = endCaps, OuterDots = outerDots, CenterDot = centerDot,
        Size = size, Thickness = thickness, Gap = gap, Length = length, Opacity = 100,
        Color = color ?? DefaultColor, Outline = outline, OutlineThickness = outlineT,
        DotSize = dot, CircleRadius = radius, Rotation = rotation, Dynamic = dynamic,
    };

    /// <summary>First 2 are free; the remaining 28 are premium.</summary>
    public static IReadOnlyList<CrosshairStyle> All { get; } =
    [
        Entry("classic-dot",     "Classic Dot",     "Classic",    false, "Simple center dot with a thin outline.",   dot: 6, radius: 12, plus: false, outline: true, outlineT: 1, color: "#FFFFFF", size: 42, gap: 0, length: 0, thickness: 2, centerDot: true),
        Entry("classic-plus",    "Classic Plus",    "Classic",    false, "Standard plus with a small gap.",          plus: true, gap: 3, dot: 4, outline: true, outlineT: 1, length: 12, size: 48, thickness: 2, color: "#FFFFFF"),

        Entry("tactical-plus",   "Tactical Plus",   "Tactical",   true,  "Longer arms and a wider gap.",             plus: true, gap: 6, length: 18, size: 56, outline: true),
        Entry("precision",       "Precision",       "Tactical",   true,  "Thin plus with a center dot.",             plus: true, gap: 4, length: 10, thickness: 1, centerDot: true, dot: 3, outline: true, size: 44),

        Entry("minimal-dot",     "Minimal Dot",     "Minimal",    true,  "Smallest visible center mark.",            centerDot: true, dot: 3, gap: 0, length: 0, size: 28, thickness: 1, color: "#FFFFFF"),
        Entry("competitive",     "Competitive",     "Competitive", true,  "Short cyan plus for close range.",        plus: true, gap: 2, length: 8, thickness: 2, size: 40, color: "#22D3EE"),

        Entry("pro-plus",        "Pro Plus",        "Competitive", true,  "Balanced plus with a stronger outline.",  plus: true, gap: 5, length: 14, thickness: 2, outline: true, outlineT: 2, size: 52),
        Entry("sharp-plus",      "Sharp Plus",      "Minimal",     true,  "Hairline plus, almost no gap.",            plus: true, gap: 1, length: 16, thickness: 1, color: "#FFFFFF", outline: false, size: 50),

        Entry("hollow",          "Hollow",          "Tactical",    true,  "Open ring with no inner mark.",            circle: true, radius: 11, thickness: 2, gap: 0, length: 0, dot: 4, outline: true, size: 54),
        Entry("hollow-plus",     "Hollow Plus",     "Tactical",    true,  "Ring with a plus inside.",                 plus: true, circle: true, radius: 14, gap: 4, thickness: 2, length: 8, dot: 4, outline: true, size: 58),

        Entry("micro",           "Micro",           "Minimal",     true,  "Very short plus.",                         plus: true, gap: 2, length: 5, thickness: 1, size: 32, outline: false),
        Entry("micro-plus",      "Micro Plus",      "Minimal",     true,  "Micro plus with a center dot.",             plus: true, gap: 2, length: 6, thickness: 1, dot: 2, centerDot: true, outline: true, size: 34),

        Entry("cross-dot",       "Cross Dot",       "Tactical",    true,  "Diagonal cross with a center dot.",        diagonals: true, dot: 3, gap: 3, length: 12, thickness: 2, centerDot: true, size: 52),
        Entry("center-dot",      "Center Dot",      "Classic",     true,  "Wide gap plus with a larger center.",      plus: true, centerDot: true, dot: 7, gap: 10, length: 12, size: 60, outline: true),

        Entry("extended-plus",   "Extended Plus",   "Tactical",    true,  "Long arms for tracking.",                  plus: true, length: 28, gap: 4, thickness: 2, size: 70, outline: true),
        Entry("compact",         "Compact",         "Minimal",     true,  "Thick plus with no gap.",                  plus: true, gap: 0, length: 8, thickness: 3, color: "#FFFFFF", size: 38),

        Entry("wide-plus",       "Wide Plus",       "Competitive", true,  "Large inner gap.",                         plus: true, gap: 12, length: 14, thickness: 2, size: 62),
        Entry("thin-plus",       "Thin Plus",       "Minimal",     true,  "Long thin arms.",                          plus: true, gap: 6, length: 20, thickness: 1, color: "#E5E7EB", size: 58),

        Entry("heavy-plus",      "Heavy Plus",      "Tactical",    true,  "Thick outlined plus.",                     plus: true, gap: 3, length: 12, thickness: 4, outline: true, outlineT: 2, color: "#FFFFFF", size: 54),
        Entry("sniper",          "Sniper",          "Precision",   true,  "Large ring and a fine center dot.",        circle: true, radius: 18, dot: 3, centerDot: true, gap: 0, length: 0, outline: true, size: 72),

        Entry("precision-dot",   "Precision Dot",   "Precision",   true,  "Tiny plus far from a small dot.",          plus: true, gap: 8, length: 7, thickness: 1, centerDot: true, dot: 2, size: 46),
        Entry("four-line",       "Four Line",       "Competitive", true,  "Four separated lines, no center.",         plus: true, gap: 8, length: 10, thickness: 2, color: "#FFFFFF", size: 55),

        Entry("four-line-dot",   "Four Line Dot",   "Competitive", true,  "Four lines plus a center dot.",            plus: true, gap: 8, length: 10, thickness: 2, centerDot: true, outline: true, size: 55),
        Entry("dynamic",         "Dynamic",         "Advanced",    true,  "Plus rotated 45 degrees.",                  plus: true, rotation: 45, gap: 4, length: 13, dynamic: true, thickness: 2, outline: true),

        Entry("advanced-plus",   "Advanced Plus",   "Advanced",    true,  "Plus, ring, and outline.",                  plus: true, circle: true, gap: 5, length: 11, radius: 16, outline: true, outlineT: 2, size: 64),
        Entry("elite",           "Elite",           "Advanced",    true,  "Diamond frame with a center dot.",         diamond: true, centerDot: true, dot: 3, gap: 0, length: 14, outline: true, size: 58),

        Entry("elite-dot",       "Elite Dot",       "Advanced",    true,  "Larger diamond and a bigger center.",       diamond: true, centerDot: true, dot: 6, gap: 0, length: 16, radius: 15, outline: true, color: "#22D3EE", size: 66),
        Entry("master",          "Master",          "Signature",   true,  "Chevron with a small plus.",               chevron: true, plus: true, gap: 3, length: 8, thickness: 2, outline: true, size: 60),

        Entry("master-plus",     "Master Plus",     "Signature",   true,  "Plus with end caps.",                      plus: true, endCaps: true, gap: 4, length: 14, thickness: 2, outline: true, size: 58),
        Entry("brivolin-signature", "Brivolin Signature", "Signature",   true,  "Ring, plus, and outer ticks in brivolin blue.", plus: true, circle: true, outerDots: true, centerDot: true, gap: 5, length: 10, radius: 17, dot: 3, outline: true, size: 68),
    ];

    /// <summary>
    /// Compares ids with OrdinalIgnoreCase, so "Classic-Dot" finds "classic-dot". An unknown id
    /// returns null instead of throwing, so callers need their own fallback.
    /// </summary>
    public static CrosshairStyle? Find(string id) => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns Clone() of All[0], the "classic-dot" style, which is also CrosshairSettings' default
    /// SelectedId.
    /// </summary>
    public static CrosshairStyle Default() => All[0].Clone();

    /// <summary>Parses a system hotkey string such as "F8" or "Ctrl+Shift+C" into modifiers + virtual key.</summary>
    public static bool TryParseHotkey(string value, out uint modifiers, out uint vk)
    {
        // Every returned modifier set keeps this bit, including when parsing fails.
        modifiers = 0x4000; // MOD_NOREPEAT
        // The switch below always replaces this value, so an unrecognized key leaves vk at 0, not
        // at F8's code.
        vk = 0x77;
        // A null value is treated as "F8", and surrounding whitespace is removed before the
        // modifier checks.
        var raw = (value ?? "F8").Trim();
        // Modifiers are found by a case-insensitive substring match anywhere in the string. For
        // example, "ctrl+shift+c" yields 0x4000 | 0x2 | 0x4 = 0x4006.
        if (raw.Contains("Ctrl", StringComparison.OrdinalIgnoreCase)) modifiers |= 0x2;     // MOD_CONTROL
        if (raw.Contains("Shift", StringComparison.OrdinalIgnoreCase)) modifiers |= 0x4;    // MOD_SHIFT
        if (raw.Contains("Alt", StringComparison.OrdinalIgnoreCase)) modifiers |= 0x1;      // MOD_ALT
        // The key is whatever follows the last '+', uppercased, so "Ctrl+Shift+C" yields "C" and a
        // bare " f9 " yields "F9".
        var key = raw.Split('+').Last().Trim().ToUpperInvariant();
        // Only F6 to F10 and C are recognized, mapped to their Windows virtual-key codes. Anything
        // else, such as "F11", "Alt+X" or "F8+Ctrl", maps to 0.
        vk = key switch
        {
            "F6" => 0x75,
            "F7" => 0x76,
            "F8" => 0x77,
            "F9" => 0x78,
            "F10" => 0x79,
            "C" => 0x43,
            _ => 0,
        };
        // False means the key was not recognized, yet modifiers may still hold the flags found
        // above, so callers should check the return before using either output.
        return vk != 0;
    }

    /// <summary>
    /// Accepts exactly six hex digits with an optional leading '#', so "#FFF" or an eight-digit
    /// value with alpha returns false. The three pairs are parsed in order through short-circuit
    /// &amp;&amp;, so "#22D3EE" gives r=34, g=211, b=238.
    /// </summary>
    public static bool TryParseColor(string hex, out byte r, out byte g, out byte b)
    {
        // These start values are the components of DefaultColor (#3B82F6), and they survive only a
        // null, empty or wrong-length input. Once pair parsing starts, a failed byte.TryParse
        // writes 0 to its output, so the outputs are meaningful only when the method returns true.
        r = 59;
        g = 130;
        b = 246;
        // Null becomes empty, which then fails the length check.
        var value = (hex ?? "").Trim();
        if (value.StartsWith('#')) value = value[1..];
        if (value.Length != 6) return false;
        return byte.TryParse(value[..2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out r)
            && byte.TryParse(value.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out g)
            && byte.TryParse(value.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b);
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits, the inverse of TryParseColor: ToHex(59, 130,
    /// 246) is "#3B82F6".
    /// </summary>
    public static string ToHex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";
}

/// <summary>Persisted overlay configuration.</summary>
public sealed class CrosshairSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// The default matches the first catalog style, and LoadSettings restores it when a saved file
    /// leaves this blank.
    /// </summary>
    public string SelectedId { get; set; } = "classic-dot";
    /// <summary>
    /// LoadSettings clamps the numeric fields on read (Size 1 to 100, Opacity 0 to 100, Thickness 1
    /// to 20, and so on), so out-of-range saved values move to the nearest bound instead of being
    /// rejected.
    /// </summary>
    public int Size { get; set; } = 50;
    public int Opacity { get; set; } = 100;
    public int Thickness { get; set; } = 2;
    public int Gap { get; set; } = 4;
    public int Length { get; set; } = 12;
    public bool Outline { get; set; }
    public int OutlineThickness { get; set; } = 1;
    public bool CenterDot { get; set; } = true;
    public int DotSize { get; set; } = 4;
    /// <summary>
    /// Degrees, as in the catalog's 45-degree "dynamic" style; LoadSettings clamps it to 0 to 360.
    /// </summary>
    public double Rotation { get; set; }
    /// <summary>
    /// Same value as CrosshairCatalog.DefaultColor, and LoadSettings puts that default back when
    /// the saved color is blank or fails TryParseColor.
    /// </summary>
    public string Color { get; set; } = "#3B82F6";
    /// <summary>
    /// Clamped to -400 to 400 on load, as is OffsetY.
    /// </summary>
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public string MonitorDeviceName { get; set; } = "";
    public bool HotkeyEnabled { get; set; } = true;
    /// <summary>
    /// Read by TryParseHotkey. LoadSettings restores "F8" only when this is blank, so an
    /// unrecognized label such as "F12" is kept as it is.
    /// </summary>
    public string Hotkey { get; set; } = "F8";
}

/// <summary>A user-saved crosshair image, stored locally in the crosshairs custom folder.</summary>
public sealed class CustomCrosshairRecord
{
    /// <summary>
    /// Each construction gets a fresh Guid, and deserialization overwrites it with the stored Id.
    /// CustomFile names the image file after this value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "My Crosshair";
    /// <summary>
    /// Only its extension is used to build the stored path, so "crosshair.png" contributes ".png".
    /// </summary>
    public string FileName { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
