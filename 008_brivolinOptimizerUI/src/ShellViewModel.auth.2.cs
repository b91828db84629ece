using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Hardware;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Each field marked this way becomes a generated public property that raises a change
    /// notification only when the assigned value differs, so the screen redraws just on real
    /// changes.
    /// </summary>
    [ObservableProperty]
    private bool rememberMe;

    [ObservableProperty]
    private string authStatus = string.Empty;

    [ObservableProperty]
    private string verifyCode = string.Empty;

    [ObservableProperty]
    private string resetToken = string.Empty;

    [ObservableProperty]
    private string newPassword = string.Empty;

    /// <summary>
    /// Starts at the idle phase, as does the payment state below, so a new instance shows no
    /// checkout in progress.
    /// </summary>
    [ObservableProperty]
    private string paymentPhase = PaymentPhaseIdle;

    [ObservableProperty]
    private bool showPaymentOverlay;

    [ObservableProperty]
    private string paymentState = PaymentStateIdle;

    [ObservableProperty]
    private string paymentHeadline = string.Empty;

    [ObservableProperty]
    private string paymentDetail = string.Empty;

    [ObservableProperty]
    private string paymentPlanLabel = string.Empty;

    [ObservableProperty]
    private string paymentAmountLabel = string.Empty;

    [ObservableProperty]
    private string paymentTransactionLabel = string.Empty;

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

    /// <summary>
    /// Stays 0 with both layout flags false until a width is assigned, so no sidebar layout is
    /// selected before then.
    /// </summary>
    [ObservableProperty]
    private double sidebarWidth;

    [ObservableProperty]
    private bool layoutNarrow;

    [ObservableProperty]
    private bool layoutWide;

    /// <summary>
    /// Motion starts at full intensity with every animation switch on.
    /// </summary>
    [ObservableProperty]
    private string motionIntensity = "Full";

    [ObservableProperty]
    private bool pageTransitionsEnabled = true;

    [ObservableProperty]
    private bool textAnimationsEnabled = true;

    [ObservableProperty]
    private bool cardAnimationsEnabled = true;

    [ObservableProperty]
    private bool backgroundEffectsEnabled = true;

    [ObservableProperty]
    private string accountStateLabel = string.Empty;

    [ObservableProperty]
    private bool showAuthShell;

    /// <summary>
    /// Read once when the instance is built and not refreshed afterwards.
    /// </summary>
    [ObservableProperty]
    private string authMachine = HardwareProfile.MachineTag();

    [ObservableProperty]
    private string loginButtonLabel = "Enter the Coop";

    [ObservableProperty]
    private string emailHint = "Company email working best.";

    [ObservableProperty]
    private string passwordHint = "At least 10 characters with a letter and a number.";

    [ObservableProperty]
    private bool emailLooksValid;

    [ObservableProperty]
    private string emailHintBrush = string.Empty;
}
