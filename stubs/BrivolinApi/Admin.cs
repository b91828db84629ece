// Part of the replacement of the product's HTTP API (stubs/BrivolinApi, runs and tests on this machine only):
// the admin workspace routes, on the same in-memory state.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrivolinApi;

public sealed record StatusBody(string? Status, string? Reason);
public sealed record ResetByAdminBody(bool ForceNext, bool SendEmail);
public sealed record PremiumBody(bool Grant, int Days);
public sealed record RoleBody(string? Role);
public sealed record NoteBody(string? Body);
public sealed record DaysBody(int Days);
public sealed record PlanNameBody(string? Plan);
public sealed record ReasonBody(string? Reason);
public sealed record SubActionBody(string? Action, int Days, string? Plan, string? Reason);
public sealed record ValueBody(string? Value, string? Confirm);
public sealed record EligibleBody(bool Eligible);
public sealed record CountBody(int Count);
public sealed record BulkBody(string? Action, string[]? Ids);
public sealed record EnvBody(string? Environment, bool Confirm);
public sealed record PayPalBody(string? ClientId, string? ClientSecret, string? WebhookId, string? PublicBaseUrl);
public sealed record MailBody(string? Host, int Port, string? Username, string? Password, string? From, bool Ssl);
public sealed record GmailBody(string? Code);
public sealed record CrosshairBody(string? Name, string? Category, bool IsFree, bool IsPremium, bool Enabled, int SortOrder);
public sealed record IdsBody(Guid[]? Ids);

public static partial class BrivolinStub
{
    private static readonly string[] Roles = ["User", "Pro", "Admin", "SuperAdmin"];
    private static readonly string[] Statuses = ["ACTIVE", "SUSPENDED", "BANNED"];

    private static object UserRow(UserRec u) => new
    {
        u.Id, u.Email, u.DisplayName, u.Role, accountStatus = u.Status, isPro = Db.IsPro(u),
        subscriptionPlan = Db.PremiumActive(u) ? u.Sub!.Plan : "", subscriptionStatus = u.Sub?.Status ?? "none",
        grantSource = u.Sub?.GrantSource ?? "", u.EmailVerified, u.CreatedAt, u.LastLoginAt, subscriptionExpiry = u.Sub?.ExpiresAt,
    };

    private static object SubRow(UserRec u) => new
    {
        u.Sub!.Id, userId = u.Id, u.Email, u.DisplayName, u.Sub.Plan, u.Sub.Status, u.Sub.Provider, u.Sub.ExpiresAt, u.Sub.CurrentPeriodStart,
        u.Sub.AutoRenew, u.Sub.LastEvent, payment = u.Sub.TransactionId,
    };

    private static object PaymentRow(Db db, Order o) => new
    {
        email = db.Users.FirstOrDefault(u => u.Id == o.UserId)?.Email ?? "", amount = o.Amount, currency = o.Currency,
        status = o.Paid ? "COMPLETED" : "PENDING", transactionId = o.TransactionId, createdAt = o.Created,
    };

    private static object PayPalView(Db db) => new
    {
        db.PayPal.Environment, db.PayPal.ClientId, secretConfigured = db.PayPal.ClientSecret.Length > 0, db.PayPal.WebhookId,
        webhookUrl = db.PayPal.PublicBaseUrl.Length > 0 ? db.PayPal.PublicBaseUrl.TrimEnd('/') + "/api/billing/webhook" : "",
        db.PayPal.PublicBaseUrl, db.PayPal.ConnectionStatus, db.PayPal.LastChecked, db.PayPal.LastError,
    };

    private static object MailView(Db db) => new
    {
        db.Mail.Host, db.Mail.Port, db.Mail.Username, db.Mail.From, senderName = db.Setting("branding.brandName"), db.Mail.Ssl,
        security = db.Mail.Ssl ? "STARTTLS / SSL" : "None", provider = db.Mail.ApiConnected ? "Gmail API" : "SMTP",
        configured = db.Mail.ApiConnected || db.Mail.Host.Length > 0 && db.Mail.Username.Length > 0 && db.Mail.Password.Length > 0,
        db.Mail.ApiConnected, passwordConfigured = db.Mail.Password.Length > 0, db.Mail.LastStatus,
    };

    private static IResult SaveSetting(Db db, Setting s, string value, string actor)
    {
        if (s.Type == "bool" && value is not ("true" or "false")) return Err(400, $"{s.Key} takes true or false.");
        db.Snapshots.Add(new Snapshot(Guid.NewGuid(), "setting", s.Key, s.Value, DateTimeOffset.UtcNow, actor));
        var old = s.Value;
        s.Value = value;
        db.Log("Info", "Settings", actor, "setting.saved", $"{s.Key} changed", $"{old} → {value}");
        return Results.Ok(s);
    }

