using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

/// <summary>
/// One card of the crosshair library: a built-in preset (Key = preset id) or a local custom image
/// (Key = "custom:" + Id in "N" form).
/// </summary>
public sealed partial class CrosshairCard : ObservableObject
{
    public string Key { get; init; } = "";
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string Description { get; init; } = "";
    public bool IsFree { get; init; }
    public bool RequiresPremium { get; init; }
    public bool IsCustom { get; init; }
    public string LocalPath { get; init; } = "";
    public CrosshairStyle? Preset { get; init; }

    [ObservableProperty]
    private bool locked;

    [ObservableProperty]
    private bool selected;

    [ObservableProperty]
    private ImageSource? preview;
}
