using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.UI;

public sealed class DonationLeadersDto
{
    /// <summary>
    /// Initializers keep these arrays non-null when a payload omits them.
    /// </summary>
    public DonationLeaderDto[] Leaders { get; set; } = Array.Empty<DonationLeaderDto>();
    public DonationLeaderDto[] Recent { get; set; } = Array.Empty<DonationLeaderDto>();
    public string Currency { get; set; } = "USD";
    public decimal[] Presets { get; set; } = Array.Empty<decimal>();
}

public sealed class DonationLeaderDto
{
    public decimal Amount { get; set; }
    /// <summary>
    /// Always formatted as USD, regardless of the Currency value.
    /// </summary>
    public string AmountUsd => DonationMoney.FormatUsd(Amount);
    public string DisplayName { get; set; } = "Anonymous";
    public string Currency { get; set; } = "USD";
}

public sealed class DonationCheckoutDto
{
    public string ApprovalUrl { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
}

public sealed class DonationPresetPick
{
    public decimal Amount { get; init; }
    public string Label { get; init; } = "";
    public bool Selected { get; init; }
}
