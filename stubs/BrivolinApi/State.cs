// Part of the replacement of the product's HTTP API (stubs/BrivolinApi, runs and tests on this machine only):
// its in-memory state and shared helpers.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BrivolinApi;

/// <summary>
/// Keeps the replacement server's data as plain lists and case-insensitive dictionaries in Db. Its
/// constructor seeds default settings, two mail templates, a small module catalog, and one Premium
/// plan with an offer that started a day earlier. Each password is stored as a random 16-byte salt
/// plus a PBKDF2-SHA256 hash (50,000 rounds, 32 bytes). NewSession issues random hex access and
/// refresh tokens, and Caller accepts a request only when its Bearer token matches an unrevoked,
/// unexpired session whose user is ACTIVE. Apply adds an order's months of Premium, counting from
/// the current expiry while Premium is still active.
/// </summary>
public sealed class UserRec
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public byte[]? Salt { get; set; }
    public byte[]? Hash { get; set; }
    public string Role { get; set; } = "User";
    public string Status { get; set; } = "ACTIVE";
    public bool EmailVerified { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastLoginAt { get; set; }
    public DateTimeOffset? PasswordChangedAt { get; set; }
    public bool ForcePasswordReset { get; set; }
    public int FailedLogins { get; set; }
    public int Logins { get; set; }
    public string? VerifyCode { get; set; }
    public DateTimeOffset VerifyIssued { get; set; }
    public string? ResetCode { get; set; }
    public DateTimeOffset ResetIssued { get; set; }
    /// <summary>Linked sign-in providers ("google", "discord").</summary>
    public HashSet<string> Identities { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Sub? Sub { get; set; }
    public List<JsonObject> Notes { get; } = [];
    public List<object> History { get; } = [];
}

public sealed class Sub
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Plan { get; set; } = "Premium";
    public string Status { get; set; } = "active";
    public string Provider { get; set; } = "none";
    public string GrantSource { get; set; } = "none";
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? CurrentPeriodStart { get; set; }
    public bool AutoRenew { get; set; }
    public string LastEvent { get; set; } = "";
    public string PayPalOrderId { get; set; } = "";
    public string TransactionId { get; set; } = "";
    public string LastReason { get; set; } = "";
}

public sealed class Session
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string Access { get; set; } = "";
    public DateTimeOffset AccessExpires { get; set; }
    public string Refresh { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; set; }
    public bool Revoked { get; set; }
}

/// <summary>A checkout (subscription or donation). It stays pending until the stub-only pay route marks it paid.</summary>
public sealed class Order
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "subscription";
    public Guid UserId { get; set; }
    public string Plan { get; set; } = "Premium";
    public int Months { get; set; } = 1;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "USD";
    public string DisplayName { get; set; } = "Anonymous";
    public bool Paid { get; set; }
    public bool Applied { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? VerifiedAt { get; set; }
    public string TransactionId { get; set; } = "";
}

public sealed class Offer
{
    /// <summary>The server's own answer, from the status and the start/end dates (a sent value is not read).</summary>
    public bool Available => Status == "Active" && StartAt <= DateTimeOffset.UtcNow && (EndAt is null || EndAt > DateTimeOffset.UtcNow);
    public string InternalId { get; set; } = "";
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Price { get; set; }
    public decimal OriginalPrice { get; set; }
    public decimal Discount { get; set; }
    public string CtaText { get; set; } = "";
    public string Badge { get; set; } = "";
    public string Currency { get; set; } = "USD";
    public string BillingPeriod { get; set; } = "MONTH";
    public string DiscountType { get; set; } = "none";
    public string Status { get; set; } = "Active";
    public string TargetAudience { get; set; } = "all";
    public Guid? PlanId { get; set; }
    public DateTimeOffset StartAt { get; set; }
    public DateTimeOffset? EndAt { get; set; }
}

