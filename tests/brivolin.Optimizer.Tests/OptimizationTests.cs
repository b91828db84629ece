/*
 * Checks how an optimization runs through its lifecycle. Through OptimizationEngine, an apply is
 * always followed by a verify, and the outcome of the pair is what lands in the history store. For
 * the game ini module, the test also shows that detect, apply, verify and rollback rewrite only
 * the one setting and then restore the file byte for byte. The ini test redirects XDG_DATA_HOME
 * for the whole process, so these tests run in a collection with parallel execution turned off.
 */
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;
using Xunit;

namespace brivolin.Optimizer.Tests;

// FortniteDetector finds GameUserSettings.ini under the per-user local data folder (XDG_DATA_HOME here,
// %LOCALAPPDATA% on Windows); the test points it at a temp folder, so nothing else may run meanwhile.
[CollectionDefinition(nameof(LocalDataFolder), DisableParallelization = true)]
public class LocalDataFolder;

[Collection(nameof(LocalDataFolder))]
public class OptimizationTests
{
    /// <summary>
    /// Apply always succeeds while verify always reports the setting still off, and every call is
    /// logged in Steps. The random Id keeps its history entries apart from those of other runs.
    /// </summary>
    sealed class UnverifiedModule() : OptimizationBase("test-" + Guid.NewGuid().ToString("N"), "Unverified", "Performance", "", RiskLevel.Low)
    {
        public List<string> Steps { get; } = [];
        public override Task<OptimizationDetectionResult> DetectAsync(CancellationToken ct) => Task.FromResult(Detected(true, false, true, "off", "on", ""));
        public override Task<OptimizationResult> ApplyAsync(CancellationToken ct) { Steps.Add("apply"); return Task.FromResult(OptimizationResult.Ok(Id, "off", "on", "applied")); }
        public override Task<OptimizationVerificationResult> VerifyAsync(CancellationToken ct) { Steps.Add("verify"); return Task.FromResult(new OptimizationVerificationResult { OptimizerId = Id, Verified = false, ActualState = "off", Message = "still off" }); }
        public override Task<OptimizationResult> RollbackAsync(CancellationToken ct) => Task.FromResult(OptimizationResult.Ok(Id, "on", "off", "rolled back"));
    }

    [Fact]
    public async Task Engine_apply_runs_verify_and_records_a_failed_verify_as_failure_in_history()
    {
        var module = new UnverifiedModule();
        var history = new OptimizationHistoryStore();
        var engine = new OptimizationEngine([module], history);

        var result = await engine.ApplyAsync(module, CancellationToken.None);

        // The engine calls verify right after apply, in that order.
        Assert.Equal(["apply", "verify"], module.Steps);
        // A successful apply whose verify fails counts as a failed apply, both in the result and
        // in the history entry.
        Assert.False(result.Succeeded);
        var entry = Assert.Single(history.List(), e => e.OptimizerId == module.Id);
        Assert.Equal("Apply", entry.Action);
        Assert.False(entry.Succeeded);
    }

    /// <summary>
    /// Rows: a line after the key survives; a file lacking FullscreenMode gets it added, and its
    /// unterminated last line gains a CRLF; a key that merely ends in FullscreenMode is left as it
    /// is.
    /// </summary>
    [Theory]
    [InlineData("[/Script/FortniteGame.FortGameUserSettings]\r\nFullscreenMode=1\r\nResolutionSizeX=1920\r\n", "ResolutionSizeX=1920\r\n")]
    [InlineData("[/Script/FortniteGame.FortGameUserSettings]\r\nResolutionSizeY=1080", "ResolutionSizeY=1080\r\n")]
    [InlineData("[/Script/FortniteGame.FortGameUserSettings]\r\nLastConfirmedFullscreenMode=1\r\nPreferredFullscreenMode=0\r\nFullscreenMode=1\r\n", "LastConfirmedFullscreenMode=1\r\n")]
    public async Task FortniteIni_detect_apply_verify_rollback_round_trips_the_file(string original, string keptLine)
    {
        var backups = new BackupService();
        var root = Directory.CreateTempSubdirectory().FullName;
        var config = Directory.CreateDirectory(Path.Combine(root, "FortniteGame", "Saved", "Config", "WindowsClient")).FullName;
        var ini = Path.Combine(config, "GameUserSettings.ini");
        File.WriteAllText(ini, original);
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The detector looks under this folder, so it finds the temp ini; the old value is put
        // back in the finally block.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            var module = new FortniteIniOptimization(backups);
            var before = await module.DetectAsync(CancellationToken.None);
            Assert.True(before.IsSupported);
            Assert.False(before.IsApplied);

            Assert.True((await module.ApplyAsync(CancellationToken.None)).Succeeded);
            // The leading newline ties the match to a whole line, so LastConfirmedFullscreenMode
            // cannot satisfy it.
            Assert.Contains("\nFullscreenMode=0\r\n", File.ReadAllText(ini));
            Assert.Contains(keptLine, File.ReadAllText(ini));
            Assert.True((await module.VerifyAsync(CancellationToken.None)).Verified);

            Assert.True((await module.RollbackAsync(CancellationToken.None)).Succeeded);
            // Rollback restores the exact original text, including a missing final newline.
            Assert.Equal(original, File.ReadAllText(ini));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            Directory.Delete(root, true);
        }
    }
}
