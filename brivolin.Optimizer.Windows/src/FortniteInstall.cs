/*
 * Immutable result of locating the launcher and game, with nullable paths to the executable and
 * config files.
 */
namespace brivolin.Optimizer.Windows;

public sealed class FortniteInstall
{
    public bool LauncherFound { get; init; }
    public bool GameFound { get; init; }
    public string? LauncherPath { get; init; }
    public string? InstallPath { get; init; }
    public string? ExecutablePath { get; init; }
    public string? GameUserSettingsPath { get; init; }
    public string? EngineIniPath { get; init; }
}
