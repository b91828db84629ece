/*
 * Reads, changes and restores one HKLM priority value, and reports each outcome as a
 * DisplayApplyResult. ApplyTarget calls Read and stops on an unsupported value or a
 * non-administrator. Otherwise it stores the old number in a backup tagged fn-win32-priority,
 * writes the target and reads the value again to verify it. Restore takes the first unrestored
 * backup with that tag, writes its Previous number back, marks the backup restored and verifies
 * the same way.
 */
using System.Text.Json;
using Microsoft.Win32;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Result of one Read. Supported is set only for an int or uint value, and only then are
/// CurrentNumber, Applied and NeedsAdmin filled. Current stays "(unread)" when the value is absent
/// or the read threw.
/// </summary>
public sealed class FortniteRegistryState
{
    public bool Present { get; init; }
    public bool Supported { get; init; }
    public string Current { get; init; } = "(unread)";
    public int Target { get; init; } = FortniteRegistryService.Target;
    public bool Applied { get; init; }
    public bool NeedsAdmin { get; init; }
    public int? CurrentNumber { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// Sets HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl\Win32PrioritySeparation
/// to 26 on demand, after backing up the prior value, and restores that value
/// from the backup. Both operations require administrator rights.
/// </summary>
public sealed class FortniteRegistryService(BackupService backups)
{
    private readonly BackupService _backups = backups;

    public const int Target = 26;
    public const string HiveName = "HKLM";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Control\PriorityControl";
    public const string ValueName = "Win32PrioritySeparation";
    /// <summary>
    /// Same hive, key, name, target data and DWORD kind for the Read calls and the apply write.
    /// </summary>
    public static readonly RegistryValueSpec Spec = new(RegistryHiveKind.LocalMachine, KeyPath, ValueName, Target, RegistryValueKind.DWord);

    public FortniteRegistryState Read()
    {
        try
        {
            var value = RegistryAccess.Read(Spec);
            // A null result counts as the value being absent and is also unsupported, so
            // ApplyTarget stops here.
            if (value is null)
                return new FortniteRegistryState { Present = false, Supported = false, Message = "The Windows PriorityControl key did not expose Win32PrioritySeparation on this PC." };
            // Non-DWORD data is reported but never rewritten, so ApplyTarget refuses it through
            // Supported being false.
            if (value is not int and not uint)
                return new FortniteRegistryState { Present = true, Supported = false, Current = RegistryAccess.Format(value), Message = "Win32PrioritySeparation exists but is not a DWORD. brivolin will not rewrite it." };

            // A uint above int.MaxValue makes Convert.ToInt32 throw OverflowException, and the
            // catch below turns that into an unsupported state.
            var n = Convert.ToInt32(value);
            return new FortniteRegistryState
            {
                Present = true,
                Supported = true,
                Current = n.ToString(),
                CurrentNumber = n,
                Applied = n == Target,
                NeedsAdmin = !WindowsEnvironment.IsAdministrator(),
                Message = n == Target ? "Current value already equals 26." : (WindowsEnvironment.IsAdministrator() ? "Ready to apply 26 after backup." : "Administrator permission required. Reason: Changing system configuration (HKLM).")
            };
        }
        catch (Exception ex)
        {
            return new FortniteRegistryState { Supported = false, Message = ex.Message };
        }
    }

    public DisplayApplyResult ApplyTarget()
    {
        var before = Read();
        if (!before.Supported) return Fail(before.Current, "This registry value cannot be changed on this PC.");
        if (!WindowsEnvironment.IsAdministrator())
            return Fail(before.Current, "Administrator permission required. Reason: Changing system configuration.");

        var previous = before.CurrentNumber ?? 0;
        // Restore reads only Previous from this payload. For example, a current value of 2 is
        // stored as Previous 2.
        var payload = JsonSerializer.Serialize(new { Hive = HiveName, Key = KeyPath, Name = ValueName, Previous = previous, State = "present" });
        // The backup is taken before the write, so the old value can be recovered even if the
        // write or the check fails.
        _backups.Create("registry", "Fortnite registry priority (Win32PrioritySeparation)", payload, "fn-win32-priority");

        try { RegistryAccess.Write(Spec); }
        catch (UnauthorizedAccessException) { return Fail(previous.ToString(), "Access denied while writing the registry."); }
        catch (Exception ex) { return Fail(previous.ToString(), ex.Message); }

        var after = Read();
        // Success comes from the read-back, not from the write: any value other than 26 sets
        // Succeeded and Verified to false.
        var verified = after.CurrentNumber == Target;
        return new DisplayApplyResult
        {
            Setting = "Fortnite Registry Priority",
            Device = $"{KeyPath}\\{ValueName}",
            Before = previous.ToString(),
            After = after.Current,
            Expected = Target.ToString(),
            Succeeded = verified,
            Verified = verified,
            Message = verified ? "Registry priority successfully changed to 26." : "The registry value could not be verified."
        };
    }

    public DisplayApplyResult Restore()
    {
        // Takes the first match in List's order. Backups marked restored are skipped, so repeated
        // restores move to the next unrestored backup or fail.
        var snapshot = _backups.List().FirstOrDefault(b => b.RelatedOptimizerId == "fn-win32-priority" && !b.Restored);
        if (snapshot is null) return Fail("", "No rollback snapshot is available.");
        if (!WindowsEnvironment.IsAdministrator())
            return Fail("", "Administrator permission required. Reason: Changing system configuration.");

        try
        {
            // Uses the payload file if it exists, else the JSON stored on the record. A missing or
            // non-integer Previous throws and is reported by the catch.
            using var doc = JsonDocument.Parse(File.Exists(snapshot.PayloadPath) ? File.ReadAllText(snapshot.PayloadPath) : snapshot.PayloadJson);
            var previous = doc.RootElement.GetProperty("Previous").GetInt32();
            var before = Read();
            RegistryAccess.Write(new RegistryValueSpec(RegistryHiveKind.LocalMachine, KeyPath, ValueName, previous, RegistryValueKind.DWord));
            _backups.MarkRestored(snapshot.Id);
            var after = Read();
            var verified = after.CurrentNumber == previous;
            return new DisplayApplyResult
            {
                Setting = "Fortnite Registry Priority Restore",
                Device = $"{KeyPath}\\{ValueName}",
                Before = before.Current,
                After = after.Current,
                Expected = previous.ToString(),
                Succeeded = verified,
                Verified = verified,
                Message = verified ? $"Restored Win32PrioritySeparation to {previous}." : "The restored registry value could not be verified."
            };
        }
        catch (Exception ex) { return Fail("", ex.Message); }
    }

    /// <summary>
    /// After is set equal to Before, so the result shows no change, and Expected is left at its
    /// default.
    /// </summary>
    private static DisplayApplyResult Fail(string before, string message)
        => new()
        {
            Setting = "Fortnite Registry Priority",
            Device = $"{KeyPath}\\{ValueName}",
            Before = before,
            After = before,
            Succeeded = false,
            Verified = false,
            Message = message
        };
}
