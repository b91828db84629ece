using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's generator turns each field into a public property with a capitalized name (for
    /// example ConfirmResetPassword) that raises change notifications, which is why the class must
    /// stay partial. Bindings use those generated names, so renaming a field renames the property.
    /// The string fields start null until first assigned.
    /// </summary>
    [ObservableProperty] private string confirmResetPassword;
    [ObservableProperty] private string displayNameHint;
    [ObservableProperty] private bool googleLinked;
    [ObservableProperty] private string accountStatusText;
    /// <summary>
    /// The view only updates when a new list is assigned, because changes to an existing list's
    /// items raise no notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AccountSessionDto> accountSessions;
    [ObservableProperty] private string deletePassword;
    [ObservableProperty] private bool googleCanUse;
    [ObservableProperty] private string authStep;
    [ObservableProperty] private bool resetSent;
    [ObservableProperty] private string speedPhase;
    [ObservableProperty] private string speedStatus;
    [ObservableProperty] private string speedButtonLabel;
    [ObservableProperty] private bool speedRunning;
    [ObservableProperty] private bool speedHasResult;
    [ObservableProperty] private int speedPercent;
    [ObservableProperty] private string speedCurrent;
    [ObservableProperty] private string speedAverage;
    [ObservableProperty] private string speedTransferred;
    [ObservableProperty] private string speedElapsed;
    [ObservableProperty] private string speedDownload;
    [ObservableProperty] private string speedUpload;
    [ObservableProperty] private string speedPing;
    [ObservableProperty] private string speedPingRange;
    [ObservableProperty] private string speedJitter;
    [ObservableProperty] private string speedLoss;
    [ObservableProperty] private string speedDuration;
    [ObservableProperty] private string speedDataUsed;
    [ObservableProperty] private string speedServer;
    [ObservableProperty] private string speedPublicIp;
    [ObservableProperty] private string speedAdapter;
    [ObservableProperty] private string speedLink;
    [ObservableProperty] private string speedWifi;
    [ObservableProperty] private string speedDownloadGrade;
    [ObservableProperty] private string speedUploadGrade;
    [ObservableProperty] private string speedLatencyGrade;
}