public sealed class Plan
{
    public Guid Id { get; set; }
    public string InternalId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string PayPalProductId { get; set; } = "";
    public string PayPalPlanId { get; set; } = "";
    public decimal Price { get; set; }
    public string Currency { get; set; } = "USD";
    public string BillingInterval { get; set; } = "MONTH";
    public int IntervalCount { get; set; } = 1;
    public int TotalCycles { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public string EntitlementLevel { get; set; } = "Pro";
    public string Features { get; set; } = "";
    public bool Featured { get; set; }
    public int TrialDays { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class Crosshair
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsFree { get; set; }
    public bool RequiresPremium { get; set; }
    public bool Enabled { get; set; }
    public int Version { get; set; } = 1;
    public int SortOrder { get; set; }
    public bool HasPreview => Image is not null;
    public bool HasAsset => Image is not null;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    [System.Text.Json.Serialization.JsonIgnore] public byte[]? Image { get; set; }
}

public sealed class Setting
{
    public string Key { get; set; } = "";
    public string Group { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "text";
    public string Value { get; set; } = "";
    public string DefaultValue { get; set; } = "";
}

public sealed record Snapshot(Guid Id, string Type, string TargetId, string Value, DateTimeOffset CreatedAt, string Actor);

public sealed record LogRow(Guid Id, DateTimeOffset Timestamp, string Level, string Category, string Actor, string Action, string Message, string Detail);

public sealed record MailRec(string To, string Subject, string Code, string Snippet);

public sealed class MailSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string From { get; set; } = "";
    public bool Ssl { get; set; } = true;
    public bool ApiConnected { get; set; }
    public string LastStatus { get; set; } = "Not sent: mail is kept in memory";
}

public sealed class PayPalSettings
{
    public string Environment { get; set; } = "Sandbox";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string WebhookId { get; set; } = "";
    public string PublicBaseUrl { get; set; } = "";
    public string ConnectionStatus { get; set; } = "Not connected";
    public DateTimeOffset? LastChecked { get; set; }
    public string LastError { get; set; } = "";
}

/// <summary>All state of the replacement server, in memory; requests that touch it run one at a time.</summary>
public sealed class Db
{
    public readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15);
    public readonly List<UserRec> Users = [];
    public readonly List<Session> Sessions = [];
    public readonly Dictionary<string, Order> Orders = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Offer> Offers = [];
    public readonly List<Plan> Plans = [];
    public readonly List<Crosshair> Crosshairs = [];
    public readonly List<Setting> Settings = [];
    public readonly List<Snapshot> Snapshots = [];
    public readonly List<LogRow> Logs = [];
    public readonly Dictionary<string, string> Content = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Flags = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Templates = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Categories = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JsonObject> Catalog = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<JsonObject> Announcements = [];
    public readonly List<JsonObject> Notices = [];
    public readonly MailSettings Mail = new();
    public readonly PayPalSettings PayPal = new();
    public MailRec? LastMail;

    public Db()
    {
        foreach (var (key, group, type, value) in new[]
        {
            ("app.name", "GENERAL", "text", "brivolin Optimizer"), ("app.tagline", "GENERAL", "text", ""),
            ("app.supportEmail", "GENERAL", "text", ""), ("branding.brandName", "BRANDING", "text", "brivolin"),
            ("branding.logoVisible", "BRANDING", "bool", "true"), ("branding.logoSize", "BRANDING", "text", "medium"),
            ("branding.logoAnimate", "BRANDING", "bool", "true"), ("branding.logoCompact", "BRANDING", "bool", "false"),
            ("ui.tooltips", "UI / UX", "bool", "true"), ("ui.commandHint", "UI / UX", "bool", "true"),
            ("ui.showOfferBadge", "OFFERS", "bool", "true"), ("ui.animations", "ANIMATIONS", "bool", "true"),
            ("ui.pageTransitions", "ANIMATIONS", "bool", "true"), ("ui.cardMotion", "ANIMATIONS", "bool", "true"),
            ("ui.fortniteSection", "GAMING", "bool", "true"), ("maintenance.enabled", "MAINTENANCE", "bool", "false"),
            ("maintenance.title", "MAINTENANCE", "text", "Scheduled maintenance"), ("maintenance.message", "MAINTENANCE", "text", ""),
            ("maintenance.duration", "MAINTENANCE", "text", ""), ("version.current", "SYSTEM", "text", "1.0.0"),
            ("version.minimum", "SYSTEM", "text", "1.0.0"), ("version.message", "SYSTEM", "text", ""),
            ("update.version", "SYSTEM", "text", ""), ("update.mandatory", "SYSTEM", "bool", "false"), ("update.title", "SYSTEM", "text", ""),
            ("update.notes", "SYSTEM", "text", ""), ("update.downloadUrl", "SYSTEM", "text", ""),
        })
            Settings.Add(new Setting { Key = key, Group = group, Type = type, Value = value, DefaultValue = value, Label = key });

        foreach (var (key, subject, body) in new[]
        {
            ("verify-email", "Your {{app_name}} verification code", "Hi {{user_name}}, your verification code is {{code}}."),
            ("reset-password", "Reset your {{app_name}} password", "Hi {{user_name}}, your password reset code is {{code}}."),
        })
            Templates[key] = new JsonObject { ["key"] = key, ["name"] = key, ["subject"] = subject, ["html"] = body };

        // The catalog starts with the program's module ids (those OptimizationCatalog.Create gives, part 007), as the
        // product's server holds its catalog; the free pool draws from them.
        foreach (var (id, name, category, premium) in new[]
        {
            ("mem-clean-ram-cache", "Clean RAM Cache", "Memory", false), ("perf-temp-files", "Clean temporary files", "Performance", false),
            ("power-restore-previous", "Restore previous power plan", "Power", false),
            ("power-pcie-aspm-off", "PCI Express link power saving off", "Power", false),
            ("fn-presence", "Fortnite installation", "Gaming", false), ("fn-fullscreen-mode", "Fortnite fullscreen mode", "Gaming", true),
            ("fn-win32-priority", "Fortnite foreground priority", "Gaming", true),
            ("privacy-telemetry", "Limit diagnostic data (telemetry)", "Privacy", false),
            ("privacy-advertising-id", "Turn off advertising ID", "Privacy", false),
        })
            Catalog[id] = new JsonObject
            {
                ["optimizerId"] = id, ["name"] = name, ["category"] = category, ["enabled"] = true, ["premium"] = premium,
                ["accessLevel"] = premium ? "Premium" : "Free", ["sortOrder"] = Catalog.Count,
            };

        var plan = new Plan
        {
            Id = Guid.NewGuid(), InternalId = "pro-monthly", Name = "Premium", Description = "All optimizations and premium crosshairs.",
            Price = 4.99m, CreatedAt = DateTimeOffset.UtcNow, Featured = true,
        };
        Plans.Add(plan);
        Offers.Add(new Offer
        {
            Id = Guid.NewGuid(), InternalId = "launch", Name = "Premium", Title = "UNLOCK THE FULL brivolin EXPERIENCE",
            Description = "Every optimization, every crosshair.", Price = plan.Price, OriginalPrice = plan.Price,
            CtaText = "UPGRADE TO PREMIUM", Badge = "OFFER", PlanId = plan.Id, StartAt = DateTimeOffset.UtcNow.AddDays(-1),
        });
    }

    // ----- helpers -----

    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public static string Code() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    public static void SetPassword(UserRec u, string password)
    {
        u.Salt = RandomNumberGenerator.GetBytes(16);
        u.Hash = Rfc2898DeriveBytes.Pbkdf2(password, u.Salt, 50_000, HashAlgorithmName.SHA256, 32);
        u.PasswordChangedAt = DateTimeOffset.UtcNow;
    }

    public static bool CheckPassword(UserRec u, string? password) =>
        u.Salt is not null && u.Hash is not null && password is not null
        && CryptographicOperations.FixedTimeEquals(u.Hash, Rfc2898DeriveBytes.Pbkdf2(password, u.Salt, 50_000, HashAlgorithmName.SHA256, 32));

    /// <summary>The rule the sign-up page shows: at least 10 characters with a letter and a number.</summary>
    public static string? PasswordProblem(string? p) =>
        p is null || p.Length < 10 || !p.Any(char.IsLetter) || !p.Any(char.IsDigit)
            ? "The password needs at least 10 characters with a letter and a number." : null;

    public UserRec? ByEmail(string? email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static bool PremiumActive(UserRec u) =>
        u.Sub is { Status: "active" or "cancelled" } s && s.ExpiresAt > DateTimeOffset.UtcNow;

    public static string PlanOf(UserRec u) => PremiumActive(u) ? u.Sub!.Plan : "Free";

    public static bool IsPro(UserRec u) => PremiumActive(u) || u.Role is "Pro" or "Admin" or "SuperAdmin";

    public static bool IsAdmin(UserRec u) => u.Role is "Admin" or "SuperAdmin";

    public Session NewSession(UserRec u, bool remember)
    {
        var s = new Session
        {
            UserId = u.Id, Access = Token(), Refresh = Token(), AccessExpires = DateTimeOffset.UtcNow + AccessLife,
            ExpiresAt = DateTimeOffset.UtcNow + (remember ? TimeSpan.FromDays(30) : TimeSpan.FromDays(1)),
        };
        Sessions.Add(s);
        u.LastLoginAt = DateTimeOffset.UtcNow;
        u.Logins++;
        u.FailedLogins = 0;
        return s;
    }

    public object AuthReply(UserRec u, Session s) => new
    {
        accessToken = s.Access, refreshToken = s.Refresh, accessExpires = s.AccessExpires, role = u.Role, email = u.Email,
        isPro = IsPro(u), userId = u.Id, emailVerified = u.EmailVerified, displayName = u.DisplayName,
    };

    public UserRec? Caller(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = h[7..].Trim();
        var s = Sessions.FirstOrDefault(x => x.Access == token);
        if (s is null || s.Revoked || s.AccessExpires <= DateTimeOffset.UtcNow || s.ExpiresAt <= DateTimeOffset.UtcNow) return null;
        var u = Users.FirstOrDefault(x => x.Id == s.UserId);
        if (u is null || u.Status != "ACTIVE") return null;
        c.Items["session"] = s;
        return u;
    }

    public void RevokeSessions(Guid userId)
    {
        foreach (var s in Sessions.Where(s => s.UserId == userId)) s.Revoked = true;
    }

    public void Log(string level, string category, string actor, string action, string message, string detail = "") =>
        Logs.Add(new LogRow(Guid.NewGuid(), DateTimeOffset.UtcNow, level, category, actor, action, message, detail));

    public string Setting(string key) => Settings.FirstOrDefault(s => s.Key == key)?.Value ?? "";

    /// <summary>Mail isn't sent: the rendered message is kept as the latest one, where the admin mail calls read it.</summary>
    public void SendMail(string template, UserRec u, string code)
    {
        var t = Templates.GetValueOrDefault(template);
        var subject = Render((string?)t?["subject"] ?? template, u, code);
        var body = Render((string?)t?["html"] ?? code, u, code);
        LastMail = new MailRec(u.Email, subject, code, body);
        Log("Info", "Email", "system", "mail." + template, $"Mail '{subject}' kept for {u.Email}");
    }

    public string Render(string text, UserRec u, string code) =>
        text.Replace("{{user_name}}", u.DisplayName).Replace("{{code}}", code).Replace("{{app_name}}", Setting("app.name"));

    /// <summary>Grants Premium for a paid subscription checkout once.</summary>
    public void Apply(Order o)
    {
        if (!o.Paid || o.Applied || o.Kind != "subscription") return;
        var u = Users.FirstOrDefault(x => x.Id == o.UserId);
        if (u is null) return;
        var now = DateTimeOffset.UtcNow;
        var start = PremiumActive(u) ? u.Sub!.ExpiresAt!.Value : now;
        u.Sub ??= new Sub();
        u.Sub.Plan = o.Plan; u.Sub.Status = "active"; u.Sub.Provider = "PayPal"; u.Sub.GrantSource = "payment";
        u.Sub.CurrentPeriodStart = now; u.Sub.ExpiresAt = start.AddMonths(o.Months); u.Sub.AutoRenew = true;
        u.Sub.LastEvent = "PAYMENT.CAPTURE.COMPLETED"; u.Sub.PayPalOrderId = o.Id; u.Sub.TransactionId = o.TransactionId;
        o.Applied = true;
        u.History.Add(new { at = now, @event = "activated", plan = o.Plan, status = "active", detail = o.Id });
        Log("Info", "Billing", u.Email, "premium.activated", $"Premium active until {u.Sub.ExpiresAt:yyyy-MM-dd}", o.Id);
    }
}
