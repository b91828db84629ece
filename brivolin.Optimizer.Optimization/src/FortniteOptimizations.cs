using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.Optimization;

// -----------------------------------------------------------------------------
// Clean RAM: освобождение доступной памяти без закрытия приложений.
// Значения до/после берутся из GlobalMemoryStatusEx.
// -----------------------------------------------------------------------------
public sealed class CleanRamOptimization : OptimizationBase
{
    private readonly RamCacheService _ram;

    public CleanRamOptimization(RamCacheService ram)
        : base("mem-clean-ram-cache", "Clean RAM Cache", "Memory", "Refreshes available system memory without closing applications.", RiskLevel.Low,
            profiles: new[] { OptimizationProfileKind.Safe, OptimizationProfileKind.Balanced, OptimizationProfileKind.Competitive })
    {
        _ram = ram;
    }

    /// <summary>
    /// Reports as unsupported when the memory snapshot cannot be read, so Apply is not offered on
    /// an unknown state.
    /// </summary>
    public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        var snapshot = _ram.Read();
        if (!snapshot.Ok)
        {
            return Task.FromResult(Detected(
                false, false, false,
                "Unavailable",
                "Readable MEMORYSTATUSEX snapshot",
                "Physical memory status could not be read. Clean RAM is not available."));
        }

        // Memory pressure means 75 percent load or more. At 74 percent Clean RAM is not
        // recommended; at 75 it is.
        var pressure = snapshot.LoadPercent >= 75;
        return Task.FromResult(Detected(
            true, false, pressure,
            $"In use {snapshot.UsedText} · available {snapshot.AvailableText} ({snapshot.PercentText})",
            "Refresh available memory without closing applications",
            "Refreshes available system memory without closing applications. Before/after figures come from GlobalMemoryStatusEx. This is not a frame-rate or input-delay claim."));
    }

    public override Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        // Before and after snapshots come from the same Clean call, so the reported gain matches
        // this run.
        var result = _ram.Clean(cancellationToken);
        if (!result.Succeeded)
        {
            return Task.FromResult(OptimizationResult.Fail(Id,
                result.Message,
                errorCode: result.ErrorCode,
                currentState: result.Before.Ok ? $"{result.Before.UsedText} used / {result.Before.AvailableText} available" : null));
        }

        var before = $"{result.Before.UsedText} used / {result.Before.AvailableText} available";
        var after = $"{result.After.UsedText} used / {result.After.AvailableText} available";
        return Task.FromResult(OptimizationResult.Ok(Id, before, after, result.Message, measuredGain: result.MeasuredGain));
    }

    /// <summary>
    /// Verification passes only if the last Clean succeeded and memory can still be read now. With
    /// no earlier Clean, lastResult is null and the result is false.
    /// </summary>
    public override async Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        var detection = await DetectAsync(cancellationToken).ConfigureAwait(false);
        var lastResult = _ram.LastResult;
        return new OptimizationVerificationResult
        {
            OptimizerId = Id,
            Verified = lastResult?.Succeeded == true && detection.IsSupported,
            ActualState = detection.CurrentState,
            ExpectedState = lastResult?.Summary ?? detection.RecommendedState,
            Message = lastResult?.Message ?? detection.Message
        };
    }

    /// <summary>
    /// Rollback always reports success because the refresh leaves no persistent setting behind.
    /// </summary>
    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken) =>
        Task.FromResult(OptimizationResult.Ok(Id, "", "", "RAM refresh is not a persistent setting, so there is nothing to restore."));
}

// -----------------------------------------------------------------------------
// Generic "Detection-only": модуль только сообщает состояние и ничего не меняет в системе.
// -----------------------------------------------------------------------------
public sealed class DetectionOnlyOptimization : OptimizationBase
{
    private readonly Func<CancellationToken, Task<OptimizationDetectionResult>> _detect;

    public DetectionOnlyOptimization(string id, string name, string category, string description, Func<CancellationToken, Task<OptimizationDetectionResult>> detect, RiskLevel risk = RiskLevel.Info, params OptimizationProfileKind[] profiles)
        : base(id, name, category, description, risk, profiles: profiles)
    {
        _detect = detect;
    }

