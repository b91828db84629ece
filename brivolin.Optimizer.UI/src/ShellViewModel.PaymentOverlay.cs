/*
 * Declares the payment overlay's visibility, layout and validation flags as [ObservableProperty]
 * fields. The toolkit turns each one into a public property that raises change notifications, so
 * the overlay can bind to them directly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Hardware;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private bool showPaymentOverlay;

    [ObservableProperty]
    private bool showPaymentRetry;

    [ObservableProperty]
    private bool showPaymentBack;

    [ObservableProperty]
    private bool showPaymentContinue;

    [ObservableProperty]
    private bool showPaymentFacts;

    [ObservableProperty]
    private bool showPaypalMark;

    [ObservableProperty]
    private bool paymentCheckingNetwork;

    [ObservableProperty]
    private bool layoutNarrow;

    [ObservableProperty]
    private bool layoutWide;

    [ObservableProperty]
    private bool emailLooksValid;
}
