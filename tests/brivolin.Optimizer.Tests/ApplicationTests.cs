/*
 * Covers application-layer state that outlives a single object: how the API address is resolved
 * from environment variables, the client channel and a local config file, and how static settings
 * stores, crosshair settings and sessions feed the entitlement rules. Most of this reads process
 * environment or files under ApplicationPaths. A module initializer therefore moves the per-user
 * data folder into a temp directory on non-Windows systems before any test runs. Tests that change
 * the API variables share one collection so they never overlap.
 */
using System.Runtime.CompilerServices;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using Xunit;

namespace brivolin.Optimizer.Tests;

/// <summary>
/// Tests that set BRIVOLIN_API_URL / BRIVOLIN_CLIENT_CHANNEL belong to this collection so they
/// never run in parallel with each other.
/// </summary>
[Collection("ApiEnvironment")]
public class ApplicationTests
{
    /// <summary>ApplicationPaths lives under LocalApplicationData; point it at a temp folder.</summary>
    [ModuleInitializer]
    internal static void UseTempProfile()
    {
        // On Windows the profile folder comes from the OS and is left alone; the variable below
        // only steers LocalApplicationData on other systems.
        if (OperatingSystem.IsWindows()) return;
        // GetFolderPath answers "" for a folder that does not exist, so it is created first.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brivolin-tests-" + Guid.NewGuid().ToString("N")));
        // The module initializer runs when the assembly loads, so the variable is in place before
        // any code reads ApplicationPaths.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root.FullName);
        // The folder is deleted at process exit; any error is swallowed, since nothing can report
        // it by then.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { root.Delete(true); } catch { } };
    }

    /// <summary>
    /// Rows: the environment variable beats a saved file; an https file gets a trailing slash;
    /// outside Development, a localhost or plain http file yields an empty URL; in Development an
    /// http localhost file is kept; with no file, Development falls back to DevelopmentUrl.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5000", null, "https://api.example.test/", "http://127.0.0.1:5000/")]
    [InlineData(null, null, "https://api.example.test", "https://api.example.test/")]
    [InlineData(null, null, "https://localhost:7182/", "")]
    [InlineData(null, null, "http://api.example.test/", "")]
    [InlineData(null, "Development", "http://localhost:5000/", "http://localhost:5000/")]
    [InlineData(null, "Development", null, ApiOptions.DevelopmentUrl)]
    public void ApiOptions_Load_prefers_env_then_file_and_applies_production_rules_to_files(
        string? env, string? channel, string? file, string expected)
    {
        var configFile = Path.Combine(ApplicationPaths.Config, "api.json");
        try
        {
            // Setting null removes the variable, so rows with null run as if it were never set.
            Environment.SetEnvironmentVariable(ApiOptions.ApiUrlEnv, env);
            Environment.SetEnvironmentVariable(ApiOptions.ChannelEnv, channel);
            // A null file row deletes the config so Load sees no file.
            if (file is null) File.Delete(configFile);
            else ApiOptions.SaveLocal(file);

            Assert.Equal(expected, ApiOptions.Load().BaseUrl);
        }
        finally
        {
            // Both variables and the file are cleared even on failure, so no later test inherits
            // them.
            Environment.SetEnvironmentVariable(ApiOptions.ApiUrlEnv, null);
            Environment.SetEnvironmentVariable(ApiOptions.ChannelEnv, null);
            File.Delete(configFile);
        }
    }

    [Fact]
    public void FreeSlotStore_keeps_only_the_first_ten_assignments()
    {
        // Twelve ids are saved, and only tweak-1 through tweak-10 survive the reload.
        FreeSlotStore.SaveCachedAssignments(Enumerable.Range(1, 12).Select(i => "tweak-" + i));

        var loaded = FreeSlotStore.LoadCachedAssignments();

        Assert.Equal(10, loaded.Count);
        Assert.DoesNotContain("tweak-11", loaded);
    }

    [Fact]
    public void FreeSlotStore_ui_settings_reload_from_disk()
    {
        // AutoCleanRam is true when SaveUi runs and false afterwards; getting true back after
        // LoadMotion shows that SaveUi persists it too.
        FreeSlotStore.AutoCleanRam = true;
        FreeSlotStore.SaveUi(ambient: false, reduced: true, email: "user@example.test", intensity: "Low", page: false, text: true, cards: false, background: false);
        // These in-memory changes come after the save, so LoadMotion has to overwrite them with
        // the values on disk.
        FreeSlotStore.MotionIntensity = "High";
        FreeSlotStore.PageTransitions = FreeSlotStore.CardAnimations = FreeSlotStore.BackgroundEffects = true;
        FreeSlotStore.AutoCleanRam = false;

        FreeSlotStore.LoadMotion();

        Assert.False(FreeSlotStore.AmbientEnabled());
        Assert.True(FreeSlotStore.RuntimeReducedMotion);
        Assert.Equal("user@example.test", FreeSlotStore.RememberedEmail());
        Assert.Equal("Low", FreeSlotStore.MotionIntensity);
        Assert.False(FreeSlotStore.PageTransitions);
        Assert.False(FreeSlotStore.CardAnimations);
        Assert.False(FreeSlotStore.BackgroundEffects);
        Assert.True(FreeSlotStore.AutoCleanRam);
    }

