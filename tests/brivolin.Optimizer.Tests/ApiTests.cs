/*
 * Runs the client's API service layer end to end against the server that ApiServerFixture starts
 * once for this class and shares across all of its tests. Each test gets its own ClientApp on the
 * fixture's BaseUrl, either a fresh one with no session or a signed-in one from NewUserAsync, so
 * token stores never collide. Admin work goes through the fixture's Admin client. The fixture also
 * offers hooks the client cannot reach: LatestCodeAsync reads a verification code, Raw posts to
 * stub endpoints such as session expiry, and PayAsync marks an order paid so checkout and donation
 * state can move. Data a test later searches for carries a fresh GUID, so tests on the one server
 * do not see each other's records.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;
using Xunit;

namespace brivolin.Optimizer.Tests;

/// <summary>The jobs that talk to the product's API, run through the client code against the replacement server.</summary>
public sealed class ApiTests(ApiServerFixture server) : IClassFixture<ApiServerFixture>
{
    /// <summary>
    /// Every call here runs uncancelled; cancellation is tested only through its own token source.
    /// </summary>
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Fixed bytes uploaded as a crosshair image; the preview download later has to return exactly
    /// these bytes.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52];

    [Fact]
    public async Task Register_verify_sign_in_me_and_sign_out()
    {
        // A fresh ClientApp has no stored session.
        var app = new ClientApp(server.BaseUrl);
        // The N format gives 32 hex digits with no dashes, so each run registers an address the
        // server has not seen.
        var email = $"new{Guid.NewGuid():N}@test.local";

        var registered = await app.Auth.RegisterAsync(new RegisterRequest(email, "Secret-12345", "New"), Ct);
        // When verification is required, registering must not store tokens; a session appears only
        // after the code is accepted.
        Assert.True(registered.Value!.VerificationRequired);
        Assert.Null(app.Store.Load());

        // The code is read from the server through the fixture, since no mail is delivered in
        // tests.
        var verified = await app.Auth.VerifyEmailAsync(email, await server.LatestCodeAsync(email), Ct);
        Assert.True(verified.Value!.EmailVerified);
        // Signing out here means the login below starts with no session, so it proves that a
        // password sign-in stores the tokens on its own.
        await app.Auth.LogoutAsync(Ct);

        var signedIn = await app.Auth.LoginAsync(new LoginRequest(email, "Secret-12345"), Ct);
        Assert.True(signedIn.Succeeded, signedIn.Message);
        Assert.Equal(email, app.Store.Load()!.Email);
        var me = await app.Auth.MeAsync(Ct);
        // A newly registered account has the role "User".
        Assert.Equal(("New", "User"), (me.Value!.DisplayName, me.Value.Role));
        await app.Auth.RefreshProviderStatusAsync(Ct);
        // IsConfigured is static, so refreshing provider status on this one app sets it for both
        // PKCE clients across the whole test process.
        Assert.True(GooglePkceClient.IsConfigured && DiscordPkceClient.IsConfigured);

        // A call cancelled before it starts must not be read as the server being unreachable:
        // IsOffline stays false, and the next call with a live token still succeeds.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await app.Auth.MeAsync(cancelled.Token);
        Assert.False(app.Api.IsOffline);
        Assert.True((await app.Auth.MeAsync(Ct)).Succeeded);

        await app.Auth.LogoutAsync(Ct);
        // Signing out clears the token store.
        Assert.Null(app.Store.Load());
    }

    [Fact]
    public async Task Expired_access_token_is_refreshed_once_and_the_call_retried()
    {
        // NewUserAsync returns a signed-in app together with that user's e-mail and password.
        var (app, email, _) = await server.NewUserAsync();
        var before = app.Store.Load()!;
        var (access, refresh) = (before.AccessToken, before.RefreshToken);
        var expired = false;
        // The flag stays false unless the client gives up on the session, so the assertion below
        // proves the refresh worked.
        app.Api.SessionExpired += () => expired = true;
        (await server.Raw.PostAsJsonAsync("stub/sessions/expire", new { accessToken = access })).EnsureSuccessStatusCode();

        // The access token was expired on the server, so this call has to refresh with the stored
        // refresh token and then retry. Both tokens are replaced in the store, and the retried
        // call still returns this user.
        var me = await app.Auth.MeAsync(Ct);

        Assert.Equal(email, me.Value!.Email);
        Assert.False(expired);
        Assert.NotEqual(access, app.Store.Load()!.AccessToken);
        Assert.NotEqual(refresh, app.Store.Load()!.RefreshToken);
    }

    [Fact]
    public async Task Overlapping_calls_after_expiry_wait_for_one_refresh_and_keep_the_session()
    {
        var (app, _, _) = await server.NewUserAsync();
        var expired = 0;
        // Interlocked is used because the three calls below run concurrently and any of them could
        // raise the event.
        app.Api.SessionExpired += () => Interlocked.Increment(ref expired);
        (await server.Raw.PostAsJsonAsync("stub/sessions/expire", new { accessToken = app.Store.Load()!.AccessToken })).EnsureSuccessStatusCode();

        // The three calls are started without awaiting, so all of them meet the expired token at
        // once. The test expects every one to return 200 and SessionExpired never to fire, which
        // holds when they share one refresh rather than each spending the refresh token.
        var me = app.Auth.MeAsync(Ct);
        var account = app.Auth.AccountSnapshotAsync(Ct);
        var subscription = app.Billing.MySubscriptionAsync(Ct);
        await Task.WhenAll(me, account, subscription);

        Assert.Equal((200, 200, 200), (me.Result.Status, account.Result.Status, subscription.Result.Status));
        Assert.Equal(0, expired);
    }

    [Theory]
    [InlineData("known", "Wrong-password-1", 401, "Wrong e-mail or password.")]
    [InlineData("", "Secret-12345", 400, "Enter your e-mail address.")]
    public async Task Sign_in_is_refused_with_the_servers_message(string who, string password, int status, string message)
    {
        // The user is created only so that the "known" row has a registered address; the app below
        // is a separate one with no session.
        var (_, email, _) = await server.NewUserAsync();
        var app = new ClientApp(server.BaseUrl);

        // "known" stands for that registered e-mail; any other value is sent as it is, so the
        // empty string gets the server's 400 validation message.
        var result = await app.Auth.LoginAsync(new LoginRequest(who == "known" ? email : who, password), Ct);

        Assert.Equal((status, message), (result.Status, result.Message));
        // A refused sign-in stores nothing.
        Assert.Null(app.Store.Load());
    }

    [Fact]
    public async Task Account_snapshot_and_change_password()
    {
        var (app, email, password) = await server.NewUserAsync();

        var snapshot = await app.Auth.AccountSnapshotAsync(Ct);
        // A new account has a password set and is on the Free plan.
        Assert.Equal((email, true, "Free"), (snapshot.Value!.Email, snapshot.Value.PasswordSet, snapshot.Value.Plan));
        // The session NewUserAsync opened shows up as an unrevoked entry.
        Assert.Contains(snapshot.Value.Sessions, s => !s.Revoked);

        var wrong = await app.Auth.ChangePasswordAsync(new ChangePasswordRequest("Not-my-password-1", "Newer-secret-99"), Ct);
        // A wrong current password is answered with 400 and the server's own message.
        Assert.Equal((400, "The current password is wrong."), (wrong.Status, wrong.Message));
        var changed = await app.Auth.ChangePasswordAsync(new ChangePasswordRequest(password, "Newer-secret-99"), Ct);
        Assert.True(changed.Succeeded, changed.Message);

        // The new password is proven by signing in on a separate ClientApp.
        Assert.True((await new ClientApp(server.BaseUrl).Auth.LoginAsync(new LoginRequest(email, "Newer-secret-99"), Ct)).Succeeded);
    }

    [Fact]
    public async Task Checkout_stays_unpaid_until_paid_then_sync_gives_premium()
    {
        var (app, email, password) = await server.NewUserAsync();
        // EntitlementService judges pro status from the stored tokens it is handed, not by asking
        // the server.
        var entitlements = new EntitlementService();

        var offer = await app.Billing.CurrentOfferAsync(Ct);
        Assert.True(offer.Value!.Available && offer.Value.Id != Guid.Empty);
        var checkout = await app.Billing.SubscribeAsync(offer.Value.Id, Ct);
        Assert.False(string.IsNullOrWhiteSpace(checkout.Value!.ApprovalUrl));

        // Before payment the order sits in the checkout state with premium inactive, and a sync at
        // that point must not grant pro.
        var pending = await app.Billing.CheckoutStatusAsync(checkout.Value.PayPalOrderId, Ct);
        Assert.Equal(("PAYPAL_CHECKOUT", false), (pending.Value!.Status, pending.Value.PremiumActive));
        await app.Billing.SyncAsync(Ct);
        Assert.False((await app.Billing.MySubscriptionAsync(Ct)).Value!.IsPro);
        Assert.False(entitlements.IsPro(app.Store.Load()));

        // The fixture marks the order paid; after this the sync succeeds and the subscription
        // reports pro.
        await server.PayAsync(checkout.Value.PayPalOrderId);
        Assert.True((await app.Billing.SyncAsync(Ct)).Succeeded);

        Assert.True((await app.Billing.MySubscriptionAsync(Ct)).Value!.IsPro);
        // The entitlement check is asserted only after a fresh sign-in, which replaces the stored
        // tokens with ones issued after payment.
        await app.Auth.LoginAsync(new LoginRequest(email, password), Ct);
        Assert.True(entitlements.IsPro(app.Store.Load()));
    }

    [Fact]
    public async Task Free_pool_draw_marks_the_programs_modules_for_a_free_user()
    {
        // The admin draws three tweak ids into the free pool before the user is created, so the
        // user's snapshot carries that draw.
        var drawn = await server.Admin.Billing.RandomizeFreePoolAsync(3, Ct);
        Assert.True(drawn.Succeeded, drawn.Message);
        var (user, _, _) = await server.NewUserAsync();

        var freeIds = (await user.Auth.AccountSnapshotAsync(Ct)).Value!.FreeTweakIds;

        // Modules are matched to the drawn ids without regard to case; exactly three matches means
        // every drawn id names one of the program's modules.
        var modules = OptimizationCatalog.Create(new BackupService(), new PowerPlanService(), new RamCacheService());
        Assert.Equal(3, modules.Count(m => freeIds.Contains(m.Id, StringComparer.OrdinalIgnoreCase)));
    }

    [Fact]
    public async Task Crosshair_library_lists_an_upload_with_its_preview()
    {
        var created = await server.Admin.Billing.CreateAdminCrosshairAsync(
            new { name = "Test Dot", category = "Dot", isFree = false, isPremium = true, enabled = true, sortOrder = 1 }, Ct);
        var id = created.Value!.Id;
        // The image is posted as a file field named "file", and the response already reports that
        // the crosshair has a preview.
        var uploaded = await server.Admin.Api.SendFileAsync<AdminCrosshairItem>($"api/admin/crosshairs/{id}/image", "file", Png, "crosshair.png", "image/png", Ct);
        Assert.True(uploaded.Value!.HasPreview);
        var (user, _, _) = await server.NewUserAsync();

        var library = await user.Billing.CrosshairLibraryAsync(Ct);
        // A premium crosshair is listed for an ordinary user but flagged as needing premium.
        var item = Assert.Single(library.Value!.Items, x => x.Id == id);
        Assert.True(item.RequiresPremium);
        Assert.Equal(Png, (await user.Billing.CrosshairPreviewAsync(id, Ct)).Value);
    }

    [Fact]
    public async Task Announcements_and_donation_leaders()
    {
        // The first 8 hex digits of a GUID make the title unique among announcements other tests
        // create.
        var title = "Notice " + Guid.NewGuid().ToString("N")[..8];
        await server.Admin.Billing.CreateAnnouncementAsync(new Announcement { Title = title, Body = "Servers restart at 6." }, Ct);
        var (user, _, _) = await server.NewUserAsync("Generous");

        Assert.Contains((await user.Billing.AnnouncementsAsync(Ct)).Value!, a => a.Title == title);

        // The reply is read as raw JSON, since the test needs only its orderId.
        var order = await user.Billing.DonationCheckoutAsync<JsonElement>(7.5m, true, Ct);
        var orderId = order.Value.GetProperty("orderId").GetString()!;
        // Projects the leaderboard reply into (display name, amount) pairs.
        static IEnumerable<(string?, decimal)> Leaders(JsonElement e) =>
            e.GetProperty("leaders").EnumerateArray().Select(l => (l.GetProperty("displayName").GetString(), l.GetProperty("amount").GetDecimal()));
        // An unpaid donation is not on the board; after PayAsync it appears with the exact amount.
        Assert.DoesNotContain(Leaders((await user.Billing.DonationLeadersAsync<JsonElement>(Ct)).Value), l => l.Item1 == "Generous");
        await server.PayAsync(orderId);
        Assert.Contains(("Generous", 7.5m), Leaders((await user.Billing.DonationLeadersAsync<JsonElement>(Ct)).Value));
    }

    [Fact]
    public async Task Admin_sign_in_is_refused_for_a_user_and_accepted_for_the_admin()
    {
        var (_, email, password) = await server.NewUserAsync();
        var app = new ClientApp(server.BaseUrl);

        // An ordinary user's credentials get 403 from the admin sign-in, and nothing is stored.
        var refused = await app.Auth.AdminLoginAsync(email, password, Ct);
        Assert.Equal(403, refused.Status);
        Assert.Null(app.Store.Load());

        var admin = await app.Auth.AdminLoginAsync(ApiServerFixture.AdminUser, server.AdminPassword, Ct);
        Assert.True(admin.Succeeded, admin.Message);
        // The stored admin session passes the IsAdmin check.
        Assert.True(new EntitlementService().IsAdmin(app.Store.Load()));
    }

    [Fact]
    public async Task Admin_finds_a_user_and_changes_role_and_status()
    {
        var (_, email, _) = await server.NewUserAsync();
        var admin = server.Admin.Billing;

        // The e-mail is unique, so searching by it yields exactly one user.
        var page = await admin.AdminUsersAsync(Ct, q: email);
        var id = Assert.Single(page.Value!.Items).Id;

        Assert.True((await admin.AdminChangeRoleAsync(id, "Pro", Ct)).Succeeded);
        Assert.True((await admin.AdminUserStatusAsync(id, "SUSPENDED", Ct, "test")).Succeeded);

        var detail = await admin.AdminUserAsync(id, Ct);
        // Both the role change and the suspension are visible when the user is read back.
        Assert.Equal(("Pro", "SUSPENDED"), (detail.Value!.Role, detail.Value.AccountStatus));
    }

    [Fact]
    public async Task Admin_setting_reaches_the_remote_config_and_its_snapshot_restores_it()
    {
        var admin = server.Admin.Billing;
        const string key = "maintenance.message";
        // The value is kept so the snapshot and the restore can be compared against it.
        var before = (await admin.AdminSettingsAsync("MAINTENANCE", Ct)).Value!.Single(s => s.Key == key).Value;

        Assert.Equal("Back at 6", (await admin.SaveAdminSettingAsync(key, "Back at 6", null, Ct)).Value!.Value);
        // The remote config is read through the admin's API client; after a refresh the saved
        // setting appears as the shell's maintenance message.
        var config = new RemoteConfigClient(server.Admin.Api);
        Assert.True((await config.RefreshAsync(Ct)).Succeeded);
        Assert.Equal("Back at 6", config.Current.Shell.Maintenance.Message);

        // The first snapshot listed for the key holds the value from before the save, and
        // restoring it brings that value back.
        var snapshot = (await admin.SnapshotsAsync("setting", key, Ct)).Value!.First();
        Assert.Equal(before, snapshot.Value);
        Assert.True((await admin.RestoreSnapshotAsync(snapshot.Id, Ct)).Succeeded);
        // A null category lists all settings.
        Assert.Equal(before, (await admin.AdminSettingsAsync(null, Ct)).Value!.Single(s => s.Key == key).Value);
    }

    [Fact]
    public async Task Admin_creates_edits_and_deletes_an_announcement()
    {
        var admin = server.Admin.Billing;

        // The returned announcement is edited in place and sent back, so the id from creation is
        // kept.
        var created = (await admin.CreateAnnouncementAsync(new Announcement { Title = "Draft", Body = "x" }, Ct)).Value!;
        created.Title = "Final";
        Assert.Equal("Final", (await admin.SaveAnnouncementAsync(created, Ct)).Value!.Title);
        Assert.Contains((await admin.AdminAnnouncementsAsync(Ct)).Value!, a => a.Id == created.Id && a.Title == "Final");

        Assert.True((await admin.DeleteAnnouncementAsync(created.Id, Ct)).Succeeded);
        // After deletion the admin list no longer contains the id.
        Assert.DoesNotContain((await admin.AdminAnnouncementsAsync(Ct)).Value!, a => a.Id == created.Id);
    }

    [Fact]
    public async Task Admin_searches_and_exports_the_logs()
    {
        var (_, email, _) = await server.NewUserAsync();
        var admin = server.Admin.Billing;

        var page = await admin.AdminLogsAsync(email, "All", "Newest", Ct);
        // Creating the user logs an email.verified entry under that address.
        Assert.Contains(page.Value!.Items, l => l.Action == "email.verified" && l.Id != Guid.Empty);
        // Every hit mentions the e-mail in its actor, message or detail, so the search matches
        // across all three fields.
        Assert.All(page.Value.Items, l => Assert.Contains(email, l.Actor + l.Message + l.Detail));

        // The export arrives as bytes; decoded as UTF-8 it is a CSV with a header row beginning
        // id,timestamp,level.
        var csv = Encoding.UTF8.GetString((await admin.ExportLogsAsync("csv", email, "All", Ct)).Value!);
        Assert.StartsWith("id,timestamp,level", csv);
        Assert.Contains("email.verified", csv);
    }

    [Fact]
    public async Task Speed_test_against_the_api_gives_download_upload_ping_and_a_history_entry()
    {
        var app = new ClientApp(server.BaseUrl);

        // The speed test runs against the API server itself.
        var result = await new SpeedTestService().RunAsync(app.Api.BaseUrl!, null, Ct);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal("brivolin API", result.ServerName);
        Assert.True(result.DownloadMbps > 0 && result.UploadMbps > 0 && result.PingMs > 0);
        // The public IP is the loopback address, because client and server share the machine.
        Assert.Equal("127.0.0.1", result.PublicIp);
        var history = new SpeedTestHistoryStore();
        // Add returns the history with the new entry first, and a Load from disk returns the same
        // entry.
        Assert.Equal(result.At, history.Add(result)[0].At);
        Assert.Equal(result.DownloadMbps, history.Load()[0].DownloadMbps);
    }
}
