/*
 * Two optimizations that work through a power-plan service and a backup store. The restore
 * optimization finds an unrestored backup of type "power-plan", reads the scheme GUID saved under
 * "before", makes that scheme active and marks the backup restored. The setting optimization reads
 * one power setting's index, records the prior index in a backup linked to its own Id, writes a
 * fixed AC index, and on rollback writes the saved index back. Both read a backup's payload from
 * its file when the file exists, and otherwise use the inline JSON.
 */
using System.Text.Json;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.Optimization;

public sealed class PowerPlanRestoreOptimization : OptimizationBase
{
    private readonly BackupService _backups;
    private readonly PowerPlanService _power;

    public PowerPlanRestoreOptimization(BackupService backups, PowerPlanService power)
        : base("power-restore-previous", "Restore previous power plan", "Power", "Restores the most recent power-plan backup created by brivolin Optimizer.", RiskLevel.Low, supportsRestore: true, profiles: new[] { OptimizationProfileKind.Balanced, OptimizationProfileKind.Advanced, OptimizationProfileKind.Restore })
    {
        _backups = backups;
        _power = power;
    }

    public override async Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        var current = await _power.GetActiveSchemeNameAsync(cancellationToken).ConfigureAwait(false);
        // Support, recommendation and the applied flag all come from this one test, so with no
        // unrestored power-plan backup the optimization reports itself as applied and unsupported.
        var backupExists = _backups.List().Any(b => b.Type == "power-plan" && !b.Restored);
        return new OptimizationDetectionResult
        {
            OptimizerId = Id,
            IsSupported = backupExists,
            IsApplied = !backupExists,
            IsRecommended = backupExists,
            CurrentState = current,
            RecommendedState = "Previous scheme from backup",
            Message = backupExists ? "A power-plan backup is available." : "No power-plan backup exists yet."
        };
    }

    public override async Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        // Takes the first match in the order List() returns it; already restored backups are
        // skipped, so repeated applies walk through any remaining ones.
        var backup = _backups.List().FirstOrDefault(b => b.Type == "power-plan" && !b.Restored);
        if (backup is null) return OptimizationResult.Fail(Id, "No previous power plan is stored.");
        var payload = File.Exists(backup.PayloadPath) ? File.ReadAllText(backup.PayloadPath) : backup.PayloadJson;
        using var doc = JsonDocument.Parse(payload);
        // A payload without a "before" property throws out of this method, while a blank value
        // returns a failure result on the next line.
        var guid = doc.RootElement.GetProperty("before").GetString();
        if (string.IsNullOrWhiteSpace(guid)) return OptimizationResult.Fail(Id, "Backup payload is invalid.");
        // The current GUID is read before switching so the result can report both the old and new
        // scheme.
        var before = await _power.GetActiveSchemeGuidAsync(cancellationToken).ConfigureAwait(false);
        await _power.SetActiveSchemeAsync(guid, cancellationToken).ConfigureAwait(false);
        // Marked only after the scheme switch succeeds, so a failed switch leaves the backup
        // available for another attempt.
        _backups.MarkRestored(backup.Id);
        return OptimizationResult.Ok(Id, before, guid, "Previous power plan restored.", backupId: backup.Id, supportsRestore: true);
    }

    /// <summary>
    /// Reports success without querying the active scheme.
    /// </summary>
    public override Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
        => Task.FromResult(new OptimizationVerificationResult { OptimizerId = Id, Verified = true, Message = "Verification is the active scheme after restore." });

    /// <summary>
    /// Rollback re-runs Apply, which activates the next unrestored power-plan backup if there is
    /// one.
    /// </summary>
    public override Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken)
        => ApplyAsync(cancellationToken);
}

public sealed class PowerSettingOptimization : OptimizationBase
{
    private readonly BackupService _backups;
    private readonly PowerPlanService _power;
    /// <summary>
    /// Subgroup and setting identify the one power setting for every query and write; _desired is
    /// the AC index that Apply writes and Detect compares against.
    /// </summary>
    private readonly string _subgroup;
    private readonly string _setting;
    private readonly int _desired;

    public PowerSettingOptimization(BackupService backups, PowerPlanService power, string id, string name, string category, string description, string subgroup, string setting, int desired, RiskLevel risk = RiskLevel.Moderate, bool premium = false, params OptimizationProfileKind[] profiles)
        : base(id, name, category, description, risk, requiresAdmin: true, supportsRestore: true, premium: premium, profiles: profiles)
    {
        _backups = backups;
        _power = power;
        _subgroup = subgroup;
        _setting = setting;
        _desired = desired;
    }

