/*
 * Exercises the services that read and write machine or game state, but only through the parts
 * that are portable: their stores on disk, the parsers and formatters, the clamping and ramp math,
 * and structure sizes. The stores persist under ApplicationPaths, and a fresh instance reading the
 * same files is used to prove that data came from disk rather than memory. Records carry GUID
 * names or ids, so a test can pick its own entries out of stores shared with other tests. Parts
 * that need Windows hardware either skip themselves or check only what holds on any system.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;
using Xunit;

namespace brivolin.Optimizer.Tests;

// The stores write under ApplicationPaths as the program does; the collection keeps them from
// running beside the other tests that use the same folders.
[Collection(nameof(LocalDataFolder))]
public class WindowsTests
{
    [Fact]
    public void Backup_is_written_read_only_then_marked_restored_and_deleted()
    {
        var backups = new BackupService();
        var record = backups.Create("test", "Windows test backup", "{\"before\":1}", "test-" + Guid.NewGuid().ToString("N"));

        Assert.Equal("{\"before\":1}", File.ReadAllText(record.PayloadPath));
        // The payload file is made read-only once it is written.
        Assert.True(File.GetAttributes(record.PayloadPath).HasFlag(FileAttributes.ReadOnly));
        backups.MarkRestored(record.Id);
        var restored = backups.Get(record.Id)!;
        Assert.True(restored.Restored);
        Assert.NotNull(restored.RestoredAt);

        // Deleting removes both the payload file and the record, and a second delete fails with a
        // fixed message.
        Assert.True(backups.TryDelete(record.Id, out _));
        Assert.False(File.Exists(record.PayloadPath));
        Assert.Null(backups.Get(record.Id));
        Assert.False(backups.TryDelete(record.Id, out var message));
        Assert.Equal("Backup not found.", message);
    }

    [Fact]
    public void History_store_lists_appended_entries_newest_first()
    {
        var store = new OptimizationHistoryStore();
        var id = "test-" + Guid.NewGuid().ToString("N");
        store.Append(new OptimizationHistoryEntry { OptimizerId = id, Action = "Apply", Message = "first" });
        store.Append(new OptimizationHistoryEntry { OptimizerId = id, Action = "Rollback", Message = "second" });

        // A new store instance reads the file, so the order has to come from disk: the later
        // append is listed first.
        var mine = new OptimizationHistoryStore().List().Where(e => e.OptimizerId == id).Select(e => e.Message).ToList();
        Assert.Equal(["second", "first"], mine);
    }

    [Fact]
    public void History_store_treats_a_malformed_file_as_empty_and_writes_over_it()
    {
        var store = new OptimizationHistoryStore();
        // The history folder must exist before the malformed file can be written into it.
        ApplicationPaths.EnsureCreated();
        File.WriteAllText(Path.Combine(ApplicationPaths.History, "optimization-history.json"), "{ not json");

        // Unparseable JSON reads as an empty list, and the next append replaces the file with
        // valid content.
        Assert.Empty(store.List());
        store.Append(new OptimizationHistoryEntry { OptimizerId = "after-corruption" });
        Assert.Equal("after-corruption", Assert.Single(store.List()).OptimizerId);
    }

    [Fact]
    public void Display_store_reloads_history_and_snapshots_replacing_per_name_and_device()
    {
        var store = new DisplayChangeStore();
        var name = "test-" + Guid.NewGuid().ToString("N");
        store.Record(new DisplayApplyResult { Setting = name, Device = @"\\.\DISPLAY1", Before = "60 Hz", After = "144 Hz", Succeeded = true, Verified = true });
        store.SaveSnapshot(new DisplaySnapshot { Name = name, DeviceName = @"\\.\DISPLAY1", Width = 1920 });
        // A name that differs only in case on the same device replaces the 1920 snapshot, while
        // the same name on DISPLAY2 is kept apart. The newest is listed first, giving 3840 then
        // 2560, and Find returns the newest.
        store.SaveSnapshot(new DisplaySnapshot { Name = name.ToUpperInvariant(), DeviceName = @"\\.\DISPLAY1", Width = 2560 });
        store.SaveSnapshot(new DisplaySnapshot { Name = name, DeviceName = @"\\.\DISPLAY2", Width = 3840 });

        var reloaded = new DisplayChangeStore();
        var entry = reloaded.History().First();
        Assert.Equal((name, "60 Hz", "144 Hz"), (entry.Setting, entry.Before, entry.After));
        var snaps = reloaded.Snapshots().Where(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        Assert.Equal([3840, 2560], snaps.Select(s => s.Width));
        Assert.Equal(3840, reloaded.Find(name)!.Width);
    }

    [Fact]
    public void Display_history_keeps_the_200_newest_changes()
    {
        var store = new DisplayChangeStore();
        // Writing 201 records means the oldest, "change 0", is dropped, leaving change 200 down to
        // change 1.
        for (var i = 0; i < 201; i++)
            store.Record(new DisplayApplyResult { Setting = $"change {i}" });

        var history = store.History();
        Assert.Equal(200, history.Count);
        Assert.Equal("change 200", history[0].Setting);
        Assert.Equal("change 1", history[^1].Setting);
    }

    private static string WriteGameSettings(string text)
    {
        // Each call makes its own temp folder, so files never clash.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "GameSettings.ini");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void RainbowSix_reads_and_applies_GameSettings_after_a_backup()
    {
        // The settings are read in the order WindowMode, VSync, NvidiaReflex,
        // RawInputMouseKeyboard; the VSync under [OTHER] sits outside the section being changed
        // and must stay 1.
        const string original = "[DISPLAY_SETTINGS]\r\nWindowMode=1\r\nVSync=1\r\nNvidiaReflex=0\r\n[INPUT]\r\nRawInputMouseKeyboard=0\r\n[OTHER]\r\nVSync=1\r\n";
        var install = new RainbowSixInstall { SettingsPath = WriteGameSettings(original) };
        var backups = new BackupService();
        var service = new RainbowSixService(backups);

        var before = service.Read(install);
        Assert.All(before, s => Assert.True(s.Supported));
        Assert.Equal(["1", "1", "0", "0"], before.Select(s => s.Current));
        Assert.DoesNotContain(before, s => s.Matches);

        var result = service.Apply(install);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal("[DISPLAY_SETTINGS]\r\nWindowMode=0\r\nVSync=0\r\nNvidiaReflex=1\r\n[INPUT]\r\nRawInputMouseKeyboard=1\r\n[OTHER]\r\nVSync=1\r\n", File.ReadAllText(install.SettingsPath!));
        Assert.All(service.Read(install), s => Assert.True(s.Matches));
        // The backup stores the text from before the apply under the id r6-settings.
        Assert.Contains(backups.List(), b => b.RelatedOptimizerId == "r6-settings" && b.PayloadJson.Contains("WindowMode=1"));
    }

    [Fact]
    public void RainbowSix_never_adds_keys_the_file_lacks_and_fails_without_a_file()
    {
        // The file has only VSync and uses plain \n endings; apply changes that value, adds no
        // keys, keeps the endings, and only the one setting reads as supported.
        var install = new RainbowSixInstall { SettingsPath = WriteGameSettings("[DISPLAY_SETTINGS]\nVSync=1\n") };
        var service = new RainbowSixService(new BackupService());

        Assert.True(service.Apply(install).Succeeded);
        Assert.Equal("[DISPLAY_SETTINGS]\nVSync=0\n", File.ReadAllText(install.SettingsPath!));
        Assert.Single(service.Read(install), s => s.Supported);

        // An install with no settings path fails with a not-found message instead of throwing.
        var missing = service.Apply(new RainbowSixInstall());
        Assert.False(missing.Succeeded);
        Assert.Contains("GameSettings.ini was not found", missing.Message);
    }

    /// <summary>
    /// The parser takes the first index line by its value format rather than its label, so German
    /// labels work too; 0x0000000a gives 10, not the 5 on the line after it. Output with no index
    /// line gives null.
    /// </summary>
    [Theory]
    [InlineData("    Minimum Possible Setting: 0x00000000\r\n    Maximum Possible Setting: 0x00000064\r\n    Possible Settings increment: 0x00000001\r\n    Possible Settings units: %\r\n  Aktueller Wechselstrom-Einstellungsindex: 0x0000000a\r\n  Aktueller Gleichstrom-Einstellungsindex: 0x00000005\r\n", 10)]
    [InlineData("Invalid Parameters -- try \"/?\" for help", null)]
    public void PowerPlan_parses_the_current_AC_index_whatever_the_language(string raw, int? expected)
        => Assert.Equal(expected, PowerPlanService.ParseIndex(raw));

    /// <summary>
    /// Units are powers of 1024 and stop at GB: 17072495616 / 1024^3 ≈ 15.9, and 5497558138880 is
    /// 5120 GB, not TB.
    /// </summary>
    [Theory]
    [InlineData(512L, "512 B")]
    [InlineData(17072495616L, "15.9 GB")]
    [InlineData(5497558138880L, "5120.0 GB")]
    public void Bytes_are_formatted_in_binary_units_up_to_GB(long bytes, string expected)
    {
        // The invariant culture fixes the decimal point as '.'; the old culture is restored even
        // if the assertion fails.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, HardwareDetector.FormatBytes(bytes)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Ping_returns_one_sample_per_attempt_and_only_cancellation_throws()
    {
        // Three attempts give three samples whether or not the pings succeed; only an already
        // cancelled token makes the call throw.
        var samples = await NetworkDiagnostics.PingAsync("127.0.0.1", 3, CancellationToken.None);
        Assert.Equal(3, samples.Count);
        Assert.All(samples, s => Assert.Equal("127.0.0.1", s.Host));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NetworkDiagnostics.PingAsync("127.0.0.1", 3, new CancellationToken(true)));
    }

    [Fact]
    public void Adapters_leave_out_loopback_so_the_first_Up_entry_is_a_real_link()
        => Assert.DoesNotContain(NetworkDiagnostics.Adapters(), a => a.Type == "Loopback");

    [Fact]
    public void Processes_are_listed_largest_working_set_first_with_this_process_among_them()
    {
        // The snapshot includes the test process itself and is sorted by working set, largest
        // first.
        var processes = ProcessInspector.Snapshot();
        Assert.Contains(processes, p => p.Pid == Environment.ProcessId);
        Assert.Equal(processes.OrderByDescending(p => p.WorkingSet).Select(p => p.Pid), processes.Select(p => p.Pid));
    }

    [Fact]
    public void Ram_clean_reports_a_failure_and_keeps_it_when_memory_cannot_be_read()
    {
        var ram = new RamCacheService();
        // This branch is reached only where memory cannot be read; the failed result is kept as
        // LastResult.
        if (ram.Read().Ok) return; // only Windows reads memory; there the clean is a real one
        var result = ram.Clean(CancellationToken.None);
        Assert.False(result.Succeeded);
        Assert.Equal("memory_unreadable", result.ErrorCode);
        Assert.Same(result, ram.LastResult);
    }

    [Fact]
    public void Colour_values_are_clamped_and_a_neutral_ramp_is_linear()
    {
        // Brightness 140 becomes 100, contrast -5 becomes 0, red 101 becomes 100, gamma 9 becomes
        // 2.5, and vibrance 130 becomes VibranceMax 100.
        var values = new ColorValues { Brightness = 140, Contrast = -5, Red = 101, Gamma = 9, DigitalVibrance = 130, VibranceMin = 0, VibranceMax = 100 };
        DisplayColorService.Clamp(values, new ColorCapabilities());
        Assert.Equal((100, 0, 100, 2.5, 100), (values.Brightness, values.Contrast, values.Red, values.Gamma, values.DigitalVibrance));

        // Neutral values give an identity ramp of three 256-entry channels, where entry i is
        // i*257, so 255 maps to 65535.
        var ramp = DisplayColorService.BuildRamp(new ColorValues(), new ColorCapabilities());
        for (var i = 0; i < 256; i++)
            Assert.All(new[] { ramp[i], ramp[256 + i], ramp[512 + i] }, v => Assert.Equal(i * 257, v));
    }

    [Fact]
    public void Colour_profiles_round_trip_and_presets_leave_saturation_neutral_without_vibrance()
    {
        var nvidia = new NvidiaSettingsService(new DisplayChangeStore());
        var color = new DisplayColorService(nvidia, new DisplayChangeStore());
        var name = "test-" + Guid.NewGuid().ToString("N");
        // Profiles saved and then loaded keep their brightness and gamma.
        color.SaveProfiles([new ColorProfile { Name = name, Values = new ColorValues { Brightness = 61, Gamma = 1.3 } }]);

        var loaded = Assert.Single(color.LoadProfiles(), p => p.Name == name);
        Assert.Equal((61, 1.3), (loaded.Values.Brightness, loaded.Values.Gamma));

        // When saturation is unsupported, all four built-in presets keep it at the neutral 50.
        var presets = color.BuiltInPresets(new ColorCapabilities { Saturation = SettingCapability.Unsupported });
        Assert.Equal(["Default", "Gaming", "FPS", "Competitive"], presets.Select(p => p.Name));
        Assert.All(presets, p => Assert.True(p.BuiltIn && p.Values.Saturation == 50));
    }

    [Fact]
    public void Nvidia_setting_can_be_applied_only_when_read_as_supported_with_options()
    {
        // CanApply needs a Supported capability and at least one option; ReadOnly, or no options
        // at all, blocks it.
        var option = new[] { new NvidiaDrsOption { Value = 1, Label = "On" } };
        Assert.True(new NvidiaDrsSetting { Capability = SettingCapability.Supported, Options = option }.CanApply);
        Assert.False(new NvidiaDrsSetting { Capability = SettingCapability.ReadOnly, Options = option }.CanApply);
        Assert.False(new NvidiaDrsSetting { Capability = SettingCapability.Supported }.CanApply);
    }

    // The driver checks the size packed into each structure's version word.
    [Theory]
    [InlineData(typeof(NvDrsSetting), 12320)]
    [InlineData(typeof(NvMemoryInfo), 24)]
    [InlineData(typeof(NvPstates), 72)]
    [InlineData(typeof(NvThermal), 68)]
    [InlineData(typeof(NvClocks), 264)]
    public void Nvapi_structures_have_the_native_sizes(Type type, int size)
        => Assert.Equal(size, Marshal.SizeOf(type));
}
