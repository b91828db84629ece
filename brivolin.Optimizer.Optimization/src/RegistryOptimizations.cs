/*
 * Adapts two kinds of registry change to the module steps that OptimizationEngine runs.
 * FortniteRegistryOptimization hands each step to FortniteRegistryService and only converts its
 * results. RegistryValueOptimization does the work itself: Detect reads one DWORD; Apply saves the
 * prior value in a BackupService entry, then writes; Verify reuses Detect; and Rollback writes the
 * saved value back, or deletes a value that was absent before. Every step runs synchronously and
 * returns a completed task, and none of them checks the cancellation token.
 */
using System.Text.Json;
using Microsoft.Win32;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.Optimization;

/// <summary>
/// Lists FortniteRegistryService (Win32PrioritySeparation = 26) as a module; backup and read-back stay in the service.
/// </summary>
public sealed class FortniteRegistryOptimization : OptimizationBase
{
    private readonly FortniteRegistryService _registry;

    /// <summary>
    /// Needs administrator rights, is marked premium, and belongs to the Competitive profile only.
    /// </summary>
    public FortniteRegistryOptimization(FortniteRegistryService registry)
        : base("fn-win32-priority", "Fortnite foreground priority", "Gaming", "Sets Win32PrioritySeparation to 26 so the foreground game gets short, boosted scheduler quanta. The previous value is backed up.", RiskLevel.Moderate,
            requiresAdmin: true, premium: true, profiles: new[] { OptimizationProfileKind.Competitive })
    {
        _registry = registry;
    }

    public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        var state = _registry.Read();
        // Recommended only when supported and not yet applied; the service's Target is shown as
        // the recommended state.
        return Task.FromResult(Detected(state.Supported, state.Applied, state.Supported && !state.Applied, state.Current, FortniteRegistryService.Target.ToString(), state.Message));
    }

    public override Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken) => Task.FromResult(ToResult(_registry.ApplyTarget()));

    public override Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        var state = _registry.Read();
        // Verify reads the value again, so it passes only when the service reports the value as
        // applied.
        return Task.FromResult(new OptimizationVerificationResult { OptimizerId = Id, Verified = state.Applied, ActualState = state.Current, ExpectedState = FortniteRegistryService.Target.ToString(), Message = state.Message });
    }

    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken) => Task.FromResult(ToResult(_registry.Restore()));

    /// <summary>
    /// A success is marked restorable but carries no BackupId, since the service keeps its own
    /// backup. On failure, the service's After becomes the current state and, through Fail, the
    /// before state too.
    /// </summary>
    private OptimizationResult ToResult(DisplayApplyResult r) => r.Succeeded
        ? OptimizationResult.Ok(Id, r.Before, r.After, r.Message, supportsRestore: true)
        : OptimizationResult.Fail(Id, r.Message, currentState: r.After);
}

/// <summary>
/// Sets one DWORD registry value, keeping the previous value (or its absence) as a "registry" backup for rollback.
/// </summary>
public sealed class RegistryValueOptimization : OptimizationBase
{
    private readonly BackupService _backups;
    private readonly int _value;
    private readonly RegistryValueSpec _spec;

    /// <summary>
    /// Administrator rights are required only for LocalMachine; a CurrentUser value can be written
    /// by the user.
    /// </summary>
    public RegistryValueOptimization(BackupService backups, string id, string name, string category, string description, RegistryHiveKind hive, string keyPath, string valueName, int value, RiskLevel risk = RiskLevel.Low, params OptimizationProfileKind[] profiles)
        : base(id, name, category, description, risk, requiresAdmin: hive == RegistryHiveKind.LocalMachine, profiles: profiles)
    {
        _backups = backups;
        _value = value;
        // The spec holds the target value; Rollback writes the saved value with a copy of it (with
        // { Value = … }).
        _spec = new RegistryValueSpec(hive, keyPath, valueName, value, RegistryValueKind.DWord);
    }

