/*
 * Plain mutable data holders for one account snapshot and the login sessions it lists. Each string
 * property starts non-null and each array starts empty, so a freshly constructed object can be
 * read without null checks.
 */
namespace brivolin.Optimizer.Application;

public sealed class AccountSnapshotDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string AccountStatus { get; set; } = "ACTIVE";
    public string Role { get; set; } = "User";
    public bool EmailVerified { get; set; }
    public bool GoogleLinked { get; set; }
    public bool DiscordLinked { get; set; }
    public bool PasswordSet { get; set; }
    public bool IsPro { get; set; }
    public string Plan { get; set; } = "Free";
    public string SubscriptionStatus { get; set; } = "free";
    /// <summary>
    /// Nullable here, while the session expiry below is not, so an account may report no expiry
    /// date.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool AutoRenew { get; set; }
    public string GrantSource { get; set; } = "";
    public string PaymentBrand { get; set; } = string.Empty;
    public string PaymentLast4 { get; set; } = string.Empty;
    public string[] FreeTweakIds { get; set; } = [];
    public AccountSessionDto[] Sessions { get; set; } = [];
}

public sealed class AccountSessionDto
{
    public Guid Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public bool Revoked { get; set; }
}
