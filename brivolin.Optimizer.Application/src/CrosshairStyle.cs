/*
 * Describes a crosshair through its shape flags and its numeric and colour drawing settings.
 * Identity and most shape flags are init-only and are fixed once the object is built. CenterDot
 * and the appearance values stay settable. Two fingerprint strings give stable keys for comparing
 * styles, and Clone copies every property into a new instance.
 */
namespace brivolin.Optimizer.Application;

public sealed class CrosshairStyle
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "Classic";
    public string Description { get; init; } = "";
    public bool IsPremium { get; init; }

    public bool Plus { get; init; }
    public bool Diagonals { get; init; }
    public bool Circle { get; init; }
    public bool Diamond { get; init; }
    public bool Chevron { get; init; }
    public bool EndCaps { get; init; }
    public bool OuterDots { get; init; }
    /// <summary>
    /// Unlike the other shape flags, this one can be changed after the style is created.
    /// </summary>
    public bool CenterDot { get; set; }

    public int Size { get; set; } = 50;
    public int Thickness { get; set; } = 2;
    public int Gap { get; set; } = 4;
    public int Length { get; set; } = 12;
    public int Opacity { get; set; } = 100;
    public string Color { get; set; } = "#3B82F6";
    public bool Outline { get; set; }
    public int OutlineThickness { get; set; } = 1;
    public int DotSize { get; set; } = 4;
    public int CircleRadius { get; set; } = 12;
    public double Rotation { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public bool Dynamic { get; init; }

    /// <summary>
    /// Both are derived only from IsPremium, so the two can never disagree.
    /// </summary>
    public bool RequiresPremium => IsPremium;
    public bool IsFree => !IsPremium;
    /// <summary>
    /// Leaves out identity, Opacity, Color and the offsets, so styles that differ only in colour
    /// share a value. Rotation is rounded to a whole number: 44.6 and 45.4 both give "45". Flags
    /// appear as "True" or "False".
    /// </summary>
    public string GeometryFingerprint =>
        $"{Plus}|{Diagonals}|{Circle}|{Diamond}|{Chevron}|{EndCaps}|{OuterDots}|{CenterDot}|{Dynamic}|{Size}|{Thickness}|{Gap}|{Length}|{DotSize}|{CircleRadius}|{Outline}|{OutlineThickness}|{Rotation:0}";
    /// <summary>
    /// Puts Id in front, so two styles with the same geometry but different Ids still differ.
    /// </summary>
    public string Fingerprint => Id + "|" + GeometryFingerprint;

    /// <summary>
    /// An object initializer is needed because most shape and identity properties are init-only.
    /// Any property added later must be copied here too, or clones will lose it.
    /// </summary>
    public CrosshairStyle Clone() => new()
    {
        Id = Id, Name = Name, Category = Category, Description = Description, IsPremium = IsPremium,
        Plus = Plus, Diagonals = Diagonals, Circle = Circle, Diamond = Diamond, Chevron = Chevron, EndCaps = EndCaps, OuterDots = OuterDots, CenterDot = CenterDot,
        Size = Size, Thickness = Thickness, Gap = Gap, Length = Length, Opacity = Opacity, Color = Color,
        Outline = Outline, OutlineThickness = OutlineThickness, DotSize = DotSize, CircleRadius = CircleRadius,
        Rotation = Rotation, OffsetX = OffsetX, OffsetY = OffsetY, Dynamic = Dynamic
    };
}
