// A replacement of the product's HTTP API server, for runs and tests on this machine only.
// It serves the endpoints the desktop client calls, with the JSON shapes the client parses, and does
// the work on in-memory state (lost when it stops). Mail is not sent: the latest message is kept for
// GET api/admin/mail/latest-code. Google/Discord sign-in and billing are plain stand-ins: any provider
// code signs in that provider's one stand-in identity, and a checkout stays unpaid until the stub-only
// route POST stub/checkout/{orderId}/pay is called (by a test); POST stub/sessions/expire lets a test
// expire an access token.
// Start: dotnet run --project stubs/BrivolinApi --urls http://127.0.0.1:5080
// The admin account comes from the start settings Admin:Username / Admin:Password
// (e.g. environment Admin__Username, Admin__Password); without a password a random one is printed.
using System.Text;
using System.Text.Json.Nodes;
using BrivolinApi;

// Builds and runs the replacement server: Create adds one admin user to a fresh Db, adds a
// middleware that puts every request outside the speed-test routes behind a single-slot
// SemaphoreSlim, and maps the route groups. Account and admin routes pass an endpoint filter that
// resolves the bearer token through Db.Caller. That filter answers 401 when no live session is
// found and 403 when an admin route meets a non-admin; otherwise it stores the user in
// HttpContext.Items, where Me reads it back, so Me only works behind that filter. Public reads
// such as the shell, config and announcements are built from Db settings on every call. A feature
// flag counts as on, and an announcement is listed, only while the current UTC time lies inside
// whatever start and end dates it carries. Errors go out as plain UTF-8 text with their status
// code, not as JSON.
BrivolinStub.Create(args).Run();

namespace BrivolinApi
{
    public static partial class BrivolinStub
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var db = new Db();
            var adminUser = app.Configuration["Admin:Username"] is { Length: > 0 } name ? name : "admin";
            var adminPassword = app.Configuration["Admin:Password"] ?? "";
            if (adminPassword.Length == 0)
            {
                adminPassword = Db.Token()[..16];
                Console.WriteLine($"Admin sign-in: {adminUser} / {adminPassword}");
            }
            var admin = new UserRec { Email = adminUser, DisplayName = "Administrator", Role = "SuperAdmin", EmailVerified = true };
            Db.SetPassword(admin, adminPassword);
            db.Users.Add(admin);

            // State requests run one at a time; the speed-test routes touch no state and stay concurrent.
            var gate = new SemaphoreSlim(1, 1);
            app.Use(async (ctx, next) =>
            {
                if (ctx.Request.Path.StartsWithSegments("/api/speedtest")) { await next(); return; }
                await gate.WaitAsync();
                try { await next(); } finally { gate.Release(); }
            });