    private static IEnumerable<LogRow> FilterLogs(Db db, string? q, string? level, string? sort, string? category, string? actor, string? action)
    {
        bool Any(string? v) => string.IsNullOrWhiteSpace(v) || v.Equals("All", StringComparison.OrdinalIgnoreCase);
        var rows = db.Logs.Where(l =>
            (string.IsNullOrWhiteSpace(q) || $"{l.Message} {l.Actor} {l.Action} {l.Detail} {l.Category}".Contains(q, StringComparison.OrdinalIgnoreCase))
            && (Any(level) || l.Level.Equals(level, StringComparison.OrdinalIgnoreCase))
            && (Any(category) || l.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            && (Any(actor) || l.Actor.Equals(actor, StringComparison.OrdinalIgnoreCase))
            && (Any(action) || l.Action.Contains(action!, StringComparison.OrdinalIgnoreCase)));
        return sort?.Equals("Oldest", StringComparison.OrdinalIgnoreCase) == true ? rows.OrderBy(l => l.Timestamp) : rows.OrderByDescending(l => l.Timestamp);
    }

    private static JsonObject Merge(JsonObject? stored, JsonObject body)
    {
        if (stored is null) return body;
        foreach (var (k, v) in body) stored[k] = v?.DeepClone();
        return stored;
    }

    /// <summary>Saves a content value, keeping the old one as a snapshot.</summary>
    private static IResult SaveContent(Db db, string key, string value, string actor)
    {
        db.Snapshots.Add(new Snapshot(Guid.NewGuid(), "content", key, db.Content.GetValueOrDefault(key) ?? "", DateTimeOffset.UtcNow, actor));
        db.Content[key] = value;
        db.Log("Info", "Content", actor, "content.saved", $"Content {key} saved");
        return Results.Ok(new { key, value });
    }

    private static void MapAdmin(RouteGroupBuilder g, Db db)
    {
        string Actor(HttpContext c) => Me(c).Email;
        UserRec? Find(Guid id) => db.Users.FirstOrDefault(u => u.Id == id);
        IResult ForUser(Guid id, Func<UserRec, IResult> f) => Find(id) is { } u ? f(u) : Err(404, "Unknown user.");

        g.MapPost("security/password", (HttpContext c, ChangePasswordBody b) =>
        {
            var u = Me(c);
            if (!Db.CheckPassword(u, b.CurrentPassword)) return Err(400, "The current password is wrong.");
            if (b.NewPassword != b.ConfirmNewPassword) return Err(400, "The new passwords don't match.");
            if (Db.PasswordProblem(b.NewPassword) is { } problem) return Err(400, problem);
            Db.SetPassword(u, b.NewPassword!);
            db.RevokeSessions(u.Id);
            db.Log("Info", "Security", u.Email, "admin.password.changed", "Admin password changed; sessions signed out");
            return Results.Ok(new { message = "Password changed. Sign in again." });
        });

        // ----- payments -----
        g.MapGet("payments/paypal", () => PayPalView(db));
        g.MapPut("payments/paypal", (HttpContext c, PayPalBody b) =>
        {
            db.PayPal.ClientId = b.ClientId?.Trim() ?? ""; db.PayPal.WebhookId = b.WebhookId?.Trim() ?? ""; db.PayPal.PublicBaseUrl = b.PublicBaseUrl?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(b.ClientSecret)) db.PayPal.ClientSecret = b.ClientSecret.Trim();
            db.Log("Info", "Payments", Actor(c), "paypal.saved", "PayPal settings saved");
            return PayPalView(db);
        });
        g.MapPost("payments/paypal/test", () =>
        {
            db.PayPal.LastChecked = DateTimeOffset.UtcNow; db.PayPal.ConnectionStatus = "Not connected";
            db.PayPal.LastError = "This local stand-in does not connect to PayPal.";
            return new { connected = false, environment = db.PayPal.Environment, lastChecked = db.PayPal.LastChecked, message = db.PayPal.LastError };
        });
        g.MapPost("payments/paypal/validate", () => new
        {
            credentialsValid = db.PayPal.ClientId.Length > 0 && db.PayPal.ClientSecret.Length > 0, webhookIdPresent = db.PayPal.WebhookId.Length > 0,
            environment = db.PayPal.Environment, message = "Stored values checked; this local stand-in does not contact PayPal.",
        });
        g.MapPost("payments/paypal/environment", (HttpContext c, EnvBody b) =>
        {
            if (b.Environment is not ("Sandbox" or "Live")) return Err(400, "Environment must be Sandbox or Live.");
            if (b.Environment == "Live" && !b.Confirm) return Err(400, "Switching to Live needs confirmation.");
            db.PayPal.Environment = b.Environment;
            db.Log("Warning", "Payments", Actor(c), "paypal.environment", $"PayPal environment set to {b.Environment}");
            return Results.Ok(PayPalView(db));
        });
        g.MapGet("payments/plans", () => db.Plans.OrderBy(p => p.SortOrder).ToList());
        g.MapPost("payments/plans", (HttpContext c, Plan p) =>
        {
            p.Id = Guid.NewGuid(); p.CreatedAt = DateTimeOffset.UtcNow;
            db.Plans.Add(p);
            db.Log("Info", "Payments", Actor(c), "plan.created", $"Plan {p.Name} created");
            return p;
        });
        g.MapPut("payments/plans/{id:guid}", (HttpContext c, Guid id, Plan p) =>
        {
            var i = db.Plans.FindIndex(x => x.Id == id);
            if (i < 0) return Err(404, "Unknown plan.");
            p.Id = id; p.CreatedAt = db.Plans[i].CreatedAt; db.Plans[i] = p;
            db.Log("Info", "Payments", Actor(c), "plan.saved", $"Plan {p.Name} saved");
            return Results.Ok(p);
        });
        g.MapPost("payments/plans/{id:guid}/sync-paypal", (Guid id) =>
            db.Plans.Any(x => x.Id == id) ? Err(409, "PayPal is not connected in this local stand-in; the plan was not synced.") : Err(404, "Unknown plan."));
        g.MapGet("payments/transactions", () => db.Orders.Values.OrderByDescending(o => o.Created).Select(o => PaymentRow(db, o)).ToList());

        // ----- mail (never sent; the latest message is kept) -----
        g.MapGet("mail", () => MailView(db));
        g.MapPut("mail", (HttpContext c, MailBody b) =>
        {
            db.Mail.Host = b.Host?.Trim() ?? ""; db.Mail.Port = b.Port; db.Mail.Username = b.Username?.Trim() ?? ""; db.Mail.From = b.From?.Trim() ?? "";
            db.Mail.Ssl = b.Ssl;
            if (!string.IsNullOrWhiteSpace(b.Password)) db.Mail.Password = b.Password;
            db.Log("Info", "Email", Actor(c), "mail.saved", "Mail settings saved");
            return MailView(db);
        });
        g.MapPost("mail/test", (HttpContext c) =>
        {
            db.SendMail("mail-test", Me(c), "TEST");
            return new { ok = true, message = $"Test message kept for {Actor(c)} (this stand-in sends no mail)." };
        });
        g.MapPost("mail/google", (HttpContext c, GmailBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Code)) return Err(400, "invalid_grant: no authorization code.");
            db.Mail.ApiConnected = true; db.Mail.LastStatus = "Gmail API connected (stand-in)";
            db.Log("Info", "Email", Actor(c), "mail.gmail", "Gmail connected");
            return Results.Ok(MailView(db));
        });
        g.MapGet("mail/latest-code", () => db.LastMail is { } m
            ? new { found = true, code = m.Code, message = m.Subject, to = m.To, snippet = m.Snippet }
            : new { found = false, code = "", message = "No message was kept yet.", to = "", snippet = "" });
        g.MapGet("email/templates", () => db.Templates.Values.ToList());
        g.MapPut("email/templates/{key}", (HttpContext c, string key, JsonObject body) =>
        {
            var t = Merge(db.Templates.GetValueOrDefault(key), body);
            t["key"] = key;
            db.Templates[key] = t;
            db.Log("Info", "Email", Actor(c), "template.saved", $"Template {key} saved");
            return t;
        });
        g.MapPost("email/templates/{key}/preview", (HttpContext c, string key) => db.Templates.TryGetValue(key, out var t)
            ? Results.Ok(new { key, subject = db.Render((string?)t["subject"] ?? "", Me(c), "123456"), html = db.Render((string?)t["html"] ?? "", Me(c), "123456") })
            : Err(404, "Unknown template."));
        g.MapPost("email/templates/{key}/test", (HttpContext c, string key) =>
        {
            if (!db.Templates.ContainsKey(key)) return Err(404, "Unknown template.");
            db.SendMail(key, Me(c), "123456");
            return Results.Ok(new { ok = true, message = $"Test of {key} kept for {Actor(c)} (this stand-in sends no mail)." });
        });

        // ----- workspace -----
        g.MapGet("workspace/overview", () =>
        {
            var now = DateTimeOffset.UtcNow;
            var subs = db.Users.Where(u => u.Sub is not null).Select(u => u.Sub!).ToList();
            var paid = db.Orders.Values.Where(o => o.Paid).ToList();
            List<object> Chart(Func<DateTimeOffset, DateTimeOffset, double> value)
            {
                var points = Enumerable.Range(0, 7).Select(i => now.Date.AddDays(i - 6)).Select(d => (label: d.ToString("dd MMM"), value: value(d, d.AddDays(1)))).ToList();
                var max = Math.Max(1, points.Max(p => p.value));
                return points.Select(p => (object)new { p.label, p.value, height = 4 + 96 * p.value / max }).ToList();
            }
            return new
            {
                totalUsers = db.Users.Count, activeUsers = db.Users.Count(u => u.Status == "ACTIVE"), premiumUsers = db.Users.Count(Db.PremiumActive),
                freeUsers = db.Users.Count(u => !Db.IsPro(u)), newUsers = db.Users.Count(u => u.CreatedAt > now.AddDays(-7)),
                verifiedUsers = db.Users.Count(u => u.EmailVerified), suspendedUsers = db.Users.Count(u => u.Status != "ACTIVE"),
                activeSubscriptions = subs.Count(s => s.Status is "active" or "cancelled" && s.ExpiresAt > now), expiredSubscriptions = subs.Count(s => s.ExpiresAt <= now || s.Status is "expired" or "revoked"),
                expiringSubscriptions = subs.Count(s => s.ExpiresAt > now && s.ExpiresAt <= now.AddDays(7)),
                paymentEvents = paid.Count, failedLoginAttempts = db.Users.Sum(u => u.FailedLogins), systemErrors = db.Logs.Count(l => l.Level == "Error"),
                monthlyRevenue = paid.Where(o => o.VerifiedAt > now.AddDays(-30)).Sum(o => o.Amount), totalRevenue = paid.Sum(o => o.Amount),
                userGrowth = Chart((a, b) => db.Users.Count(u => u.CreatedAt >= a && u.CreatedAt < b)),
                subscriptionGrowth = Chart((a, b) => subs.Count(s => s.CurrentPeriodStart >= a && s.CurrentPeriodStart < b)),
                revenue = Chart((a, b) => (double)paid.Where(o => o.VerifiedAt >= a && o.VerifiedAt < b).Sum(o => o.Amount)),
                activeVsExpired = new { active = subs.Count(s => s.ExpiresAt > now && s.Status != "revoked"), expired = subs.Count(s => s.ExpiresAt <= now || s.Status == "revoked") },
                activity = db.Logs.OrderByDescending(l => l.Timestamp).Take(10),
            };
        });
        g.MapGet("logs", (string? q, string? level, string? sort, string? category, string? actor, string? action, int? page, int? pageSize) =>
        {
            var rows = FilterLogs(db, q, level, sort, category, actor, action).ToList();
            var size = Math.Clamp(pageSize ?? 80, 1, 500);
            return new { total = rows.Count, items = rows.Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size) };
        });
        g.MapGet("logs/export", (string? format, string? q, string? level) =>
        {
            var rows = FilterLogs(db, q, level, "Newest", null, null, null).ToList();
            if (!string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase))
                return Results.File(JsonSerializer.SerializeToUtf8Bytes(rows, JsonSerializerOptions.Web), "application/json", "logs.json");
            static string Cell(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";
            var csv = new StringBuilder("id,timestamp,level,category,actor,action,message,detail\n");
            foreach (var l in rows)
                csv.AppendLine(string.Join(',', l.Id, l.Timestamp.ToString("O"), Cell(l.Level), Cell(l.Category), Cell(l.Actor), Cell(l.Action), Cell(l.Message), Cell(l.Detail)));
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "logs.csv");
        });
        g.MapGet("status", () => new
        {
            product = db.Setting("app.name"),
            checks = new[]
            {
                new { name = "API", state = "ONLINE", detail = "Local replacement server" },
                new { name = "Database", state = "ONLINE", detail = $"In memory: {db.Users.Count} users" },
                new { name = "Mail", state = "OFFLINE", detail = "Mail is kept, not sent" },
                new { name = "PayPal", state = "OFFLINE", detail = "Billing stand-in; checkouts stay unpaid" },
            },
        });
        g.MapGet("search", (string? q) =>
        {
            if (string.IsNullOrWhiteSpace(q)) return [];
            return db.Users.Where(u => u.Email.Contains(q, StringComparison.OrdinalIgnoreCase) || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(u => (object)new { kind = "user", target = u.Id.ToString(), title = u.Email, subtitle = u.DisplayName })
                .Concat(db.Settings.Where(s => s.Key.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .Select(s => (object)new { kind = "page", target = "Settings", title = s.Key, subtitle = s.Group }))
                .Take(50).ToList();
        });

        // ----- settings, snapshots, content, flags -----
        g.MapGet("settings", (string? group) => db.Settings
            .Where(s => string.IsNullOrWhiteSpace(group) || group.Equals("ALL", StringComparison.OrdinalIgnoreCase) || s.Group.Equals(group, StringComparison.OrdinalIgnoreCase)).ToList());
        g.MapPut("settings/{key}", (HttpContext c, string key, ValueBody b) =>
            db.Settings.FirstOrDefault(s => s.Key == key) is { } s ? SaveSetting(db, s, b.Value ?? "", Actor(c)) : Err(404, "Unknown setting."));
        g.MapPost("settings/{key}/reset", (HttpContext c, string key) =>
            db.Settings.FirstOrDefault(s => s.Key == key) is { } s ? SaveSetting(db, s, s.DefaultValue, Actor(c)) : Err(404, "Unknown setting."));
        g.MapGet("snapshots/{type}/{id}", (string type, string id) =>
            db.Snapshots.Where(s => s.Type.Equals(type, StringComparison.OrdinalIgnoreCase) && s.TargetId == id).OrderByDescending(s => s.CreatedAt).ToList());
        g.MapPost("snapshots/{snapshotId:guid}/restore", (HttpContext c, Guid snapshotId) =>
        {
            var snap = db.Snapshots.FirstOrDefault(s => s.Id == snapshotId);
            if (snap is null) return Err(404, "Unknown snapshot.");
            if (snap.Type == "content") return SaveContent(db, snap.TargetId, snap.Value, Actor(c));
            return db.Settings.FirstOrDefault(s => s.Key == snap.TargetId) is { } setting
                ? SaveSetting(db, setting, snap.Value, Actor(c)) : Err(404, "The setting no longer exists.");
        });
        g.MapGet("content", () => db.Content.Select(p => new { key = p.Key, value = p.Value }).ToList());
        g.MapPut("content/{key}", (HttpContext c, string key, ValueBody b) => SaveContent(db, key, b.Value ?? "", Actor(c)));
        g.MapGet("flags", () => db.Flags.Values.ToList());
        g.MapPut("flags/{key}/schedule", (HttpContext c, string key, JsonObject body) =>
        {
            var f = Merge(db.Flags.GetValueOrDefault(key), body);
            f["key"] = key;
            db.Flags[key] = f;
            db.Log("Info", "Features", Actor(c), "flag.saved", $"Flag {key} saved", f.ToJsonString());
            return f;
        });

        // ----- catalog, free pool, categories -----
        g.MapGet("optimizers", () => db.Catalog.Values.OrderBy(t => (int?)t["sortOrder"] ?? 0).ToList());
        g.MapPut("optimizers/{optimizerId}", (HttpContext c, string optimizerId, JsonObject body) =>
        {
            var t = Merge(db.Catalog.GetValueOrDefault(optimizerId), body);
            t["optimizerId"] = optimizerId;
            db.Catalog[optimizerId] = t;
            db.Log("Info", "Optimizers", Actor(c), "optimizer.saved", $"Tweak {optimizerId} saved");
            return t;
        });
        g.MapPost("optimizers/bulk", (HttpContext c, BulkBody b) =>
        {
            var ids = (b.Ids ?? []).Where(db.Catalog.ContainsKey).ToList();
            foreach (var id in ids)
                switch (b.Action?.ToLowerInvariant())
                {
                    case "enable": db.Catalog[id]["enabled"] = true; break;
                    case "disable": db.Catalog[id]["enabled"] = false; break;
                    case "premium": db.Catalog[id]["premium"] = true; db.Catalog[id]["accessLevel"] = "Premium"; break;
                    case "free": db.Catalog[id]["premium"] = false; db.Catalog[id]["accessLevel"] = "Free"; break;
                    case "delete": db.Catalog.Remove(id); break;
                    // Both take the sent order as the catalog's order; "best" also recommends the enabled, non-experimental tweaks.
                    case "order": db.Catalog[id]["sortOrder"] = ids.IndexOf(id); break;
                    case "best":
                        db.Catalog[id]["sortOrder"] = ids.IndexOf(id);
                        db.Catalog[id]["recommended"] = (bool?)db.Catalog[id]["enabled"] != false && (bool?)db.Catalog[id]["experimental"] != true;
                        break;
                    default: return Err(400, "Unknown action; use enable, disable, premium, free, delete, best or order.");
                }
            db.Log("Info", "Optimizers", Actor(c), "optimizer.bulk", $"{b.Action} on {ids.Count} tweaks");
            return Results.Ok(new { updated = ids.Count });
        });
        object Pool(JsonObject t) => new { eligible = (bool?)t["freeEligible"] == true, optimizerId = (string?)t["optimizerId"] ?? "" };
        g.MapGet("free-pool", () => db.Catalog.Values.Select(Pool).ToList());
        g.MapPut("free-pool/{id}", (HttpContext c, string id, EligibleBody b) =>
        {
            if (!db.Catalog.TryGetValue(id, out var t)) return Err(404, "Unknown tweak.");
            t["freeEligible"] = b.Eligible;
            db.Log("Info", "Optimizers", Actor(c), "freepool.saved", $"{id} free eligible: {b.Eligible}");
            return Results.Ok(Pool(t));
        });
        g.MapPost("free-pool/randomize", (HttpContext c, CountBody b) =>
        {
            var enabled = db.Catalog.Values.Where(t => (bool?)t["enabled"] != false).ToArray();
            if (b.Count < 0 || b.Count > enabled.Length) return Err(400, $"Pick between 0 and {enabled.Length} tweaks.");
            Random.Shared.Shuffle(enabled);
            foreach (var t in db.Catalog.Values) t["freeEligible"] = false;
            foreach (var t in enabled.Take(b.Count)) t["freeEligible"] = true;
            db.Log("Info", "Optimizers", Actor(c), "freepool.randomized", $"{b.Count} free tweaks picked");
            return Results.Ok(db.Catalog.Values.Select(Pool).ToList());
        });
        g.MapGet("categories", () => db.Categories.Values.OrderBy(x => (int?)x["sortOrder"] ?? 0).ToList());
        g.MapPost("categories", (HttpContext c, JsonObject body) =>
        {
            var key = (string?)body["key"];
            if (string.IsNullOrWhiteSpace(key)) return Err(400, "A category needs a key.");
            if (db.Categories.ContainsKey(key)) return Err(409, "This category exists already.");
            db.Categories[key] = body;
            db.Log("Info", "Optimizers", Actor(c), "category.created", $"Category {key} created");
            return Results.Ok(db.Categories[key]);
        });
        g.MapPut("categories/{key}", (HttpContext c, string key, JsonObject body) =>
        {
            if (!db.Categories.TryGetValue(key, out var stored)) return Err(404, "Unknown category.");
            var x = Merge(stored, body);
            x["key"] = key;
            db.Log("Info", "Optimizers", Actor(c), "category.saved", $"Category {key} saved");
            return Results.Ok(x);
        });

        // ----- announcements, notices -----
        g.MapGet("announcements/manage", () => db.Announcements.ToList());
        g.MapPost("announcements", (HttpContext c, JsonObject body) =>
        {
            var a = body;
            a["id"] = Guid.NewGuid();
            db.Announcements.Add(a);
            db.Log("Info", "Content", Actor(c), "announcement.created", $"Announcement '{a["title"]}' created");
            return a;
        });
        g.MapPut("announcements/{id:guid}", (HttpContext c, Guid id, JsonObject body) =>
        {
            var a = db.Announcements.FirstOrDefault(x => (Guid?)x["id"] == id);
            if (a is null) return Err(404, "Unknown announcement.");
            Merge(a, body);
            a["id"] = id;
            db.Log("Info", "Content", Actor(c), "announcement.saved", $"Announcement '{a["title"]}' saved");
            return Results.Ok(a);
        });
        g.MapDelete("announcements/{id:guid}", (HttpContext c, Guid id) =>
        {
            if (db.Announcements.RemoveAll(x => (Guid?)x["id"] == id) == 0) return Err(404, "Unknown announcement.");
            db.Log("Info", "Content", Actor(c), "announcement.deleted", $"Announcement {id} deleted");
            return Results.Ok(new { deleted = id });
        });
        g.MapGet("notices", () => db.Notices.ToList());
        g.MapPost("notices", (HttpContext c, JsonObject body) =>
        {
            var n = body;
            n["createdAt"] = DateTimeOffset.UtcNow;
            db.Notices.Add(n);
            db.Log("Info", "Content", Actor(c), "notice.created", $"Notice '{n["title"]}' for {n["audience"]}");
            return n;
        });

        // ----- crosshairs -----
        g.MapGet("crosshairs", () => new { items = db.Crosshairs.OrderBy(x => x.SortOrder).ToList() });
        g.MapPost("crosshairs", (HttpContext c, CrosshairBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Name)) return Err(400, "A crosshair needs a name.");
            var x = new Crosshair();
            Fill(x, b);
            db.Crosshairs.Add(x);
            db.Log("Info", "Crosshairs", Actor(c), "crosshair.created", $"Crosshair {x.Name} created");
            return Results.Ok(x);
        });
        g.MapPut("crosshairs/{id:guid}", (HttpContext c, Guid id, CrosshairBody b) =>
        {
            var x = db.Crosshairs.FirstOrDefault(x => x.Id == id);
            if (x is null) return Err(404, "Unknown crosshair.");
            if (string.IsNullOrWhiteSpace(b.Name)) return Err(400, "A crosshair needs a name.");
            Fill(x, b);
            db.Log("Info", "Crosshairs", Actor(c), "crosshair.saved", $"Crosshair {x.Name} saved");
            return Results.Ok(x);
        });
        g.MapDelete("crosshairs/{id:guid}", (HttpContext c, Guid id) =>
        {
            if (db.Crosshairs.RemoveAll(x => x.Id == id) == 0) return Err(404, "Unknown crosshair.");
            db.Log("Info", "Crosshairs", Actor(c), "crosshair.deleted", $"Crosshair {id} deleted");
            return Results.Ok(new { deleted = id });
        });
        g.MapPost("crosshairs/reorder", (HttpContext c, IdsBody b) =>
        {
            var ids = b.Ids ?? [];
            foreach (var x in db.Crosshairs)
            {
                var i = Array.IndexOf(ids, x.Id);
                x.SortOrder = i < 0 ? ids.Length + x.SortOrder : i;
            }
            db.Log("Info", "Crosshairs", Actor(c), "crosshair.reordered", $"{ids.Length} crosshairs reordered");
            return Results.Ok(new { items = db.Crosshairs.OrderBy(x => x.SortOrder).Select(x => x.Id) });
        });
        g.MapPost("crosshairs/{id:guid}/image", async (HttpContext c, Guid id) =>
        {
            var x = db.Crosshairs.FirstOrDefault(x => x.Id == id);
            if (x is null) return Err(404, "Unknown crosshair.");
            if (!c.Request.HasFormContentType) return Err(400, "Send the image as multipart form data.");
            var file = (await c.Request.ReadFormAsync()).Files["file"];
            if (file is null || file.Length is < 1 or > 5 * 1024 * 1024) return Err(400, "The image must be a PNG file of 1 byte to 5 MB.");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var bytes = ms.ToArray();
            x.Image = bytes; x.Version++; x.UpdatedAt = DateTimeOffset.UtcNow;
            db.Log("Info", "Crosshairs", Actor(c), "crosshair.image", $"Image of {x.Name} uploaded ({bytes.Length} bytes)");
            return Results.Ok(x);
        });

        // ----- users -----
        g.MapGet("users", (string? q, string? filter, string? sort, int? page, int? pageSize) =>
        {
            var rows = db.Users.Where(u => string.IsNullOrWhiteSpace(q) || u.Email.Contains(q, StringComparison.OrdinalIgnoreCase) || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Where(u => filter?.ToLowerInvariant() switch
                {
                    "premium" => Db.PremiumActive(u), "free" => !Db.IsPro(u), "verified" => u.EmailVerified, "unverified" => !u.EmailVerified,
                    "suspended" => u.Status != "ACTIVE", "admin" or "admins" => Db.IsAdmin(u), _ => true,
                });
            rows = sort?.ToLowerInvariant() switch
            {
                "oldest" => rows.OrderBy(u => u.CreatedAt), "email" => rows.OrderBy(u => u.Email), "lastlogin" => rows.OrderByDescending(u => u.LastLoginAt),
                _ => rows.OrderByDescending(u => u.CreatedAt),
            };
            var list = rows.ToList();
            var size = Math.Clamp(pageSize ?? 50, 1, 500);
            return new { total = list.Count, items = list.Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size).Select(UserRow) };
        });
        g.MapGet("users/{id:guid}", (Guid id) => ForUser(id, u =>
        {
            var row = JsonSerializer.SerializeToNode(UserRow(u), JsonSerializerOptions.Web)!.AsObject();
            var extra = JsonSerializer.SerializeToNode(new
            {
                adminNotes = string.Join("\n", u.Notes.Select(n => (string?)n["body"])), u.PasswordChangedAt, u.ForcePasswordReset,
                failedLoginAttempts = u.FailedLogins, activeSessions = db.Sessions.Count(s => s.UserId == u.Id && !s.Revoked && s.ExpiresAt > DateTimeOffset.UtcNow),
                subscriptionDetail = u.Sub is not { } s ? null : new
                {
                    s.Id, s.Plan, s.Status, s.ExpiresAt, s.AutoRenew, s.Provider, s.GrantSource, s.CurrentPeriodStart, payPalOrderId = s.PayPalOrderId,
                    s.LastEvent, paymentStatus = s.TransactionId.Length > 0 ? "COMPLETED" : "", s.TransactionId, s.LastReason,
                },
                notes = u.Notes, subscriptionHistory = u.History, payments = db.Orders.Values.Where(o => o.UserId == u.Id).Select(o => PaymentRow(db, o)),
                usage = new { loginActivity = u.Logins },
                activity = db.Logs.Where(l => l.Actor.Equals(u.Email, StringComparison.OrdinalIgnoreCase)).OrderByDescending(l => l.Timestamp).Take(20),
            }, JsonSerializerOptions.Web)!.AsObject();
            foreach (var (k, v) in extra) row[k] = v?.DeepClone();
            return Results.Ok(row);
        }));
        g.MapPost("users/{id:guid}/status", (HttpContext c, Guid id, StatusBody b) => ForUser(id, u =>
        {
            var status = b.Status?.Trim().ToUpperInvariant();
            if (status is null || !Statuses.Contains(status)) return Err(400, "Status must be ACTIVE, SUSPENDED or BANNED.");
            if (u == Me(c) && status != "ACTIVE") return Err(400, "You can't suspend your own account.");
            u.Status = status;
            if (status != "ACTIVE") db.RevokeSessions(u.Id);
            db.Log("Warning", "Users", Actor(c), "user.status", $"{u.Email} is now {status}", b.Reason ?? "");
            return Results.Ok(new { u.Id, accountStatus = u.Status });
        }));
        g.MapPost("users/{id:guid}/reset-password", (HttpContext c, Guid id, ResetByAdminBody b) => ForUser(id, u =>
        {
            u.ForcePasswordReset = b.ForceNext;
            u.ResetCode = Db.Code(); u.ResetIssued = DateTimeOffset.UtcNow;
            if (b.SendEmail) db.SendMail("reset-password", u, u.ResetCode);
            db.Log("Warning", "Users", Actor(c), "user.reset-password", $"Password reset issued for {u.Email}");
            return Results.Ok(new { sent = b.SendEmail });
        }));
        g.MapPost("users/{id:guid}/premium", (HttpContext c, Guid id, PremiumBody b) => ForUser(id, u =>
        {
            if (b.Grant && b.Days <= 0) return Err(400, "Grant at least one day.");
            var now = DateTimeOffset.UtcNow;
            u.Sub ??= new Sub();
            if (b.Grant)
            {
                u.Sub.Plan = "Premium"; u.Sub.Status = "active"; u.Sub.GrantSource = "admin"; u.Sub.Provider = "admin";
                u.Sub.CurrentPeriodStart = now; u.Sub.ExpiresAt = (Db.PremiumActive(u) ? u.Sub.ExpiresAt!.Value : now).AddDays(b.Days); u.Sub.LastEvent = "ADMIN_GRANT";
            }
            else { u.Sub.Status = "revoked"; u.Sub.ExpiresAt = now; u.Sub.LastEvent = "ADMIN_REVOKE"; }
            u.History.Add(new { at = now, @event = b.Grant ? "granted" : "revoked", plan = u.Sub.Plan, status = u.Sub.Status, detail = $"by {Actor(c)}" });
            db.Log("Warning", "Subscriptions", Actor(c), b.Grant ? "premium.granted" : "premium.revoked", $"{u.Email}: {(b.Grant ? $"+{b.Days} days" : "revoked")}");
            return Results.Ok(Subscription(u));
        }));
        g.MapPost("users/{id:guid}/sessions/revoke", (HttpContext c, Guid id) => ForUser(id, u =>
        {
            db.RevokeSessions(u.Id);
            db.Log("Warning", "Security", Actor(c), "sessions.revoked", $"Sessions of {u.Email} signed out");
            return Results.Ok(new { revoked = true });
        }));
        g.MapPost("users/{id:guid}/resend-verify", (Guid id) => ForUser(id, u =>
        {
            if (u.EmailVerified) return Err(400, "This e-mail is verified already.");
            IssueVerify(db, u);
            return Results.Ok(new { sent = true });
        }));
        g.MapPost("users/{id:guid}/verify", (HttpContext c, Guid id) => ForUser(id, u =>
        {
            u.EmailVerified = true; u.VerifyCode = null;
            db.Log("Info", "Users", Actor(c), "user.verified", $"{u.Email} verified by an admin");
            return Results.Ok(new { verified = true });
        }));
        g.MapPost("users/{id:guid}/subscription", (HttpContext c, Guid id, SubActionBody b) => Find(id) is { Sub: not null } u
            ? SubAction(db, u, b.Action, b.Days, b.Plan, b.Reason, Actor(c)) : Err(404, "This user has no subscription."));
        g.MapPost("users/{id:guid}/role", (HttpContext c, Guid id, RoleBody b) => ForUser(id, u =>
        {
            var role = Roles.FirstOrDefault(r => r.Equals(b.Role?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (role is null) return Err(400, "Role must be User, Pro, Admin or SuperAdmin.");
            if (u == Me(c)) return Err(400, "You can't change your own role.");
            if (role is "Admin" or "SuperAdmin" && Me(c).Role != "SuperAdmin") return Err(403, "Only a SuperAdmin can give admin roles.");
            u.Role = role;
            db.Log("Warning", "Users", Actor(c), "user.role", $"{u.Email} is now {role}");
            return Results.Ok(new { u.Id, u.Role });
        }));
        g.MapGet("users/{id:guid}/notes", (Guid id) => ForUser(id, u => Results.Ok(u.Notes)));
        g.MapPost("users/{id:guid}/notes", (HttpContext c, Guid id, NoteBody b) => ForUser(id, u =>
        {
            if (string.IsNullOrWhiteSpace(b.Body)) return Err(400, "A note can't be empty.");
            var n = new JsonObject { ["body"] = b.Body.Trim(), ["author"] = Actor(c), ["createdAt"] = DateTimeOffset.UtcNow };
            u.Notes.Add(n);
            db.Log("Info", "Users", Actor(c), "user.note", $"Note added to {u.Email}");
            return Results.Ok(n);
        }));

        // ----- subscriptions -----
        g.MapGet("subscriptions", (string? status) => db.Users
            .Where(u => u.Sub is not null && (string.IsNullOrWhiteSpace(status) || status.Equals("All", StringComparison.OrdinalIgnoreCase) || u.Sub.Status.Equals(status, StringComparison.OrdinalIgnoreCase)))
            .Select(SubRow).ToList());
        UserRec? BySub(Guid id) => db.Users.FirstOrDefault(u => u.Sub?.Id == id);
        g.MapPost("subscriptions/{id:guid}/extend", (HttpContext c, Guid id, DaysBody b) =>
            BySub(id) is { } u ? SubAction(db, u, "extend", b.Days, null, null, Actor(c)) : Err(404, "Unknown subscription."));
        g.MapPost("subscriptions/{id:guid}/plan", (HttpContext c, Guid id, PlanNameBody b) =>
            BySub(id) is { } u ? SubAction(db, u, "plan", 0, b.Plan, null, Actor(c)) : Err(404, "Unknown subscription."));
        g.MapPost("subscriptions/{id:guid}/cancel", (HttpContext c, Guid id) =>
            BySub(id) is { } u ? SubAction(db, u, "cancel", 0, null, null, Actor(c)) : Err(404, "Unknown subscription."));
        g.MapPost("subscriptions/{id:guid}/revoke", (HttpContext c, Guid id, ReasonBody b) =>
            BySub(id) is { } u ? SubAction(db, u, "revoke", 0, null, b.Reason, Actor(c)) : Err(404, "Unknown subscription."));

        // ----- offers -----
        g.MapGet("offers", () => db.Offers.ToList());
        g.MapPost("offers", (HttpContext c, Offer o) =>
        {
            o.Id = Guid.NewGuid();
            if (o.StartAt == default) o.StartAt = DateTimeOffset.UtcNow;
            db.Offers.Add(o);
            db.Log("Info", "Offers", Actor(c), "offer.created", $"Offer {o.Name} created");
            return o;
        });
        g.MapPut("offers/{id:guid}", (HttpContext c, Guid id, Offer o) =>
        {
            var i = db.Offers.FindIndex(x => x.Id == id);
            if (i < 0) return Err(404, "Unknown offer.");
            o.Id = id; db.Offers[i] = o;
            db.Log("Info", "Offers", Actor(c), "offer.saved", $"Offer {o.Name} saved");
            return Results.Ok(o);
        });
        g.MapPost("offers/{id:guid}/duplicate", (HttpContext c, Guid id) =>
        {
            if (db.Offers.FirstOrDefault(x => x.Id == id) is not { } src) return Err(404, "Unknown offer.");
            var copy = JsonSerializer.Deserialize<Offer>(JsonSerializer.Serialize(src))!;
            copy.Id = Guid.NewGuid(); copy.Name += " (copy)"; copy.Status = "Draft";
            db.Offers.Add(copy);
            db.Log("Info", "Offers", Actor(c), "offer.duplicated", $"Offer {src.Name} duplicated");
            return Results.Ok(copy);
        });
        g.MapPost("offers/{id:guid}/disable", (HttpContext c, Guid id) =>
        {
            if (db.Offers.FirstOrDefault(x => x.Id == id) is not { } o) return Err(404, "Unknown offer.");
            o.Status = "Disabled";
            db.Log("Info", "Offers", Actor(c), "offer.disabled", $"Offer {o.Name} disabled");
            return Results.Ok(o);
        });
    }

    private static void Fill(Crosshair x, CrosshairBody b)
    {
        x.Name = b.Name!.Trim(); x.Category = b.Category ?? ""; x.IsFree = b.IsFree; x.RequiresPremium = b.IsPremium; x.Enabled = b.Enabled;
        x.SortOrder = b.SortOrder; x.UpdatedAt = DateTimeOffset.UtcNow;
        x.Slug = string.Concat(x.Name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')).Trim('-');
    }

    private static IResult SubAction(Db db, UserRec u, string? action, int days, string? plan, string? reason, string actor)
    {
        var s = u.Sub!;
        var now = DateTimeOffset.UtcNow;
        switch (action?.ToLowerInvariant())
        {
            case "extend" when days > 0:
                s.ExpiresAt = (s.ExpiresAt > now ? s.ExpiresAt.Value : now).AddDays(days);
                if (s.Status is "expired" or "revoked") s.Status = "active";
                break;
            case "extend": return Err(400, "Extend by at least one day.");
            case "plan" when !string.IsNullOrWhiteSpace(plan): s.Plan = plan.Trim(); break;
            case "plan": return Err(400, "Name the plan.");
            case "cancel": s.Status = "cancelled"; s.AutoRenew = false; break;
            case "revoke": s.Status = "revoked"; s.ExpiresAt = now; s.AutoRenew = false; s.LastReason = reason ?? ""; break;
            default: return Err(400, "Unknown action; use extend, plan, cancel or revoke.");
        }
        s.LastEvent = "ADMIN_" + action!.ToUpperInvariant();
        u.History.Add(new { at = now, @event = action.ToLowerInvariant(), plan = s.Plan, status = s.Status, detail = reason ?? $"by {actor}" });
        db.Log("Warning", "Subscriptions", actor, "subscription." + action.ToLowerInvariant(), $"{u.Email}: {action}", reason ?? "");
        return Results.Ok(SubRow(u));
    }
}
