/*
 * Plain data classes for checkout and subscription results, offers, and the admin dashboard, user,
 * subscription, health-check and tweak-catalog views. Most properties start with a value, so a
 * newly built or partly filled instance gives non-null strings and empty lists. A few read-only
 * properties turn stored values into display text. These properties are recomputed on every read,
 * so they follow later changes to the values they use. AdminUserDetail extends AdminUserRow, so a
 * detail object also has all of the row's labels. Every date label converts with ToLocalTime, so
 * the text it shows depends on the machine's time zone.
 */
using System.Text.Json.Serialization;

namespace brivolin.Optimizer.Application;

public sealed class SubscribeResult
{
    public string ApprovalUrl         { get; set; } = string.Empty;
    public string PayPalOrderId       { get; set; } = string.Empty;
    public string PayPalSubscriptionId { get; set; } = string.Empty;
    public decimal Amount             { get; set; }
    public string Currency            { get; set; } = "USD";
    public string Plan                { get; set; } = "Premium";

    /// <summary>
    /// Starts empty, unlike Currency and Plan, so a result that was never given a status can be
    /// told apart from a real one.
    /// </summary>
    public string Status              { get; set; } = string.Empty;

    public string PaymentMethod       { get; set; } = "Unknown";
}

public sealed class CheckoutStatusDto
{
    public string Status              { get; set; } = string.Empty;
    public string PayPalOrderId       { get; set; } = string.Empty;
    public decimal Amount             { get; set; }
    public string Currency            { get; set; } = "USD";
    public string Plan                { get; set; } = "Premium";
    public bool Verified              { get; set; }
    public bool PremiumActive         { get; set; }
    public DateTimeOffset Created     { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
    public string PaymentMethod       { get; set; } = "Unknown";
    public string TransactionId       { get; set; } = string.Empty;
}

public sealed class OfferDto
{
    public bool Available { get; set; }
    public string InternalId { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Title { get; set; } = "UNLOCK THE FULL brivolin EXPERIENCE";
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal OriginalPrice { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// Worked example: Price 9.5 with Currency "USD" gives "$9.50", with "EUR" gives "EUR 9.50",
    /// and with a blank currency gives "9.50". The "USD" match is exact and case-sensitive, so
    /// "usd" gives "usd 9.50". The "0.00" format uses the current culture's decimal separator.
    /// </summary>
    public string PriceLabel => string.IsNullOrWhiteSpace(Currency)
        ? Price.ToString("0.00")
        : (Currency == "USD" ? "$" : Currency + " ") + Price.ToString("0.00");
    public string CtaText { get; set; } = "UPGRADE TO PREMIUM";
    public string Badge { get; set; } = "OFFER";
    public string Currency { get; set; } = "USD";
    public string BillingPeriod { get; set; } = "MONTH";
    public string DiscountType { get; set; } = "none";
    public string Status { get; set; } = "Active";
    public string TargetAudience { get; set; } = "all";
    public Guid? PlanId { get; set; }
    public DateTimeOffset StartAt { get; set; }
    public DateTimeOffset? EndAt { get; set; }
}

public sealed class AdminOverviewDto
{
    public int TotalUsers { get; set; }
    public int ActiveUsers { get; set; }
    public int PremiumUsers { get; set; }
    public int FreeUsers { get; set; }
    public int TrialUsers { get; set; }
    public int NewUsers { get; set; }
    public int VerifiedUsers { get; set; }
    public int SuspendedUsers { get; set; }
    public string Health { get; set; } = "ok";
    public int ActiveSubscriptions { get; set; }
    public int ExpiredSubscriptions { get; set; }
    public int ExpiringSubscriptions { get; set; }
    public decimal MonthlyRevenue { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// Both labels always show two decimals and no grouping, so 1234.5 becomes "1234.50".
    /// </summary>
    public string MonthlyRevenueLabel => MonthlyRevenue.ToString("0.00");
    public string TotalRevenueLabel => TotalRevenue.ToString("0.00");
    public int PaymentEvents { get; set; }
    public int FailedPayments { get; set; }
    public int FailedLoginAttempts { get; set; }
    public int SystemErrors { get; set; }
    /// <summary>
    /// Chart series start as empty lists, so a view can loop over them without a null check.
    /// </summary>
    public List<AdminChartPoint> UserGrowth { get; set; } = new();
    public List<AdminChartPoint> SubscriptionGrowth { get; set; } = new();
    public List<AdminChartPoint> Revenue { get; set; } = new();
    public AdminActiveExpired ActiveVsExpired { get; set; } = new();
    public List<AdminLogRow> Activity { get; set; } = new();
}

public sealed class AdminChartPoint
{
    public string Label { get; set; } = "";
    public double Value { get; set; }
    /// <summary>
    /// Starts at 4, not 0. Nothing in this class derives it from Value, so whoever fills a point
    /// sets both.
    /// </summary>
    public double Height { get; set; } = 4;
}

public sealed class AdminActiveExpired
{
    public int Active { get; set; }
    public int Expired { get; set; }
}

public sealed class AdminLogPage
{
    /// <summary>
    /// Set apart from Items, so for a paged result it can be larger than Items.Count.
    /// </summary>
    public int Total { get; set; }
    public List<AdminLogRow> Items { get; set; } = new();
}

/// <summary>
/// Left unsealed because AdminUserDetail derives from it.
/// </summary>
public class AdminUserRow
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = "User";
    public string AccountStatus { get; set; } = "ACTIVE";
    public bool IsPro { get; set; }
    public string SubscriptionPlan { get; set; } = "Free";
    public string SubscriptionStatus { get; set; } = "none";
    public string GrantSource { get; set; } = "";
    public string TrialStatus { get; set; } = "";
    public bool EmailVerified { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public DateTimeOffset? SubscriptionExpiry { get; set; }

    /// <summary>
    /// Uses the first letter of DisplayName, upper-cased with the invariant culture. If DisplayName
    /// is blank or only whitespace, it uses the first letter of Email, and if Email is empty it
    /// returns "?". Example: DisplayName "" and Email "sam@x" give "S".
    /// </summary>
    public string Initial => !string.IsNullOrWhiteSpace(DisplayName)
        ? DisplayName[..1].ToUpperInvariant()
        : (Email.Length > 0 ? Email[..1].ToUpperInvariant() : "?");

    /// <summary>
    /// The conditional binds after the "||", so the test is (IsPro or Role is one of three exact,
    /// case-sensitive names). Example: IsPro false, Role "Admin" and the default SubscriptionPlan
    /// "Free" give "Free". Only a blank plan falls back to "Premium".
    /// </summary>
    public string PlanLabel => IsPro || Role is "Pro" or "Admin" or "SuperAdmin"
        ? (string.IsNullOrWhiteSpace(SubscriptionPlan) ? "Premium" : SubscriptionPlan)
        : "Free";

    public string VerifyLabel => EmailVerified ? "Verified" : "Unverified";
    /// <summary>
    /// Month names follow the current culture.
    /// </summary>
    public string CreatedLabel => $"{CreatedAt.ToLocalTime():dd MMM yyyy}";
    /// <summary>
    /// A null LastLoginAt shows "Never" rather than a date.
    /// </summary>
    public string LastLoginLabel => LastLoginAt is { } t ? $"{t.ToLocalTime():dd MMM yyyy HH:mm}" : "Never";
    public string ExpiryLabel => SubscriptionExpiry is { } e ? $"{e.ToLocalTime():dd MMM yyyy}" : "—";
}

public sealed class AdminUserDetail : AdminUserRow
{
    public string AdminNotes { get; set; } = string.Empty;
    public DateTimeOffset? PasswordChangedAt { get; set; }
    public bool ForcePasswordReset { get; set; }
    /// <summary>
    /// Counts failed logins for this one user, separate from the dashboard-wide total in
    /// AdminOverviewDto.
    /// </summary>
    public int FailedLoginAttempts { get; set; }
    public int ActiveSessions { get; set; }
    public string PasswordChangedLabel => PasswordChangedAt is { } p ? $"{p.ToLocalTime():dd MMM yyyy HH:mm}" : "Unknown";
    /// <summary>
    /// Has no initializer, so it stays null until it is assigned.
    /// </summary>
    public AdminUserSubscription SubscriptionDetail { get; set; }
    public List<AdminNoteDto> Notes { get; set; } = new();
    public List<AdminSubHistoryRow> SubscriptionHistory { get; set; } = new();
    public List<AdminPaymentRow> Payments { get; set; } = new();
    /// <summary>
    /// Also has no initializer and is null until it is set.
    /// </summary>
    public AdminUserUsage Usage { get; set; }
    public List<AdminLogRow> Activity { get; set; } = new();
}

public sealed class AdminUserSubscription
{
    public Guid Id { get; set; }
    public string Plan { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool AutoRenew { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string GrantSource { get; set; } = string.Empty;
    public DateTimeOffset? CurrentPeriodStart { get; set; }
    /// <summary>
    /// These two PayPal ids have no initializer, unlike the other strings in this class, so they
    /// can be null.
    /// </summary>
    public string PayPalOrderId { get; set; }
    public string PayPalSubscriptionId { get; set; }
    public string LastEvent { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public DateTimeOffset? TrialStart { get; set; }
    public DateTimeOffset? TrialEnd { get; set; }
    public string TrialStatus { get; set; } = string.Empty;
    public string LastReason { get; set; } = string.Empty;

    /// <summary>
    /// GrantSource "admin" is matched ignoring case and wins over Provider. For example, "ADMIN"
    /// with Provider "PayPal" gives "Admin Granted". Otherwise the label is the Provider, or an em
    /// dash when Provider is blank.
    /// </summary>
    public string SourceLabel => string.Equals(GrantSource, "admin", StringComparison.OrdinalIgnoreCase)
        ? "Admin Granted"
        : (string.IsNullOrWhiteSpace(Provider) ? "—" : Provider);

    public string ExpiryLabel => ExpiresAt is { } e ? $"{e.ToLocalTime():dd MMM yyyy}" : "—";
    public string StartLabel => CurrentPeriodStart is { } s ? $"{s.ToLocalTime():dd MMM yyyy}" : "—";
}

public sealed class AdminUserUsage
{
    public int LoginActivity { get; set; }
    /// <summary>
    /// The only property marked nullable here; it is null when there is nothing to report.
    /// </summary>
    public string? LastOptimization { get; set; }
    /// <summary>
    /// Starts as an empty array, never null, unless it is replaced with null.
    /// </summary>
    public string[] GamesUsed { get; set; } = Array.Empty<string>();
    public int RecentErrors { get; set; }
}

public sealed class AdminSubRow
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? CurrentPeriodStart { get; set; }
    public bool AutoRenew { get; set; }
    public string LastEvent { get; set; } = string.Empty;
    public string Payment { get; set; } = string.Empty;

    public string StartLabel => CurrentPeriodStart is { } s ? $"{s.ToLocalTime():dd MMM yyyy}" : "—";
    public string ExpirationLabel => ExpiresAt is { } c ? $"{c.ToLocalTime():dd MMM yyyy}" : "—";
    /// <summary>
    /// Maps the flag straight to "On" or "Off", with no third state.
    /// </summary>
    public string RenewLabel => AutoRenew ? "On" : "Off";
}

public sealed class AdminStatusDto
{
    public string Product { get; set; } = "brivolin Optimizer";
    public List<AdminHealthCheck> Checks { get; set; } = new();
}

public sealed class AdminHealthCheck
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "OFFLINE", so a check that was never updated does not read as healthy.
    /// </summary>
    public string State { get; set; } = "OFFLINE";
    public string Detail { get; set; } = string.Empty;
}

public sealed class AdminFreePoolRow
{
    public bool Eligible { get; set; }
    public string OptimizerId { get; set; } = string.Empty;
}

public sealed class AdminCatalogTweak
{
    public string OptimizerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Risk { get; set; } = "Low";

    /// <summary>
    /// Enabled is the only flag here that starts true; the other flags start false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool Experimental { get; set; }
    public bool Premium { get; set; }
    public bool RequiresAdmin { get; set; }
    public bool RequiresRestart { get; set; }
    public bool Recommended { get; set; }
    public bool FreeEligible { get; set; }
    public int SortOrder { get; set; }

    public string ShortName { get; set; } = string.Empty;
    public string DetailedDescription { get; set; } = string.Empty;
    /// <summary>
    /// Kept separate from the Premium flag, which starts false. Nothing in this class keeps the two
    /// in step.
    /// </summary>
    public string AccessLevel { get; set; } = "Premium";
    public string Icon { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
    /// <summary>
    /// Stored as dotted text, not a Version object.
    /// </summary>
    public string MinimumWindowsVersion { get; set; } = "10.0.19041";
}
