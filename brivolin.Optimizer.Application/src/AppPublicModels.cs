/*
 * Data classes that describe the configuration of the application shell: branding, text content,
 * feature flags, maintenance state, UI hints and a version gate. Their defaults let an empty or
 * partial payload still produce a working shell, with maintenance off and UI hints switched on.
 */
using System.Text.Json.Serialization;

namespace brivolin.Optimizer.Application;

public sealed class AppShellDto
{
    public AppBrandingDto Branding { get; set; } = new();
    /// <summary>
    /// These dictionaries match keys ignoring case, so "Title" and "title" refer to one entry. This
    /// holds for the instances created here.
    /// </summary>
    public Dictionary<string, string> Content { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, bool> FeatureFlags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public AppMaintenanceDto Maintenance { get; set; } = new();
    public AppUiHintsDto Ui { get; set; } = new();
    /// <summary>
    /// Serialized under the JSON name "version" instead of the property name.
    /// </summary>
    [JsonPropertyName("version")]
    public AppVersionGateDto VersionGate { get; set; } = new();
}

public sealed class AppVersionGateDto
{
    /// <summary>
    /// Current and Minimum both start at "1.0.0", so a missing gate sets no version requirement.
    /// </summary>
    public string Current { get; set; } = "1.0.0";
    public string Minimum { get; set; } = "1.0.0";
    public string Message { get; set; } = string.Empty;
}

public sealed class AppBrandingDto
{
    public string ApplicationName { get; set; } = "brivolin Optimizer";
    public string BrandName { get; set; } = "brivolin";
    public string Tagline { get; set; } = string.Empty;
    public string SupportEmail { get; set; } = string.Empty;

    public bool LogoVisible { get; set; } = true;
    public string LogoSize { get; set; } = "medium";
    public bool LogoAnimate { get; set; } = true;

    public bool LogoCompact { get; set; }
}

public sealed class AppUiHintsDto
{
    public bool AnimationsEnabled { get; set; } = true;
    public bool PageTransitions { get; set; } = true;
    public bool CardMotion { get; set; } = true;
    public bool Tooltips { get; set; } = true;
    public bool CommandHint { get; set; } = true;
    public bool ShowOfferBadge { get; set; } = true;
    public bool FortniteSection { get; set; } = true;
}

public sealed class AppMaintenanceDto
{
    /// <summary>
    /// Starts false, so maintenance is only shown when it is turned on explicitly.
    /// </summary>
    public bool Enabled { get; set; }
    public string Title { get; set; } = "Scheduled maintenance";
    public string Message { get; set; } = string.Empty;
    public string EstimatedDuration { get; set; } = string.Empty;
}
