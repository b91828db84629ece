/*
 * Holds the sign-in and account flags the auth pane binds to: provider availability and link
 * state, whether the account has its own password, and which auth buttons and panels are visible.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private bool showPassword;

    [ObservableProperty]
    private bool googleConfigured;

    [ObservableProperty]
    private bool discordConfigured;

    [ObservableProperty]
    private bool discordCanUse;

    [ObservableProperty]
    private bool discordLinked;

    /// <summary>
    /// Starts false, matching the initial Google and Discord link prompts that ask for a cabinet
    /// password first.
    /// </summary>
    [ObservableProperty]
    private bool passwordSet;

    /// <summary>
    /// RefreshAccountSnapshotAsync sets this only when Google is linked and the account has a
    /// password.
    /// </summary>
    [ObservableProperty]
    private bool canDisconnectGoogle;

    [ObservableProperty]
    private bool canDisconnectDiscord;

    [ObservableProperty]
    private bool authBusy;

    /// <summary>
    /// Starts true, so the retry button is visible until SetAuthPane or an auth request turns it
    /// off.
    /// </summary>
    [ObservableProperty]
    private bool showAuthRetry = true;

    [ObservableProperty]
    private bool showAuthCancel;

    [ObservableProperty]
    private bool showAuthForgot;

    [ObservableProperty]
    private bool showLoginAgain;

    [ObservableProperty]
    private bool showTechnicalDetails;
}