    public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken) => _detect(cancellationToken);
    public override async Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        var state = await DetectAsync(cancellationToken).ConfigureAwait(false);
        // Before and after are the same detected state, because nothing is changed.
        return OptimizationResult.Ok(Id, state.CurrentState, state.CurrentState, "This module is diagnostic only and does not modify the system.");
    }

    public override async Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        var state = await DetectAsync(cancellationToken).ConfigureAwait(false);
        return new OptimizationVerificationResult
        {
            OptimizerId = Id,
            Verified = state.IsSupported,
            ActualState = state.CurrentState,
            ExpectedState = state.RecommendedState,
            Message = state.Message
        };
    }

    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken) =>
        Task.FromResult(OptimizationResult.Ok(Id, "", "", "No changes were made, so rollback is not required."));
}

// -----------------------------------------------------------------------------
// Очистка файлов по шаблону в заданных папках.
// -----------------------------------------------------------------------------
public sealed class FolderCleanupOptimization : OptimizationBase
{
    private readonly BackupService _backups;
    private readonly Func<IEnumerable<string>> _folders;
    private readonly string _pattern;

    public FolderCleanupOptimization(BackupService backups, string id, string name, string category, string description, Func<IEnumerable<string>> folders, string pattern, RiskLevel risk = RiskLevel.Low, params OptimizationProfileKind[] profiles)
        : base(id, name, category, description, risk, profiles: profiles)
    {
        _backups = backups;
        _folders = folders;
        _pattern = pattern;
    }

    public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        long bytes = 0;
        int count = 0;
        foreach (var folder in ExistingFolders())
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(folder, _pattern, SearchOption.TopDirectoryOnly))
                {
                    // A file that cannot be read, for example because it is in use, is left out of
                    // both the count and the size.
                    try { bytes += new FileInfo(f).Length; count++; } catch { /* в использовании */ }
                }
            }
            catch { /* ignore */ }
        }
        return Task.FromResult(Detected(true, count == 0, count > 0,
            $"{count} files / {HardwareDetector.FormatBytes(bytes)}",
            "0 reclaimable cache files",
            count == 0 ? "No reclaimable files were found." : $"{HardwareDetector.FormatBytes(bytes)} can be cleaned. Files currently in use are skipped."));
    }

    public override Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        int removed = 0;
        long bytes = 0;
        int locked = 0;
        foreach (var folder in ExistingFolders())
        {
            try
            {
                // Subfolders are never touched because the search uses TopDirectoryOnly.
                foreach (var f in Directory.EnumerateFiles(folder, _pattern, SearchOption.TopDirectoryOnly))
                {
                    // Cancellation is checked before each delete, so files already removed stay
                    // removed.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The size is read before Delete, because the length is no longer available
                    // afterwards. A failed delete counts as locked and adds no bytes.
                    try { var fi = new FileInfo(f); var size = fi.Length; fi.Delete(); removed++; bytes += size; }
                    catch { locked++; }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* папка недоступна */ }
        }
        // The folder list is re-evaluated here, so a folder deleted during cleanup is left out of
        // the record.
        var backup = _backups.Create("cleanup", "Cleanup inventory for " + Name,
            JsonSerializer.Serialize(new { removed, bytes, locked, folders = ExistingFolders().ToArray() }),
            Id);
        return Task.FromResult(OptimizationResult.Ok(Id, "dirty", $"{removed} removed", $"Removed {removed} files ({HardwareDetector.FormatBytes(bytes)}). Skipped {locked} in-use files. Cleanup is not file-restorable.", backup.Id));
    }

    public override async Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        var state = await DetectAsync(cancellationToken).ConfigureAwait(false);
        return new OptimizationVerificationResult
        {
            OptimizerId = Id,
            Verified = true,
            ActualState = state.CurrentState,
            ExpectedState = state.RecommendedState,
            Message = "Cleanup verification reports remaining reclaimable files. Locked files are expected to remain."
        };
    }

    /// <summary>
    /// Rollback always fails on purpose: the backup holds only counts, not file contents.
    /// </summary>
    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken) =>
        Task.FromResult(OptimizationResult.Fail(Id, "Deleted temporary files cannot be restored. The backup inventory remains for audit."));

    /// <summary>
    /// Re-queries the provider on every call, so folders created or removed later are picked up.
    /// </summary>
    private IEnumerable<string> ExistingFolders() => _folders().Where(Directory.Exists);
}

// -----------------------------------------------------------------------------
// Fortnite GameUserSettings.ini: backup до изменения, FullscreenMode=0, verify после,
// откат из последнего backup.
// -----------------------------------------------------------------------------
public sealed class FortniteIniOptimization : OptimizationBase
{
    private readonly BackupService _backups;