            MapPublic(app, db);
            MapAuth(app, db);
            MapAccount(app.MapGroup("").AddEndpointFilter(RequireUser(db, false)), db);
            MapAdmin(app.MapGroup("api/admin").AddEndpointFilter(RequireUser(db, true)), db);
            MapSpeedTest(app);
            return app;
        }

        internal static IResult Err(int status, string message) => Results.Text(message, "text/plain", Encoding.UTF8, status);

        internal static UserRec Me(HttpContext c) => (UserRec)c.Items["user"]!;

        private static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> RequireUser(Db db, bool admin) =>
            async (f, next) =>
            {
                var u = db.Caller(f.HttpContext);
                if (u is null) return Err(401, "Your session has expired. Please sign in again.");
                if (admin && !Db.IsAdmin(u)) return Err(403, "This account has no admin access.");
                f.HttpContext.Items["user"] = u;
                return await next(f);
            };

        private static void MapPublic(WebApplication app, Db db)
        {
            app.MapGet("health", () => Results.Ok(new { status = "ok" }));

            app.MapGet("api/app/shell", () => Shell(db));
            app.MapGet("api/config", () => new
            {
                shell = Shell(db),
                update = new
                {
                    version = db.Setting("update.version"), mandatory = db.Setting("update.mandatory") == "true", title = db.Setting("update.title"),
                    notes = db.Setting("update.notes"), downloadUrl = db.Setting("update.downloadUrl"),
                },
                featureFlags = new { experimentalOptimizersEnabled = db.Flags.TryGetValue("experimentalOptimizers", out var f) && FlagOn(f, DateTimeOffset.UtcNow) },
            });

            app.MapGet("api/announcements", () => db.Announcements.Where(a => Live(a, DateTimeOffset.UtcNow)).ToList());

            app.MapGet("api/donations/leaders", () =>
            {
                var paid = db.Orders.Values.Where(o => o.Kind == "donation" && o.Paid).ToList();
                return Results.Ok(new
                {
                    leaders = paid.GroupBy(o => o.DisplayName).Select(g => new { amount = g.Sum(o => o.Amount), displayName = g.Key, currency = "USD" })
                        .OrderByDescending(x => x.amount).Take(10),
                    recent = paid.OrderByDescending(o => o.VerifiedAt).Take(10).Select(o => new { amount = o.Amount, displayName = o.DisplayName, currency = o.Currency }),
                    currency = "USD",
                    presets = new[] { 3m, 5m, 10m, 25m, 50m },
                });
            });

            app.MapGet("api/billing/plans", () => db.Plans.Where(p => p.Enabled).OrderBy(p => p.SortOrder).ToList());

            app.MapGet("api/offers/current", () =>
            {
                // The newest available offer is the current one.
                var offer = db.Offers.LastOrDefault(o => o.Available);
                return offer is null ? Results.Ok(new { available = false }) : Results.Ok(offer);
            });

            app.MapGet("api/crosshairs", () => new
            {
                items = db.Crosshairs.Where(c => c.Enabled).OrderBy(c => c.SortOrder).Select(c => new
                {
                    c.Id, c.Slug, c.Name, c.Category, c.IsFree, c.RequiresPremium, c.Version, c.SortOrder,
                    previewUrl = c.Image is null ? "" : $"api/crosshairs/{c.Id}/preview",
                }),
            });

            app.MapGet("api/crosshairs/{id:guid}/preview", (Guid id) =>
                db.Crosshairs.FirstOrDefault(c => c.Id == id && c.Enabled) is { Image: { } png }
                    ? Results.File(png, "image/png") : Err(404, "This crosshair has no preview."));

            // The approval page a checkout opens in the browser: this replacement takes no payment.
            app.MapGet("stub/checkout/{orderId}", (string orderId) =>
                Results.Text($"Checkout {orderId}: this replacement server takes no payment; the order stays pending."));

            // Stub-only routes, called by tests: pay a checkout, let an access token expire.
            app.MapPost("stub/checkout/{orderId}/pay", (string orderId) =>
            {
                if (!db.Orders.TryGetValue(orderId, out var o)) return Err(404, "Unknown checkout.");
                o.Paid = true; o.VerifiedAt = DateTimeOffset.UtcNow; o.TransactionId = "TX-" + Db.Token()[..12];
                db.Log("Info", "Billing", "stub", "payment.captured", $"Checkout {o.Id} paid ({o.Amount} {o.Currency})", o.Kind);
                return Results.Ok(new { o.Id, paid = true });
            });
            app.MapPost("stub/sessions/expire", (ExpireBody b) =>
            {
                var s = db.Sessions.FirstOrDefault(x => x.Access == b.AccessToken);
                if (s is null) return Err(404, "Unknown session.");
                s.AccessExpires = DateTimeOffset.UtcNow.AddSeconds(-1);
                return Results.Ok(new { s.Id });
            });
        }

        internal static object Shell(Db db)
        {
            bool B(string key) => db.Setting(key) == "true";
            var now = DateTimeOffset.UtcNow;
            return new
            {
                branding = new
                {
                    applicationName = db.Setting("app.name"), brandName = db.Setting("branding.brandName"), tagline = db.Setting("app.tagline"),
                    supportEmail = db.Setting("app.supportEmail"), logoVisible = B("branding.logoVisible"), logoSize = db.Setting("branding.logoSize"),
                    logoAnimate = B("branding.logoAnimate"), logoCompact = B("branding.logoCompact"),
                },
                content = db.Content.ToDictionary(),
                featureFlags = db.Flags.Values.ToDictionary(f => (string)f["key"]!, f => FlagOn(f, now)),
                maintenance = new
                {
                    enabled = B("maintenance.enabled"), title = db.Setting("maintenance.title"), message = db.Setting("maintenance.message"),
                    estimatedDuration = db.Setting("maintenance.duration"),
                },
                ui = new
                {
                    animationsEnabled = B("ui.animations"), pageTransitions = B("ui.pageTransitions"), cardMotion = B("ui.cardMotion"),
                    tooltips = B("ui.tooltips"), commandHint = B("ui.commandHint"), showOfferBadge = B("ui.showOfferBadge"),
                    fortniteSection = B("ui.fortniteSection"),
                },
                version = new { current = db.Setting("version.current"), minimum = db.Setting("version.minimum"), message = db.Setting("version.message") },
            };
        }

        internal static bool FlagOn(JsonObject f, DateTimeOffset now) =>
            (bool?)f["enabled"] == true
            && (!DateTimeOffset.TryParse((string?)f["scheduleStart"], out var s) || s <= now)
            && (!DateTimeOffset.TryParse((string?)f["scheduleEnd"], out var e) || e > now);

        private static bool Live(JsonObject a, DateTimeOffset now) =>
            (bool?)a["active"] != false
            && (!DateTimeOffset.TryParse(a["startsAt"]?.ToString(), out var s) || s <= now)
            && (!DateTimeOffset.TryParse(a["endsAt"]?.ToString(), out var e) || e > now);

        private static void MapSpeedTest(WebApplication app)
        {
            app.MapGet("api/speedtest/info", (HttpContext c) => Results.Ok(new { name = "brivolin API", location = c.Request.Host.Host }));
            app.MapGet("api/speedtest/ping", () => Results.Ok());
            app.MapGet("api/speedtest/ip", (HttpContext c) => Results.Text($"ip={c.Connection.RemoteIpAddress}\n"));
            app.MapGet("api/speedtest/download", async (HttpContext c, long? bytes) =>
            {
                var total = Math.Clamp(bytes ?? 0, 0, 100_000_000);
                c.Response.ContentType = "application/octet-stream";
                c.Response.ContentLength = total;
                var chunk = new byte[65536];
                Random.Shared.NextBytes(chunk);
                for (long sent = 0; sent < total && !c.RequestAborted.IsCancellationRequested; sent += chunk.Length)
                    await c.Response.Body.WriteAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, total - sent)), c.RequestAborted);
            });
            app.MapPost("api/speedtest/upload", async (HttpContext c) =>
            {
                await c.Request.Body.CopyToAsync(Stream.Null, c.RequestAborted);
                return Results.Ok();
            });
        }
    }

    public sealed record ExpireBody(string? AccessToken);
}