    public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        try
        {
            var current = RegistryAccess.Read(_spec);
            // Only an int equal to the target counts as applied, so a value of 1, or a value
            // stored as the string "0", reads as not applied for a target of 0.
            var applied = current is int n && n == _value;
            // A missing value shows as "Not set (Windows default)"; a read that throws reports the
            // module as unsupported instead of failing detection.
            return Task.FromResult(Detected(true, applied, !applied, current is null ? "Not set (Windows default)" : RegistryAccess.Format(current), $"{_spec.ValueName} = {_value}",
                applied ? "The recommended value is set." : Description));
        }
        catch (Exception ex) { return Task.FromResult(Detected(false, false, false, "(error)", $"{_spec.ValueName} = {_value}", ex.Message)); }
    }

    public override Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        // Checked before any backup is made, so a refused apply leaves no backup entry behind.
        if (RequiresAdministrator && !WindowsEnvironment.IsAdministrator())
            return Task.FromResult(OptimizationResult.Fail(Id, "Administrator privileges are required to change this setting.", errorCode: "access_denied"));
        try
        {
            var before = RegistryAccess.Read(_spec);
            // If the prior value was 1, the payload holds Previous 1 and State "present"; with no
            // value it holds Previous null and State "absent". A prior value that is not an int is
            // saved as Previous null with State "present".
            var backup = _backups.Create("registry", $"Registry backup for {Name}",
                JsonSerializer.Serialize(new { Hive = _spec.Hive.ToString(), Key = _spec.KeyPath, Name = _spec.ValueName, Previous = before is int n ? n : (int?)null, State = before is null ? "absent" : "present" }), Id);
            // The write comes after the backup, so if it throws, the backup entry stays in the
            // list.
            RegistryAccess.Write(_spec);
            var after = RegistryAccess.Read(_spec);
            // The result points at the new backup and is marked restorable.
            return Task.FromResult(OptimizationResult.Ok(Id, before is null ? "Not set" : RegistryAccess.Format(before), RegistryAccess.Format(after), $"{Name} applied.", backup.Id, true));
        }
        catch (Exception ex) { return Task.FromResult(OptimizationResult.Fail(Id, ex.Message)); }
    }

    public override async Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        // Verification is a fresh detect, so it passes only when the read-back value equals the
        // target.
        var detection = await DetectAsync(cancellationToken).ConfigureAwait(false);
        return new OptimizationVerificationResult { OptimizerId = Id, Verified = detection.IsApplied, ExpectedState = detection.RecommendedState, ActualState = detection.CurrentState, Message = detection.Message };
    }

    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken)
    {
        // Takes the first unrestored backup for this Id, in the order BackupService.List returns
        // them.
        var backup = _backups.List().FirstOrDefault(b => b.RelatedOptimizerId == Id && !b.Restored);
        if (backup is null) return Task.FromResult(OptimizationResult.Fail(Id, "No registry backup is available."));
        try
        {
            // The payload file is used when it exists; otherwise the JSON stored in the record is
            // used.
            using var doc = JsonDocument.Parse(File.Exists(backup.PayloadPath) ? File.ReadAllText(backup.PayloadPath) : backup.PayloadJson);
            var root = doc.RootElement;
            // Restoring an absent value removes it, opening the 64-bit registry view of the
            // matching hive.
            if (root.GetProperty("State").GetString() == "absent")
            {
                // The value did not exist before apply, so restoring means removing it again.
                using var baseKey = RegistryKey.OpenBaseKey(_spec.Hive == RegistryHiveKind.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
                // If the key itself is missing, OpenSubKey returns null and nothing is deleted.
                using var key = baseKey.OpenSubKey(_spec.KeyPath, writable: true);
                key?.DeleteValue(_spec.ValueName, throwOnMissingValue: false);
            }
            else if (root.GetProperty("Previous").ValueKind == JsonValueKind.Number)
                RegistryAccess.Write(_spec with { Value = root.GetProperty("Previous").GetInt32() });
            else
                return Task.FromResult(OptimizationResult.Fail(Id, "Backup did not contain a restore value."));
            // Marked only after the write or delete succeeded, so a failed restore leaves the
            // backup available for another try.
            _backups.MarkRestored(backup.Id);
            var after = RegistryAccess.Read(_spec);
            // The before state reported is the target value, not a fresh read of the registry.
            return Task.FromResult(OptimizationResult.Ok(Id, _value.ToString(), after is null ? "Not set" : RegistryAccess.Format(after), $"{Name} restored.", backup.Id, true));
        }
        catch (Exception ex) { return Task.FromResult(OptimizationResult.Fail(Id, ex.Message)); }
    }
}
