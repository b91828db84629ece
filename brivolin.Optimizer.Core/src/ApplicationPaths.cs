/*
 * Fixes the per-user folder layout once, when the type is first used, and creates it on request.
 */
namespace brivolin.Optimizer.Core;

/// <summary>
/// Per-user data folders of the program, all under %LOCALAPPDATA%\brivolin Optimizer.
/// </summary>
public static class ApplicationPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brivolin Optimizer");
    public static string Config { get; } = Path.Combine(Root, "Config");
    public static string Logs { get; } = Path.Combine(Root, "Logs");
    public static string Backups { get; } = Path.Combine(Root, "Backups");
    public static string BackupIndex { get; } = Path.Combine(Backups, "index.json");
    public static string History { get; } = Path.Combine(Root, "History");
    public static string Sessions { get; } = Path.Combine(Root, "Sessions");
    public static string Crosshairs { get; } = Path.Combine(Root, "Crosshairs");

    /// <summary>
    /// CreateDirectory does nothing for a folder that exists. BackupIndex is a file path, so it is
    /// not in this list.
    /// </summary>
    public static void EnsureCreated()
    {
        foreach (var dir in new[] { Root, Config, Logs, Backups, History, Sessions, Crosshairs })
            Directory.CreateDirectory(dir);
    }
}
