/*
 * Locates the Epic Games Launcher, the Fortnite install and its per-user config files by probing
 * fixed paths and reading the launcher's JSON install list. Detect prefers the manifest's install
 * location and otherwise assumes a default folder under Program Files. Every path in the result is
 * null unless that file exists on disk.
 */
using System.Text.Json;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Finds the Epic Games Launcher and Fortnite from the launcher's install manifest
/// (%ProgramData%\Epic\UnrealEngineLauncher\LauncherInstalled.dat) and the per-user config folder.
/// Never throws.
/// </summary>
public static class FortniteDetector
{
    public static FortniteInstall Detect()
    {
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Tries the 64-bit launcher folder before the 32-bit one and keeps the first that exists.
        var launcher = new[] { "Win64", "Win32" }
            .Select(arch => Path.Combine(programFilesX86, "Epic Games", "Launcher", "Portal", "Binaries", arch, "EpicGamesLauncher.exe"))
            .FirstOrDefault(File.Exists);

        // The install counts only if the client executable is present, so a stale manifest entry
        // reports GameFound false.
        var installPath = ManifestInstallPath() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Epic Games", "Fortnite");
        var exe = Path.Combine(installPath, "FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe");
        var gameFound = File.Exists(exe);

        // The config files are reported whether or not the game was found, since they sit under
        // local app data.
        var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteGame", "Saved", "Config", "WindowsClient");
        var userSettings = Path.Combine(config, "GameUserSettings.ini");
        var engineIni = Path.Combine(config, "Engine.ini");
        return new FortniteInstall
        {
            LauncherFound = launcher is not null,
            LauncherPath = launcher,
            GameFound = gameFound,
            InstallPath = gameFound ? installPath : null,
            ExecutablePath = gameFound ? exe : null,
            GameUserSettingsPath = File.Exists(userSettings) ? userSettings : null,
            EngineIniPath = File.Exists(engineIni) ? engineIni : null
        };
    }

    /// <summary>
    /// Returns the first entry whose AppName matches case-insensitively. A missing file, malformed
    /// JSON or missing InstallationList all give null, which leads to the default path.
    /// </summary>
    private static string? ManifestInstallPath()
    {
        try
        {
            var manifest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
            if (!File.Exists(manifest)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
            foreach (var entry in doc.RootElement.GetProperty("InstallationList").EnumerateArray())
            {
                if (entry.TryGetProperty("AppName", out var app) && string.Equals(app.GetString(), "Fortnite", StringComparison.OrdinalIgnoreCase)
                    && entry.TryGetProperty("InstallLocation", out var location))
                    return location.GetString();
            }
        }
        catch { }
        return null;
    }
}
