/*
 * Runs the donation page: presets and supporters are fetched from the billing client, the user
 * picks a preset or types an amount, and DonateAsync creates a checkout order and opens its
 * approval URL through the shell. DonationCustom and DonationAmount decide the amount together:
 * typed text wins over the preset, and picking a preset clears the text. RefreshDonationPicks
 * rebuilds the preset buttons so their selected flag follows the same rule, and DonationMoney
 * formats the shown amounts as dollars.
 */
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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

/// <summary>
/// A blank ApprovalUrl makes DonateAsync treat the order as failed.
/// </summary>
public sealed class DonationCheckoutDto
{
    public string ApprovalUrl { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
}

/// <summary>
/// Init-only, so a changed selection means building new picks rather than editing these.
/// </summary>
public sealed class DonationPresetPick
{
    public decimal Amount { get; init; }
    public string Label { get; init; } = "";
    public bool Selected { get; init; }
}

public static class DonationMoney
{
    /// <summary>For example 5 gives "$5.00", whatever the current culture.</summary>
    public static string FormatUsd(decimal amount) => "$" + amount.ToString("0.00", CultureInfo.InvariantCulture);
}

public sealed partial class ShellViewModel
{
    private void RefreshDonationPicks()
    {
        // A preset shows as picked only while no custom amount is typed.
        var custom = !string.IsNullOrWhiteSpace(DonationCustom);
        // With presets 5, 10 and 25, DonationAmount 10 and no custom text, only "$10.00" is
        // selected; any typed text deselects every preset.
        DonationPresetPicks = DonationPresets
            .Select(a => new DonationPresetPick
            {
                Amount = a,
                Label = DonationMoney.FormatUsd(a),
                Selected = !custom && a == DonationAmount
            })
            .ToList();
    }

    /// <summary>Supporters and preset amounts for the Donation page, from the anonymous leaders list.</summary>
    internal async Task LoadDonationPageAsync(CancellationToken cancellationToken)
    {
        var result = await _billing.DonationLeadersAsync<DonationLeadersDto>(cancellationToken);
        // On failure the earlier leaders, recent list and presets stay in place.
        if (!result.Succeeded || result.Value is null)
        {
            DonationLeadersUnavailable = true;
            DonationStatus = "Supporters could not be loaded right now.";
            return;
        }

        DonationLeaders = result.Value.Leaders;
        DonationRecent = result.Value.Recent;
        // An empty preset array keeps the presets already shown.
        if (result.Value.Presets.Length > 0)
        {
            DonationPresets = result.Value.Presets;
        }

        DonationLeadersUnavailable = false;
        DonationStatus = string.Empty;
    }

    [RelayCommand]
    public Task RefreshDonationLeadersAsync() => LoadDonationPageAsync(CancellationToken.None);

    [RelayCommand]
    public void PickDonationPreset(DonationPresetPick? pick)
    {
        if (pick is null)
        {
            return;
        }

        // The text is cleared first because DonateAsync parses any custom text instead of using
        // the picked amount.
        DonationCustom = string.Empty;
        DonationAmount = pick.Amount;
    }

    [RelayCommand]
    public async Task DonateAsync()
    {
        // Blocks a second checkout while one is in flight.
        if (DonationBusy)
        {
            return;
        }

        var amount = DonationAmount;
        // Custom text wins. Spaces and one leading "$" are stripped, and the rest is parsed with
        // the current culture's separators, so "$12.50" reads as 12.5 where "." is the decimal
        // point.
        if (!string.IsNullOrWhiteSpace(DonationCustom)
            && !decimal.TryParse(DonationCustom.Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.CurrentCulture, out amount))
        {
            DonationStatus = "Enter an amount such as 5 or 12.50.";
            return;
        }

        // This catches a zero preset and negative typed amounts, which NumberStyles.Number
        // accepts.
        if (amount <= 0)
        {
            DonationStatus = "Enter an amount above zero.";
            return;
        }

        DonationBusy = true;
        try
        {
            DonationStatus = "Creating a PayPal order…";
            var order = await _billing.DonationCheckoutAsync<DonationCheckoutDto>(amount, DonationShowName, CancellationToken.None);
            // A reported success without an approval URL is handled like a failure.
            if (!order.Succeeded || order.Value is null || string.IsNullOrWhiteSpace(order.Value.ApprovalUrl))
            {
                DonationStatus = string.IsNullOrWhiteSpace(order.Message) ? "PayPal checkout could not be started." : order.Message;
                return;
            }

            try
            {
                // UseShellExecute lets the system open the URL with its default handler instead of
                // running it as a program.
                Process.Start(new ProcessStartInfo { FileName = order.Value.ApprovalUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DonationStatus = "PayPal Secure Checkout could not be opened. " + ex.Message;
                return;
            }

            // This only confirms that checkout opened; the payment's outcome is not tracked here.
            DonationStatus = $"Complete your {DonationMoney.FormatUsd(amount)} donation in PayPal Secure Checkout. Thank you!";
        }
        finally
        {
            // Runs on every exit path, including the early returns and exceptions, so the button
            // is never left blocked.
            DonationBusy = false;
        }
    }
}
