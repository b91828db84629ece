using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace brivolin.Optimizer.Windows;

/// <summary>Where Siege and its GameSettings.ini were found; paths are null when missing.</summary>
public sealed class RainbowSixInstall
{
    public bool GameFound { get; init; }
    public string? ExecutablePath { get; init; }
    public string? SettingsPath { get; init; }
    public bool Found => GameFound || SettingsPath is not null;
}

/// <summary>One setting with its current and recommended value.</summary>
public sealed class RainbowSixSetting
{
    public string Section { get; init; } = "";
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Graphics, Display, Input, Performance, Network or Advanced.</summary>
    public string Category { get; init; } = "";
    public string Current { get; init; } = "Not set";
    public string Recommended { get; init; } = "";
    /// <summary>False when the key is not in this GameSettings.ini; such keys are never added.</summary>
    public bool Supported { get; init; }
    public bool Matches => Supported && string.Equals(Current, Recommended, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Rainbow Six Siege settings: NVIDIA Reflex, display and input keys in GameSettings.ini, plus the
/// Windows per-app GPU preference (HKCU\Software\Microsoft\DirectX\UserGpuPreferences). The file is
/// backed up before it is written, only keys already present are changed, and nothing is written
/// while the game runs.
/// </summary>
public sealed class RainbowSixService
{
    private const string GpuPreferenceKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string HighPerformance = "GpuPreference=2;";
    private static readonly string[] GameProcesses = ["RainbowSix", "RainbowSix_Vulkan", "RainbowSix_BE"];

    private static readonly (string Section, string Key, string Name, string Category, string Recommended)[] Catalog =
    [
        ("DISPLAY_SETTINGS", "WindowMode", "Display mode", "Display", "0"),
        ("DISPLAY_SETTINGS", "VSync", "V-Sync", "Display", "0"),
        ("DISPLAY_SETTINGS", "NvidiaReflex", "NVIDIA Reflex Low Latency", "Performance", "1"),
        ("INPUT", "RawInputMouseKeyboard", "Raw input", "Input", "1")
    ];

    private readonly BackupService _backups;

    public RainbowSixService(BackupService backups) => _backups = backups;

    public RainbowSixInstall Detect()
    {
        var install = InstallDirectory();
        var exe = install is null ? null : Path.Combine(install, "RainbowSix.exe");
        var settingsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "Rainbow Six - Siege");
        // One folder per Ubisoft account; the most recently written settings file is the one in use.
        var settings = Directory.Exists(settingsRoot)
            ? Directory.GetFiles(settingsRoot, "GameSettings.ini", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        var found = exe is not null && File.Exists(exe);
        return new RainbowSixInstall { GameFound = found, ExecutablePath = found ? exe : null, SettingsPath = settings };
    }

    public IReadOnlyList<RainbowSixSetting> Read(RainbowSixInstall install)
    {
        var list = new List<RainbowSixSetting>();
        var lines = install.SettingsPath is not null && File.Exists(install.SettingsPath) ? File.ReadAllLines(install.SettingsPath) : [];
        foreach (var c in Catalog)
        {
            var current = Find(lines, c.Section, c.Key);
            list.Add(new RainbowSixSetting { Section = c.Section, Key = c.Key, Name = c.Name, Category = c.Category, Recommended = c.Recommended, Current = current ?? "Not set", Supported = current is not null });
        }
        if (install.ExecutablePath is not null)
        {
            var current = ReadGpuPreference(install.ExecutablePath);
            list.Add(new RainbowSixSetting { Section = GpuPreferenceKey, Key = install.ExecutablePath, Name = "Windows GPU preference", Category = "Advanced", Recommended = HighPerformance, Current = current ?? "Let Windows decide", Supported = true });
        }
        return list;
    }

    /// <summary>Backs up, writes the recommended values, then reads them back.</summary>
    public DisplayApplyResult Apply(RainbowSixInstall install)
    {
        if (GameProcesses.Any(name => Process.GetProcessesByName(name).Length > 0))
            return Result(false, "", "", "Close Rainbow Six Siege first so the game does not overwrite GameSettings.ini.");
        var before = Read(install).Where(s => s.Supported).ToList();
        if (before.Count == 0) return Result(false, "", "", "GameSettings.ini was not found. Launch Siege once to create it.");

        var original = install.SettingsPath is not null && File.Exists(install.SettingsPath) ? File.ReadAllText(install.SettingsPath) : null;
        var previousGpu = install.ExecutablePath is null ? null : ReadGpuPreference(install.ExecutablePath);
        var payload = JsonSerializer.Serialize(new { path = install.SettingsPath, content = original, executable = install.ExecutablePath, gpuPreference = previousGpu });
        var backup = _backups.Create("rainbow-six", "Rainbow Six Siege settings", payload, "r6-settings");
        try
        {
            if (original is not null)
            {
                var lines = original.Replace("\r\n", "\n").Split('\n');
                foreach (var s in before.Where(s => s.Section != GpuPreferenceKey))
                    Set(lines, s.Section, s.Key, s.Recommended);
                File.WriteAllText(install.SettingsPath!, string.Join(original.Contains("\r\n") ? "\r\n" : "\n", lines), new UTF8Encoding(false));
            }
            if (install.ExecutablePath is not null)
                RegistryAccess.Write(new RegistryValueSpec(RegistryHiveKind.CurrentUser, GpuPreferenceKey, install.ExecutablePath, HighPerformance, RegistryValueKind.String));
        }
        catch (Exception ex)
        {
            return Result(false, Summary(before), Summary(before), $"Settings could not be written: {ex.Message} Backup {backup.Id:N} holds the previous file.");
        }

        var after = Read(install).Where(s => s.Supported).ToList();
        var verified = after.All(s => s.Matches);
        return Result(verified, Summary(before), Summary(after), verified
            ? $"Applied {after.Count} Rainbow Six setting(s). A backup was saved first."
            : "Some values did not read back as written: " + string.Join(", ", after.Where(s => !s.Matches).Select(s => s.Name)) + ".");
    }

    /// <summary>Value of Key inside [Section], or null when absent.</summary>
    internal static string? Find(IReadOnlyList<string> lines, string section, string key)
    {
        var index = IndexOf(lines, section, key);
        return index < 0 ? null : lines[index][(lines[index].IndexOf('=') + 1)..].Trim();
    }

    internal static void Set(string[] lines, string section, string key, string value)
    {
        var index = IndexOf(lines, section, key);
        if (index >= 0) lines[index] = $"{lines[index][..lines[index].IndexOf('=')]}={value}";
    }

    private static int IndexOf(IReadOnlyList<string> lines, string section, string key)
    {
        var inSection = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith('[')) { inSection = string.Equals(line.Trim('[', ']'), section, StringComparison.OrdinalIgnoreCase); continue; }
            var eq = line.IndexOf('=');
            if (inSection && eq > 0 && string.Equals(line[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>Ubisoft Connect's install registration (game id 635), else the Steam library.</summary>
    private static string? InstallDirectory()
    {
        try
        {
            var ubisoft = RegistryAccess.Read(new RegistryValueSpec(RegistryHiveKind.LocalMachine, @"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\635", "InstallDir", "", RegistryValueKind.String)) as string;
            if (!string.IsNullOrWhiteSpace(ubisoft) && Directory.Exists(ubisoft)) return ubisoft;
            var steam = RegistryAccess.Read(new RegistryValueSpec(RegistryHiveKind.CurrentUser, @"Software\Valve\Steam", "SteamPath", "", RegistryValueKind.String)) as string;
            var steamGame = steam is null ? null : Path.Combine(steam, "steamapps", "common", "Tom Clancy's Rainbow Six Siege");
            return steamGame is not null && Directory.Exists(steamGame) ? steamGame : null;
        }
        catch { return null; }
    }

    private static string? ReadGpuPreference(string exe)
    {
        try { return RegistryAccess.Read(new RegistryValueSpec(RegistryHiveKind.CurrentUser, GpuPreferenceKey, exe, "", RegistryValueKind.String)) as string; }
        catch { return null; }
    }

    private static string Summary(IEnumerable<RainbowSixSetting> settings) => string.Join("; ", settings.Select(s => $"{s.Name}={s.Current}"));

    private static DisplayApplyResult Result(bool ok, string before, string after, string message) => new()
    {
        Setting = "Rainbow Six Settings",
        Device = "Rainbow Six Siege",
        Before = before,
        After = after,
        Succeeded = ok,
        Verified = ok,
        Message = message
    };
}