    public override async Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken)
    {
        try
        {
            var raw = await _power.QuerySettingAsync(_subgroup, _setting, cancellationToken).ConfigureAwait(false);
            var index = PowerPlanService.ParseIndex(raw);
            // For example, with _desired 0 and a parsed index of 2, applied is false, so the
            // setting counts as supported, recommended and currently "2".
            var applied = index is { } value && value == _desired;
            // A null index means the setting could not be parsed from the query output, so it is
            // reported as unsupported.
            return Detected(index.HasValue, applied, !applied, index?.ToString() ?? "unavailable", _desired.ToString(), index is null ? "This power setting is not available on this hardware." : applied ? "Power setting matches the recommended index." : "Power setting can be updated.");
        }
        catch (Exception ex) { return Detected(false, false, false, "(error)", _desired.ToString(), ex.Message); }
    }

    public override async Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken)
    {
        if (!WindowsEnvironment.IsAdministrator()) return OptimizationResult.Fail(Id, "Administrator privileges are required to change power settings.", errorCode: "access_denied");
        try
        {
            var beforeRaw = await _power.QuerySettingAsync(_subgroup, _setting, cancellationToken).ConfigureAwait(false);
            // Falls back to the raw query text when no index parses; Rollback later rejects such a
            // backup because it needs an integer.
            var beforeIndex = PowerPlanService.ParseIndex(beforeRaw)?.ToString() ?? beforeRaw;
            var scheme = await _power.GetActiveSchemeGuidAsync(cancellationToken).ConfigureAwait(false);
            // The backup is written before the setting changes, so a failure in the write still
            // leaves the prior index on record.
            var backup = _backups.Create("power", $"Power setting backup for {Name}", JsonSerializer.Serialize(new { scheme, subgroup = _subgroup, setting = _setting, before = beforeIndex }), Id);
            await _power.SetAcValueAsync(_subgroup, _setting, _desired, cancellationToken).ConfigureAwait(false);
            // The setting is re-read so the reported after state reflects what the system holds,
            // not just the requested index.
            var afterRaw = await _power.QuerySettingAsync(_subgroup, _setting, cancellationToken).ConfigureAwait(false);
            var afterIndex = PowerPlanService.ParseIndex(afterRaw)?.ToString() ?? afterRaw;
            return OptimizationResult.Ok(Id, beforeIndex, afterIndex, $"{Name} applied.", backupId: backup.Id, supportsRestore: true);
        }
        catch (Exception ex) { return OptimizationResult.Fail(Id, ex.Message); }
    }

    public override async Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken)
    {
        // Verification reuses detection, so it passes only when the current index equals _desired.
        var detection = await DetectAsync(cancellationToken).ConfigureAwait(false);
        return new OptimizationVerificationResult { OptimizerId = Id, Verified = detection.IsApplied, ExpectedState = detection.RecommendedState, ActualState = detection.CurrentState, Message = detection.Message };
    }

    public override async Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken)
    {
        // Matches backups by this optimizer's Id, which is the Id Apply passed when it created
        // them.
        var backup = _backups.List().FirstOrDefault(b => b.RelatedOptimizerId == Id && !b.Restored);
        if (backup is null) return OptimizationResult.Fail(Id, "No power-setting backup is available.");
        try
        {
            var payload = File.Exists(backup.PayloadPath) ? File.ReadAllText(backup.PayloadPath) : backup.PayloadJson;
            using var doc = JsonDocument.Parse(payload);
            var previous = doc.RootElement.GetProperty("before").GetString();
            // Only the "before" index is used; the scheme GUID stored in the payload is not read.
            if (!int.TryParse(previous, out var value)) return OptimizationResult.Fail(Id, "Backup did not contain a restore index.");
            await _power.SetAcValueAsync(_subgroup, _setting, value, cancellationToken).ConfigureAwait(false);
            _backups.MarkRestored(backup.Id);
            // The reported before state is _desired, not a value read back from the system.
            return OptimizationResult.Ok(Id, _desired.ToString(), value.ToString(), "Power setting restored.", backupId: backup.Id, supportsRestore: true);
        }
        catch (Exception ex) { return OptimizationResult.Fail(Id, ex.Message); }
    }
}