    public FortniteIniOptimization(BackupService backups)
        : base("fn-fullscreen-mode", "Fortnite fullscreen mode", "Gaming", "Sets FullscreenMode=0 (exclusive fullscreen) in Fortnite's GameUserSettings.ini after a backup of the file.", RiskLevel.Low,
            premium: true, profiles: new[] { OptimizationProfileKind.Competitive })
    {
        _backups = backups;
    }

    public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        var install = FortniteDetector.Detect();
        if (install.GameUserSettingsPath is null)
        {
            return Task.FromResult(new OptimizationDetectionResult
            {
                OptimizerId = Id,
                IsSupported = false,
                CurrentState = "GameUserSettings.ini not found",
                RecommendedState = "Launch Fortnite once to create the config file",
                Message = install.GameFound ? "The game is installed but user config is missing." : "Fortnite is not installed."
            });
        }

        // Only the FullscreenMode key's own line counts, so PreferredFullscreenMode=0 or
        // LastConfirmedFullscreenMode=0 beside another FullscreenMode value is not applied.
        var text = File.ReadAllText(install.GameUserSettingsPath);
        var fullscreen = Regex.IsMatch(text, @"^FullscreenMode=0\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        return Task.FromResult(new OptimizationDetectionResult
        {
            OptimizerId = Id,
            IsSupported = true,
            IsApplied = fullscreen,
            IsRecommended = !fullscreen,
            CurrentState = Summarize(text),
            RecommendedState = "FullscreenMode=0 (exclusive) is a common competitive choice; confirm in-game.",
            Message = "INI is analyzed. Apply creates a backup and sets FullscreenMode=0 only inside GameUserSettings.ini."
        });
    }

    public override Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        var install = FortniteDetector.Detect();
        if (install.GameUserSettingsPath is null)
        {
            return Task.FromResult(OptimizationResult.Fail(Id, "Fortnite GameUserSettings.ini was not found."));
        }

        var current = File.ReadAllText(install.GameUserSettingsPath);
        // The backup is taken before the file is written, so a failed write still leaves a copy to
        // restore.
        var backup = _backups.Create("fortnite-ini", "GameUserSettings.ini", current, Id);
        var updated = current;
        // Each key is replaced only at its first occurrence, and the match ignores case.
        updated = ReplaceOrAppend(updated, "FullscreenMode", "0");
        // Keys are found at a line start, so "FullscreenMode=" never lands inside
        // "PreferredFullscreenMode=".
        updated = ReplaceOrAppend(updated, "PreferredFullscreenMode", "0");
        // The file is written as UTF-8 whatever its original encoding was.
        File.WriteAllText(install.GameUserSettingsPath, updated, Encoding.UTF8);

        return Task.FromResult(OptimizationResult.Ok(Id, Summarize(current), Summarize(updated), "Fortnite user config updated. Anti-cheat files were not modified.", backup.Id, true));
    }

    public override async Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        var state = await DetectAsync(cancellationToken).ConfigureAwait(false);
        return new OptimizationVerificationResult
        {
            OptimizerId = Id,
            Verified = state.IsApplied || !state.IsSupported,
            ActualState = state.CurrentState,
            ExpectedState = state.RecommendedState,
            Message = state.Message
        };
    }

    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken)
    {
        // Uses the first backup for this module that has not yet been restored, in the order List
        // returns. After MarkRestored, a second rollback moves on to the next backup.
        var backup = _backups.List().FirstOrDefault(b => b.RelatedOptimizerId == Id && !b.Restored);
        var install = FortniteDetector.Detect();
        if (backup is null || install.GameUserSettingsPath is null)
        {
            return Task.FromResult(OptimizationResult.Fail(Id, "No Fortnite INI backup is available."));
        }

        // Prefers the payload file and falls back to the inline JSON when the file is gone.
        var original = File.Exists(backup.PayloadPath) ? File.ReadAllText(backup.PayloadPath) : backup.PayloadJson;
        File.WriteAllText(install.GameUserSettingsPath, original, Encoding.UTF8);
        // The backup is marked restored only after the write succeeds. A failed write leaves it
        // available to retry.
        _backups.MarkRestored(backup.Id);
        return Task.FromResult(OptimizationResult.Ok(Id, "modified", "restored", "GameUserSettings.ini restored.", backup.Id, true));
    }

    private static string Summarize(string text)
    {
        // Returns "key=?" when the key is absent. When the value is on the last line, it reads to
        // the end of the text.
        string Grab(string key)
        {
            var idx = KeyIndex(text, key);
            if (idx < 0) return key + "=?";
            // Stops at either CR or LF, so the value never includes a line break from CRLF or LF
            // files.
            var end = text.IndexOfAny(new[] { '\r', '\n' }, idx);
            return end < 0 ? text[idx..] : text[idx..end];
        }
        return string.Join("; ", new[] { Grab("FullscreenMode"), Grab("ResolutionSizeX"), Grab("ResolutionSizeY"), Grab("PreferredRenderingDevice") });
    }

    /// <summary>Index of the first "key=" that starts a line, or -1.</summary>
    private static int KeyIndex(string text, string key)
    {
        var idx = text.IndexOf(key + "=", StringComparison.OrdinalIgnoreCase);
        while (idx > 0 && text[idx - 1] is not ('\r' or '\n'))
            idx = text.IndexOf(key + "=", idx + 1, StringComparison.OrdinalIgnoreCase);
        return idx;
    }

    private static string ReplaceOrAppend(string text, string key, string value)
    {
        var idx = KeyIndex(text, key);
        if (idx >= 0)
        {
            var end = text.IndexOfAny(new[] { '\r', '\n' }, idx);
            // With no line break after the key, the value runs to the end of the text and is
            // replaced entirely.
            if (end < 0) end = text.Length;
            // Keeps the text before and after the old value and writes the key in the casing given
            // here. For example, "fullscreenmode=1\r\n" becomes "FullscreenMode=0\r\n".
            return text[..idx] + key + "=" + value + text[end..];
        }

        // Дописываем ключ в конец секции [/Script/FortniteGame.FortGameUserSettings]; если её нет, сначала создаём её.
        if (!text.Contains("[/Script/FortniteGame.FortGameUserSettings]", StringComparison.OrdinalIgnoreCase))
        {
            // A section header is added only once. The second key is appended after it, because
            // the header is found on the second call.
            text += "\r\n[/Script/FortniteGame.FortGameUserSettings]\r\n";
        }
        // When another section follows, the key goes at the end of this one, before that header.
        var next = text.IndexOf("\n[", text.IndexOf("[/Script/FortniteGame.FortGameUserSettings]", StringComparison.OrdinalIgnoreCase), StringComparison.Ordinal);
        if (next >= 0) return text[..(next + 1)] + key + "=" + value + "\r\n" + text[(next + 1)..];
        // A file without a trailing line break gets one first, so the key never joins the last line.
        if (text.Length > 0 && !text.EndsWith('\n')) text += "\r\n";
        return text + key + "=" + value + "\r\n";
    }
}