    [Fact]
    public void CrosshairLocalStore_reloads_settings_clamped_to_overlay_ranges()
    {
        // Size 250 is clamped to 100 and rotation 370 to 360, the unknown colour "blue" falls back
        // to the default, and gap 7 is within range and kept.
        CrosshairLocalStore.SaveSettings(new CrosshairSettings { SelectedId = "tactical-plus", Size = 250, Rotation = 370, Color = "blue", Gap = 7 });

        var loaded = CrosshairLocalStore.LoadSettings();

        Assert.Equal("tactical-plus", loaded.SelectedId);
        Assert.Equal(7, loaded.Gap);
        Assert.Equal(100, loaded.Size);
        Assert.Equal(360, loaded.Rotation);
        Assert.Equal(CrosshairCatalog.DefaultColor, loaded.Color);
    }

    /// <summary>
    /// Rows: no session gives Free access; a plain User gets Free; a User with IsPro gets Premium;
    /// the Pro role gets Premium; Admin gets Admin access; all but the first two may use premium
    /// items.
    /// </summary>
    [Theory]
    [InlineData(null, false, CrosshairAccess.Free, false)]
    [InlineData("User", false, CrosshairAccess.Free, false)]
    [InlineData("User", true, CrosshairAccess.Premium, true)]
    [InlineData("Pro", false, CrosshairAccess.Premium, true)]
    [InlineData("Admin", false, CrosshairAccess.Admin, true)]
    public void Entitlements_follow_the_session_role_and_pro_flag(string? role, bool isPro, CrosshairAccess access, bool premium)
    {
        var store = new TokenStore();
        // With persistence off, Load still returns the tokens saved to this store, which is what
        // the assertions rely on.
        store.SetPersist(false);
        if (role is not null) store.Save(new AuthTokens { AccessToken = "a", Role = role, IsPro = isPro });
        var entitlements = new EntitlementService();
        var tokens = store.Load();

        Assert.Equal(access, entitlements.Access(tokens));
        Assert.Equal(premium, entitlements.CanUsePremiumCrosshair(tokens));
        // A premium module is usable exactly when premium access is, and a non-premium one is
        // usable by everyone, even with no session.
        Assert.Equal(premium, entitlements.CanUse(new FakeOptimization(premium: true), tokens, new FeatureFlags()));
        Assert.True(entitlements.CanUse(new FakeOptimization(premium: false), tokens, new FeatureFlags()));
    }

    [Fact]
    public void Experimental_tweaks_stay_blocked_for_admins_until_the_flag_is_on()
    {
        var admin = new AuthTokens { Role = "Admin" };
        var tweak = new FakeOptimization(premium: false, experimental: true);
        var entitlements = new EntitlementService();

        // An experimental tweak stays blocked even for an admin until
        // ExperimentalOptimizersEnabled is set.
        Assert.False(entitlements.CanUse(tweak, admin, new FeatureFlags()));
        Assert.True(entitlements.CanUse(tweak, admin, new FeatureFlags { ExperimentalOptimizersEnabled = true }));
    }

    [Fact]
    public async Task Update_download_refuses_a_non_https_address_without_fetching()
    {
        // A plain http address is refused before any request is made, returning false, the message
        // and an empty path.
        var (ok, message, path) = await new UpdateClient().DownloadInstallerAsync(
            new UpdateInfo { DownloadUrl = "http://127.0.0.1:9/setup.exe" }, new Progress<(int, string)>());

        Assert.False(ok);
        Assert.Equal("No HTTPS download URL is published yet.", message);
        Assert.Empty(path);
    }

    /// <summary>
    /// Aliases map to their section; an unknown page passes through unchanged and still resolves to
    /// a section with that same id.
    /// </summary>
    [Theory]
    [InlineData("TweaksFavorites", "Optimizer", "Optimizer")]
    [InlineData("Windows", "Tweak", "Tweak")]
    [InlineData("Apps", "Apps", "App & Installer")]
    [InlineData("Nowhere", "Nowhere", "Nowhere")]
    public void PageCatalog_maps_aliases_to_their_section(string page, string canonical, string id)
    {
        Assert.Equal(canonical, PageCatalog.Canonical(page));
        Assert.Equal(id, PageCatalog.Resolve(page).Id);
    }

    /// <summary>
    /// Only the flags matter to the entitlement checks; every async member throws, so any test that
    /// reached detection or apply would fail.
    /// </summary>
    private sealed class FakeOptimization(bool premium, bool experimental = false) : IOptimization
    {
        public string Id => "fake";
        public string Name => "Fake";
        public string Category => "Test";
        public string Description => string.Empty;
        public RiskLevel RiskLevel => RiskLevel.Low;
        public bool RequiresAdministrator => false;
        public bool RequiresRestart => false;
        public bool IsExperimental => experimental;
        public bool IsPremium => premium;
        public IReadOnlyList<OptimizationProfileKind> Profiles => [];
        public Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
