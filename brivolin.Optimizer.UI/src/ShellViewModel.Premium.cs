using System.Windows.Threading;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    /// <summary>Checkout status poll, created on the first checkout.</summary>
    private DispatcherTimer? _paymentPoll;

    /// <summary>Consecutive PAYMENT_UNKNOWN answers of the poll.</summary>
    private int _paymentUnknownStreak;

    public string CheckoutButtonLabel =>
        CheckoutBusy
            ? "CHECKOUT IN PROGRESS…"
            : CurrentOffer.Available && !string.IsNullOrWhiteSpace(CurrentOffer.CtaText)
                ? CurrentOffer.CtaText
                : "UPGRADE TO PREMIUM";

    private async Task LoadCurrentOfferAsync()
    {
        var offer = await _billing.CurrentOfferAsync(CancellationToken.None);
        // A failed call leaves an offer with Available false, so checkout stays blocked.
        CurrentOffer = offer.Succeeded && offer.Value is not null ? offer.Value : new OfferDto();
        RefreshPremiumLabels();
    }

    /// <summary>
    /// Until the server's offer arrives the banner shows the OfferDto defaults, with Available
    /// false, so checkout stays blocked.
    /// </summary>
    private void ApplyOfferBannerFallback()
    {
        CurrentOffer = new OfferDto();
        OfferPriceLabel = string.Empty;
    }

    /// <summary>
    /// The subscription half of RefreshBillingAsync, also run by the 90 s entitlement timer: the
    /// server's subscription answer is copied into the cached session, then the premium labels and
    /// crosshair locks follow it, and the optimizer unlocks when Premium changed.
    /// </summary>
    private async Task SyncEntitlementAsync()
    {
        var wasPremium = IsPremiumUser;
        var sub = await _billing.MySubscriptionAsync(CancellationToken.None);
        if (sub.Succeeded && sub.Value is not null)
        {
            MySubscription = sub.Value;
            var tokens = _tokens.Load();
            if (tokens is not null)
            {
                tokens.IsPro = sub.Value.IsPro;

                // Keep the cached session in sync with what the backend knows.
                if (sub.Value.IsPro && tokens.Role == "User")
                    tokens.Role = "Pro";
                else if (!sub.Value.IsPro && tokens.Role == "Pro")
                    tokens.Role = "User";

                _tokens.Save(tokens);
            }
        }

        RefreshPremiumLabels();
        RefreshCrosshairLocks();
        if (wasPremium != IsPremiumUser)
        {
            await RefreshCatalogAsync();
        }
    }

    /// <summary>Premium texts, derived only from the server's subscription and offer answers.</summary>
    private void RefreshPremiumLabels()
    {
        IsPremiumUser = _entitlements.IsPro(new AuthTokens { IsPro = MySubscription.IsPro, Role = MySubscription.Role });
        PremiumLabel = IsPremiumUser ? "PREMIUM" : "FREE";
        PremiumCardTitle = IsPremiumUser ? "PREMIUM PLAN" : "FREE PLAN";
        PremiumCardBody = IsPremiumUser
            ? MySubscription.ExpiresAt is { } expires
                ? $"{MySubscription.Plan} · access until {expires.LocalDateTime:d}"
                : $"{MySubscription.Plan} · full optimization library"
            : "10 selected optimizations available";
        PremiumCardAction = IsPremiumUser ? "MANAGE SUBSCRIPTION" : CheckoutButtonLabel;
        OfferPriceLabel = CurrentOffer.Available ? CurrentOffer.PriceLabel : string.Empty;
        if (CurrentOffer.Available)
        {
            if (!string.IsNullOrWhiteSpace(CurrentOffer.Title)) PremiumHeadline = CurrentOffer.Title;
            if (!string.IsNullOrWhiteSpace(CurrentOffer.Description)) PremiumSubtitle = CurrentOffer.Description;
        }
    }
}
