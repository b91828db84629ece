/*
 * Mutable data carriers for the admin panel and the account view: PayPal connection settings,
 * billing plans, and the signed-in user's access state. Every property starts at a default, so a
 * newly created object shows readable text before the server fills it in. The only logic is in the
 * two computed display strings, Display and SourceLabel.
 */
namespace brivolin.Optimizer.Application;

/// <summary>
/// Stored PayPal settings in the admin panel.
/// </summary>
public sealed class PayPalAdminSettings
{
    public string Environment { get; set; } = "Sandbox";
    public string ClientId { get; set; } = string.Empty;
    public bool SecretConfigured { get; set; }
    public string ClientSecret { get; set; } = string.Empty;
    public string WebhookId { get; set; } = string.Empty;
    public bool WebhookVerified { get; set; }
    public string WebhookUrl { get; set; } = string.Empty;
    public string PublicBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Stays "Unknown" until a connection check sets it, together with LastChecked and LastError.
    /// </summary>
    public string ConnectionStatus { get; set; } = "Unknown";
    public DateTimeOffset? LastChecked { get; set; }
    public string LastError { get; set; } = string.Empty;
}

/// <summary>
/// A PayPal plan as the server knows it.
/// </summary>
public sealed class BillingPlanDto
{
    public Guid Id { get; set; }
    public string InternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PayPalProductId { get; set; } = string.Empty;
    public string PayPalPlanId { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Currency { get; set; } = "USD";
    public string BillingInterval { get; set; } = "MONTH";
    public int IntervalCount { get; set; } = 1;
    public int TotalCycles { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public string EntitlementLevel { get; set; } = "Pro";
    public string Features { get; set; } = string.Empty;
    public bool Featured { get; set; }
    public int TrialDays { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// The price uses the current culture's decimal separator, so Name "Pro" with Price 4.5 gives
    /// "Pro  ·  $4.50 offer" where the separator is a dot. The dollar sign is literal text and is
    /// not taken from Currency.
    /// </summary>
    public string Display => $"{Name}  ·  ${Price:0.00} offer";
}

/// <summary>The signed-in user's access state.</summary>
public sealed class UserSubscriptionDto
{
    public string Role { get; set; } = "User";
    public bool IsPro { get; set; }
    public string Plan { get; set; } = "Free";
    public string Status { get; set; } = "none";
    public string Provider { get; set; } = "none";
    public string? PayPalSubscriptionId { get; set; }
    public string GrantSource { get; set; } = "none";
    public string PaymentBrand { get; set; } = string.Empty;
    public string PaymentLast4 { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool AutoRenew { get; set; }
    public string LastEvent { get; set; } = string.Empty;

    /// <summary>
    /// An admin grant wins over any provider, and the "admin" match ignores case. Otherwise an
    /// empty, whitespace or exactly "none" provider shows an em dash, while any other value such as
    /// "paypal" is shown as is. The "none" test is case-sensitive, so "None" is shown verbatim.
    /// </summary>
    public string SourceLabel =>
        string.Equals(GrantSource, "admin", StringComparison.OrdinalIgnoreCase)
            ? "Admin Granted"
            : string.IsNullOrWhiteSpace(Provider) || Provider == "none"
                ? "—"
                : Provider;
}
