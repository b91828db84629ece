/*
 * Plain data types for the color feature: what each adjustment supports on a display, the
 * adjustment values, named profiles holding them, and the outcome of an apply.
 */
namespace brivolin.Optimizer.Windows;

/// <summary>
/// Every capability starts Unavailable, so a reader that sets nothing reports no support.
/// </summary>
public sealed class ColorCapabilities
{
    public SettingCapability GammaRamp { get; init; } = SettingCapability.Unavailable;
    public SettingCapability Brightness { get; init; } = SettingCapability.Unavailable;
    public SettingCapability Contrast { get; init; } = SettingCapability.Unavailable;
    public SettingCapability Saturation { get; init; } = SettingCapability.Unavailable;
    public SettingCapability Gamma { get; init; } = SettingCapability.Unavailable;
    public SettingCapability Temperature { get; init; } = SettingCapability.Unavailable;
    public SettingCapability Rgb { get; init; } = SettingCapability.Unavailable;
    public SettingCapability DigitalVibrance { get; init; } = SettingCapability.Unavailable;
    public SettingCapability DdcBrightness { get; init; } = SettingCapability.Unavailable;
    public SettingCapability DdcContrast { get; init; } = SettingCapability.Unavailable;
    public bool LivePreview { get; init; }
    public string Message { get; init; } = "";
}

public sealed class ColorValues
{
    /// <summary>
    /// Integer settings default to 50 and gamma to 1.0; no setter here checks a range.
    /// </summary>
    public int Brightness { get; set; } = 50;
    public int Contrast { get; set; } = 50;
    public int Saturation { get; set; } = 50;
    public double Gamma { get; set; } = 1.0;
    public int Temperature { get; set; } = 50;
    public int Red { get; set; } = 50;
    public int Green { get; set; } = 50;
    public int Blue { get; set; } = 50;
    public int DigitalVibrance { get; set; } = 50;
    /// <summary>
    /// The vibrance bounds default to 0, 50 and 100 but are plain settable values, so
    /// DigitalVibrance is not checked against them here.
    /// </summary>
    public int VibranceMin { get; set; }
    public int VibranceDefault { get; set; } = 50;
    public int VibranceMax { get; set; } = 100;
}

public sealed class ColorProfile
{
    /// <summary>
    /// A fresh Id is made for each instance; deserialization replaces it with the stored one when
    /// present.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Custom";
    public ColorValues Values { get; set; } = new();
    public bool BuiltIn { get; set; }
}

public sealed class ColorApplyResult
{
    public bool Succeeded { get; init; }
    public bool Verified { get; init; }
    public string Message { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
}