// -----------------------------------------------------------------------------
// Проверка установки Fortnite и лаунчера (только обнаружение, ничего не меняем).
// -----------------------------------------------------------------------------
public sealed class FortnitePresenceOptimization : OptimizationBase
{
    public FortnitePresenceOptimization()
        : base("fn-presence", "Fortnite installation", "Gaming", "Detects the Epic Games Launcher and the Fortnite client. Changes nothing.", RiskLevel.Info,
            profiles: new[] { OptimizationProfileKind.Safe, OptimizationProfileKind.Balanced, OptimizationProfileKind.Competitive })
    {
    }

    public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        var install = FortniteDetector.Detect();
        // Supported if either the game or the launcher is found, but applied only when the game
        // itself is present.
        return Task.FromResult(new OptimizationDetectionResult
        {
            OptimizerId = Id,
            IsSupported = install.GameFound || install.LauncherFound,
            IsApplied = install.GameFound,
            CurrentState = JsonSerializer.Serialize(new
            {
                install.LauncherFound,
                install.GameFound,
                install.LauncherPath,
                install.InstallPath,
                install.ExecutablePath
            }),
            RecommendedState = "FortniteClient-Win64-Shipping.exe present",
            Message = install.GameFound ? "Fortnite executable detected." : "Fortnite was not detected on this PC."
        });
    }

    public override async Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        var state = await DetectAsync(cancellationToken).ConfigureAwait(false);
        return OptimizationResult.Ok(Id, state.CurrentState, state.CurrentState, "Detection only.");
    }

    public override async Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        var state = await DetectAsync(cancellationToken).ConfigureAwait(false);
        return new OptimizationVerificationResult { OptimizerId = Id, Verified = state.IsSupported, ActualState = state.CurrentState, ExpectedState = state.RecommendedState, Message = state.Message };
    }

    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken)
        => Task.FromResult(OptimizationResult.Ok(Id, "", "", "Nothing to roll back."));
}
