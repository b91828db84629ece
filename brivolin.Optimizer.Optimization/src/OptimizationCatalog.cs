/*
 * Builds the fixed list of nine modules that the app registers, wiring each to the services passed
 * in. The two PCI Express values are handed to the power-setting module, which changes that
 * setting in the active plan. The registry modules name their hive, key, value and target directly
 * here.
 */
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;
using static brivolin.Optimizer.Core.OptimizationProfileKind;

namespace brivolin.Optimizer.Optimization;

/// <summary>
/// The modules the app registers, in display order.
/// </summary>
public static class OptimizationCatalog
{
    // powercfg subgroup and setting GUIDs (PCI Express link state power management).
    const string SubPciExpress = "501a4d13-42af-4429-9fd1-a8218c268e20";
    const string Aspm = "ee12f906-d277-404b-b6da-e5fa1a576df5";

    /// <summary>
    /// Each call builds fresh module instances around the same service objects; the trailing
    /// profile arguments say which profiles include each module.
    /// </summary>
    public static IReadOnlyList<IOptimization> Create(BackupService backups, PowerPlanService power, RamCacheService ram) =>
    [
        new CleanRamOptimization(ram),
        new FolderCleanupOptimization(backups, "perf-temp-files", "Clean temporary files", "Performance",
            "Deletes files at the top of your temporary folder. Files in use are skipped. Deleted files cannot be restored.",
            () => [Path.GetTempPath()], "*", RiskLevel.Low, Safe, Balanced, Competitive),
        new PowerPlanRestoreOptimization(backups, power),
        new PowerSettingOptimization(backups, power, "power-pcie-aspm-off", "PCI Express link power saving off", "Power",
            "Sets PCI Express Link State Power Management to Off in the active power plan, so devices do not wake from low-power link states.",
            SubPciExpress, Aspm, 0, RiskLevel.Low, false, Balanced, Competitive),
        new FortnitePresenceOptimization(),
        new FortniteIniOptimization(backups),
        new FortniteRegistryOptimization(new FortniteRegistryService(backups)),
        new RegistryValueOptimization(backups, "privacy-telemetry", "Limit diagnostic data (telemetry)", "Privacy",
            "Sets the AllowTelemetry policy to the lowest level this Windows edition allows. Restore returns the previous policy.",
            RegistryHiveKind.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0, RiskLevel.Low, Balanced, Competitive),
        new RegistryValueOptimization(backups, "privacy-advertising-id", "Turn off advertising ID", "Privacy",
            "Stops apps from using your advertising ID for personalised ads. Restore returns the previous setting.",
            RegistryHiveKind.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0, RiskLevel.Low, Safe, Balanced, Competitive),
    ];
}
