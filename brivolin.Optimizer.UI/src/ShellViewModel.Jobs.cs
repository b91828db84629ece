/*
 * Command handlers that validate form input, call the injected services and copy their results
 * into bound properties. All auth requests go through RunAuthAsync, which owns _authCts, drops a
 * second request while AuthBusy is set and routes failures to ShowAuthFailure. Successful sign-ins
 * end in FinishSignInAsync, which loads the session and opens _navTarget. _lastAuthOp records the
 * last attempted flow so RetryAuthAsync can replay it. The speed test owns _speedCts in the same
 * way and its button doubles as a stop button. Page loaders take an epoch and a token and discard
 * their results when StillCurrent rejects them.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

/// <summary>
/// The page jobs joined to their services: sign-in and account, speed test and ping, apps,
/// launchers, wallpaper, Rainbow Six, gaming session, Fortnite and backups.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Cancellation source of the auth request in flight. RunAuthAsync creates and disposes it, so
    /// it is null whenever no request runs, and CancelAuth then does nothing.
    /// </summary>
    CancellationTokenSource? _authCts;
    /// <summary>
    /// Cancellation source of the running speed test, or null. StopSpeedTest checks it to learn
    /// whether a test is running.
    /// </summary>
    CancellationTokenSource? _speedCts;
    /// <summary>
    /// Seconds left in the resend cooldown. StartResendCooldown sets it and TickResend counts it
    /// down.
    /// </summary>
    int _resendSeconds;

    /// <summary>Executable names (without .exe) whose priority a gaming session raises.</summary>
    static readonly string[] GameProcesses = { "FortniteClient-Win64-Shipping", "RainbowSix", "RainbowSix_Vulkan" };

    // ---- sign-in and account (AuthService) ----

    public bool PasswordMeetsMinimum => MeetsPasswordRule(Password);
    /// <summary>
    /// Both flags apply the same rule. The Password flag gates registration, and the NewPassword
    /// flag gates the password change and reset.
    /// </summary>
    public bool NewPasswordMeetsMinimum => MeetsPasswordRule(NewPassword);

    /// <summary>At least 10 characters with a letter and a number.</summary>
    static bool MeetsPasswordRule(string? value) =>
        value is { Length: >= 10 } && value.Any(char.IsLetter) && value.Any(char.IsDigit);

    static bool LooksLikeEmail(string value)
    {
        // Because the text is trimmed first, surrounding spaces are accepted, while a space inside
        // the address fails the whitespace test.
        var text = value.Trim();
        var at = text.IndexOf('@');
        return at > 0 && at == text.LastIndexOf('@') && text.IndexOf('.', at) > at + 1
            && !text.EndsWith('.') && !text.Any(char.IsWhiteSpace);
    }

    [RelayCommand]
    void SetAuthPane(string? pane)
    {
        // A null or blank pane falls back to Login, and any pane the switch does not list gets the
        // "Sign in" heading.
        AuthPane = string.IsNullOrWhiteSpace(pane) ? "Login" : pane;
        AuthStep = AuthPane switch
        {
            "Register" => "Create account",
            "Verify" => "Verify e-mail",
            "Forgot" or "Reset" => "Reset password",
            _ => "Sign in"
        };
        // Switching panes clears the status and the error title. Callers that want a message on
        // the new pane must therefore set AuthStatus after this call.
        AuthStatus = string.Empty;
        AuthErrorTitle = string.Empty;
        ShowAuthRetry = false;
    }

    [RelayCommand]
    void CancelAuth() => _authCts?.Cancel();

    /// <summary>
    /// Replays the flow recorded in _lastAuthOp. "login" and any unlisted or unset value both fall
    /// through to LoginAsync. Each replayed flow checks its input again before sending.
    /// </summary>
    [RelayCommand]
    Task RetryAuthAsync() => _lastAuthOp switch
    {
        "register" => RegisterAsync(),
        "verify" => VerifyEmailAsync(),
        "change-email" => ChangeEmailAsync(),
        "google" => GoogleSignInAsync(),
        "discord" => DiscordSignInAsync(),
        "forgot" => ForgotPasswordAsync(),
        "reset" => ResetPasswordAsync(),
        _ => LoginAsync()
    };

    [RelayCommand]
    async Task LoginAsync()
    {
        // Recorded before validation, so Retry and the forgot-password link refer to this flow
        // even when the input check fails.
        _lastAuthOp = "login";
        if (!LooksLikeEmail(Email) || string.IsNullOrEmpty(Password))
        {
            ShowAuthInputError("Enter your e-mail address and password.");
            return;
        }

        await RunAuthAsync(async ct =>
        {
            // RememberMe is passed to the token store before the request, and to the server inside
            // the request itself.
            _tokens.SetPersist(RememberMe);
            var result = await _auth.LoginAsync(new LoginRequest(Email.Trim(), Password, RememberMe), ct);
            await FinishSignInAsync(result);
        });
    }

    [RelayCommand]
    async Task RegisterAsync()
    {
        _lastAuthOp = "register";
        // The hint is computed first so that its emptiness can take part in the combined check
        // below.
        DisplayNameHint = string.IsNullOrWhiteSpace(DisplayName) ? "Enter a display name." : string.Empty;
        if (!LooksLikeEmail(Email) || !PasswordMeetsMinimum || Password != ConfirmPassword || DisplayNameHint.Length > 0)
        {
            // Only the first failing rule is reported, checked in this order: e-mail, password
            // strength, password match, display name.
            ShowAuthInputError(!LooksLikeEmail(Email) ? "Please enter a valid email address."
                : !PasswordMeetsMinimum ? "Use at least 10 characters with a letter and a number."
                : Password != ConfirmPassword ? "The passwords do not match." : DisplayNameHint);
            return;
        }

        await RunAuthAsync(async ct =>
        {
            var result = await _auth.RegisterAsync(new RegisterRequest(Email.Trim(), Password, DisplayName.Trim()), ct);
            // A success without a body is also treated as a failure, since the code below reads
            // the body's e-mail, message and retry delay.
            if (!result.Succeeded || result.Value is null)
            {
                ShowAuthFailure(result.Status, result.Message);
                return;
            }

            // The pane switch comes before the status because SetAuthPane clears AuthStatus.
            SetAuthPane("Verify");
            VerifyState = "WAITING";
            AuthStatus = string.IsNullOrWhiteSpace(result.Value.Message)
                ? $"We sent a verification code to {result.Value.Email}."
                : result.Value.Message;
            // A RetryAfter of zero or less gives the default 60-second cooldown.
            StartResendCooldown(result.Value.RetryAfter);
        });
    }

    [RelayCommand]
    async Task VerifyEmailAsync()
    {
        _lastAuthOp = "verify";
        if (string.IsNullOrWhiteSpace(VerifyCode))
        {
            ShowAuthInputError("Enter the code from the e-mail.");
            return;
        }

        await RunAuthAsync(async ct =>
        {
            // VerifyState moves to CHECKING, then to VERIFIED or FAILED. The code is cleared only
            // on success, so a mistyped code stays in place to be corrected.
            VerifyState = "CHECKING";
            var result = await _auth.VerifyEmailAsync(Email.Trim(), VerifyCode.Trim(), ct);
            VerifyState = result.Succeeded ? "VERIFIED" : "FAILED";
            if (result.Succeeded) VerifyCode = string.Empty;
            // FinishSignInAsync shows the failure itself when the result did not succeed.
            await FinishSignInAsync(result);
        });
    }

    [RelayCommand]
    async Task ResendVerifyAsync()
    {
        // Ignored while the cooldown runs or the e-mail is invalid. Unlike the other auth calls,
        // this one bypasses RunAuthAsync, so it sets no busy state and cannot be cancelled.
        if (!ResendEnabled || !LooksLikeEmail(Email)) return;
        var result = await _auth.ResendVerifyAsync(Email.Trim(), CancellationToken.None);
        AuthStatus = !result.Succeeded ? result.Message
            : string.IsNullOrWhiteSpace(result.Value?.Message) ? "A new code is on its way." : result.Value.Message;
        // The cooldown restarts even after a failed resend. With no body, the 0 falls back to 60
        // seconds.
        StartResendCooldown(result.Value?.RetryAfter ?? 0);
    }

    void StartResendCooldown(int seconds)
    {
        // A non-positive value means no delay was given, so 60 seconds is used instead.
        _resendSeconds = seconds > 0 ? seconds : 60;
        ResendEnabled = false;
        ResendLabel = $"Resend in {_resendSeconds}s";
        _resendTimer.Start();
    }

    /// <summary>
    /// One cooldown tick. Because of the pre-decrement, a 3-second cooldown shows "Resend in 2s"
    /// and then "Resend in 1s" on the first two ticks, and re-enables the button on the third.
    /// </summary>
    void TickResend()
    {
        if (--_resendSeconds > 0)
        {
            ResendLabel = $"Resend in {_resendSeconds}s";
            return;
        }

        // Stopping the timer ends the ticks. A later StartResendCooldown starts it again.
        _resendTimer.Stop();
        ResendEnabled = true;
        ResendLabel = "Resend code";
    }

    [RelayCommand]
    async Task ChangeEmailAsync()
    {
        _lastAuthOp = "change-email";
        // Password here is the account's current password, which confirms the change.
        if (!LooksLikeEmail(ChangeEmail) || string.IsNullOrEmpty(Password))
        {
            ShowAuthInputError("Enter the new e-mail address and your password.");
            return;
        }

        await RunAuthAsync(async ct =>
        {
            // Signed in (Account page) the current address is the account's, not the sign-in form's.
            var current = ShowAuthShell ? Email : AccountEmail;
            var result = await _auth.ChangeEmailAsync(new ChangeEmailRequest(current.Trim(), Password, ChangeEmail.Trim()), ct);
            if (!result.Succeeded)
            {
                ShowAuthFailure(result.Status, result.Message);
                return;
            }

            // The form's Email becomes the new address, so later verify and resend calls use it.
            // The 0 below gives the default 60-second resend cooldown.
            Email = ChangeEmail.Trim();
            ChangeEmail = string.Empty;
            AuthStatus = $"We sent a new code to {Email}.";
            StartResendCooldown(0);
        });
    }

    /// <summary>Account page: Password is the current password, NewPassword the new one.</summary>
    [RelayCommand]
    async Task ChangePasswordAsync()
    {
        // Only the new password is checked against the strength rule; the current one just has to
        // be present.
        if (string.IsNullOrEmpty(Password) || !NewPasswordMeetsMinimum)
        {
            ShowAuthInputError(string.IsNullOrEmpty(Password) ? "Enter your current password."
                : "Use at least 10 characters with a letter and a number.");
            return;
        }

        await RunAuthAsync(async ct =>
        {
            var result = await _auth.ChangePasswordAsync(new ChangePasswordRequest(Password, NewPassword), ct);
            if (!result.Succeeded)
            {
                ShowAuthFailure(result.Status, result.Message);
                return;
            }

            // Both password fields are cleared only after a successful change.
            Password = string.Empty;
            NewPassword = string.Empty;
            // Uses the body's "message" property when the body is a JSON object that has one; a
            // JSON null there gives an empty status. Any other body gets the fixed text.
            AuthStatus = result.Value is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Object } body
                && body.TryGetProperty("message", out var message) ? message.GetString() ?? "" : "Your password was changed.";
        });
    }

    [RelayCommand]
    async Task ForgotPasswordAsync()
    {
        _lastAuthOp = "forgot";
        if (!LooksLikeEmail(Email))
        {
            ShowAuthInputError("Please enter a valid email address.");
            return;
        }

        await RunAuthAsync(async ct =>
        {
            var result = await _auth.ForgotPasswordAsync(Email.Trim(), ct);
            if (!result.Succeeded)
            {
                ShowAuthFailure(result.Status, result.Message);
                return;
            }

            // ResetSent marks that a code was requested. The pane switch comes before the status
            // because SetAuthPane clears it.
            ResetSent = true;
            SetAuthPane("Reset");
            AuthStatus = "If an account exists for this e-mail, a reset code is on its way.";
        });
    }

    [RelayCommand]
    async Task ResetPasswordAsync()
    {
        _lastAuthOp = "reset";
        // Checks run in the order code, strength, match, and the message names the first one that
        // fails.
        if (string.IsNullOrWhiteSpace(ResetToken) || !NewPasswordMeetsMinimum || NewPassword != ConfirmResetPassword)
        {
            ShowAuthInputError(string.IsNullOrWhiteSpace(ResetToken) ? "Enter the code from the e-mail."
                : !NewPasswordMeetsMinimum ? "Use at least 10 characters with a letter and a number."
                : "The passwords do not match.");
            return;
        }

        await RunAuthAsync(async ct =>
        {
            // The reset reuses Email from the form, which is the address ForgotPasswordAsync sent
            // the code to unless it was edited since.
            var result = await _auth.ResetPasswordAsync(new ResetPasswordRequest(Email.Trim(), ResetToken.Trim(), NewPassword), ct);
            if (!result.Succeeded)
            {
                ShowAuthFailure(result.Status, result.Message);
                return;
            }

            // Clearing every reset field and ResetSent returns the form to a plain sign-in.
            ResetSent = false;
            ResetToken = string.Empty;
            NewPassword = string.Empty;
            ConfirmResetPassword = string.Empty;
            SetAuthPane("Login");
            AuthStatus = "Password changed. Sign in with your new password.";
        });
    }

    [RelayCommand]
    async Task GoogleSignInAsync()
    {
        // The flow is recorded before the availability guard. When GoogleCanUse is false, the
        // command returns with no status message.
        _lastAuthOp = "google";
        if (!GoogleCanUse) return;
        await RunAuthAsync(async ct => await FinishSignInAsync(await _auth.GoogleAsync(RememberMe, ct)));
    }

    [RelayCommand]
    async Task DiscordSignInAsync()
    {
        // As with Google, a false DiscordCanUse ends the command with no message.
        _lastAuthOp = "discord";
        if (!DiscordCanUse) return;
        await RunAuthAsync(async ct => await FinishSignInAsync(await _auth.DiscordAsync(RememberMe, ct)));
    }

    /// <summary>Runs one auth request with the busy state, the cancel button and error display.</summary>
    async Task RunAuthAsync(Func<CancellationToken, Task> request)
    {
        // A request started while another is running is dropped, not queued, so a double click
        // sends only one request.
        if (AuthBusy) return;
        // The source is owned here from creation until the finally block; CancelAuth reaches it
        // only through this field.
        _authCts = new CancellationTokenSource();
        AuthBusy = true;
        ShowAuthCancel = true;
        ShowAuthRetry = false;
        ShowLoginAgain = false;
        AuthErrorTitle = string.Empty;
        TechnicalDetails = string.Empty;
        AuthStatus = "Please wait…";
        try
        {
            await request(_authCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation through CancelAuth ends here, with no error title and no retry button.
            AuthStatus = "Cancelled.";
        }
        catch (Exception ex)
        {
            // Exceptions are reported as a connection failure (status 0, which shows Retry).
            // TechnicalDetails is set afterwards because ShowAuthFailure writes its own HTTP
            // summary there.
            ShowAuthFailure(0, "Unable to connect to brivolin services.");
            TechnicalDetails = ex.Message;
        }
        finally
        {
            AuthBusy = false;
            ShowAuthCancel = false;
            // Nulling the field after disposal stops CancelAuth from touching a disposed source.
            _authCts.Dispose();
            _authCts = null;
        }
    }

    /// <summary>
    /// The shared end of login, verification and provider sign-in. On failure it only shows the
    /// error. On success it clears the password fields, loads the stored session, starts the
    /// entitlement timer, syncs entitlement and then opens the page in _navTarget.
    /// </summary>
    async Task FinishSignInAsync(ApiResult<AuthResponse> result)
    {
        if (!result.Succeeded || result.Value is null)
        {
            ShowAuthFailure(result.Status, result.Message);
            return;
        }

        Password = string.Empty;
        ConfirmPassword = string.Empty;
        AuthStatus = string.Empty;
        EmailVerifyStatus = result.Value.EmailVerified ? "Verified" : "Not verified";
        SetAuthPane("Login");
        // The session is read from the token store rather than from the response body.
        ApplySession(_tokens.Load());
        PersistMotion();
        _entitlementTimer.Start();
        // Entitlement is synced before navigating, so the target page loads with the current
        // entitlement.
        await SyncEntitlementAsync();
        // Showing the shell again on the same page does not raise a page change, so the page's
        // timers are started here.
        if (CurrentPage == _navTarget) OnCurrentPageChanged(CurrentPage);
        await NavigateAsync(_navTarget);
    }

    /// <summary>
    /// Input errors hide Retry, since sending the same input again cannot succeed.
    /// </summary>
    void ShowAuthInputError(string message)
    {
        AuthErrorKind = "input";
        AuthErrorTitle = "Check your details";
        AuthStatus = message;
        ShowAuthRetry = false;
    }

    /// <summary>
    /// Maps an HTTP status to the error kind, title and buttons. For example, 0 gives "Unable to
    /// connect" and 503 gives "Server error", both with Retry. 401 gives "Sign-in failed" and 404
    /// gives "Request failed", both without Retry.
    /// </summary>
    void ShowAuthFailure(int status, string message)
    {
        AuthErrorKind = status == 0 ? "transport" : status >= 500 ? "server" : "request";
        AuthErrorTitle = status == 0 ? "Unable to connect"
            : status >= 500 ? "Server error"
            : status is 401 or 403 ? "Sign-in failed"
            : "Request failed";
        AuthStatus = string.IsNullOrWhiteSpace(message) ? "Something went wrong. Try again." : message;
        TechnicalDetails = $"HTTP {status}: {message}";
        ShowAuthRetry = status == 0 || status >= 500;
        // The forgot-password link appears only after a failed login that was answered with 400 or
        // 401.
        ShowAuthForgot = _lastAuthOp == "login" && status is 400 or 401;
    }

    [RelayCommand]
    async Task LogoutAsync()
    {
        try
        {
            // The server call gets no token, so signing out cannot be cancelled.
            await _auth.LogoutAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // A failed server call still signs out locally.
            _tokens.Clear();
        }

        // Local state is reset whether or not the server call succeeded: the timers stop, admin
        // mode is locked and the next sign-in lands on the Dashboard.
        _liveTimer.Stop();
        _entitlementTimer.Stop();
        AdminUnlocked = false;
        _navTarget = "Dashboard";
        ApplySession(null);
        SetAuthPane("Login");
        AuthStatus = "Signed out.";
    }

    /// <summary>
    /// Copies the server's account view into the Account page properties. On failure only
    /// AccountStatusText changes, and every other field keeps its last value. When updateFreeSlots
    /// is set, it also replaces the free-tweak set and its cached copy.
    /// </summary>
    async Task RefreshAccountSnapshotAsync(CancellationToken cancellationToken, bool updateFreeSlots)
    {
        var result = await _auth.AccountSnapshotAsync(cancellationToken);
        if (!result.Succeeded || result.Value is null)
        {
            AccountStatusText = string.IsNullOrWhiteSpace(result.Message) ? "Unavailable" : result.Message;
            return;
        }

        var account = result.Value;
        // A blank display name falls back to the e-mail address for the label.
        AccountLabel = string.IsNullOrWhiteSpace(account.DisplayName) ? account.Email : account.DisplayName;
        AccountEmail = account.Email;
        DisplayName = account.DisplayName;
        AccountStatusText = account.AccountStatus;
        AccountSessions = account.Sessions;
        GoogleLinked = account.GoogleLinked;
        DiscordLinked = account.DiscordLinked;
        PasswordSet = account.PasswordSet;
        // A provider can be unlinked only once the account has its own password to sign in with.
        CanDisconnectGoogle = account.GoogleLinked && account.PasswordSet;
        CanDisconnectDiscord = account.DiscordLinked && account.PasswordSet;
        GoogleLinkStatus = account.GoogleLinked ? "Connected" : "Not connected";
        DiscordLinkStatus = account.DiscordLinked ? "Connected" : "Not connected";
        PasswordStatus = account.PasswordSet ? "Set" : "Not set";
        EmailVerifyStatus = account.EmailVerified ? "Verified" : "Not verified";
        if (updateFreeSlots)
        {
            // The set compares IDs without regard to case, so "ABC" and "abc" name the same tweak.
            _freeSlots = account.FreeTweakIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            FreeSlotStore.SaveCachedAssignments(_freeSlots);
        }
    }

    [RelayCommand]
    Task ConnectGoogleAsync() => RunAccountActionAsync(_auth.ConnectGoogleAsync, "Google connected.");

    [RelayCommand]
    Task ConnectDiscordAsync() => RunAccountActionAsync(_auth.ConnectDiscordAsync, "Discord connected.");

    [RelayCommand]
    Task DisconnectGoogleAsync() => RunAccountActionAsync(ct => _auth.DisconnectProviderAsync("google", ct), "Google disconnected.");

    [RelayCommand]
    Task DisconnectDiscordAsync() => RunAccountActionAsync(ct => _auth.DisconnectProviderAsync("discord", ct), "Discord disconnected.");

    /// <summary>
    /// Runs one provider connect or disconnect call with no cancellation and shows the outcome as a
    /// toast. It then re-reads the account either way, so the link flags follow the server, while
    /// the free slots are left as they are.
    /// </summary>
    async Task RunAccountActionAsync(Func<CancellationToken, Task<ApiResult<object>>> action, string done)
    {
        var result = await action(CancellationToken.None);
        PushToast(result.Succeeded ? done : result.Message, result.Succeeded ? "ok" : "err");
        await RefreshAccountSnapshotAsync(CancellationToken.None, false);
    }

    // ---- speed test and ping (SpeedTestService, SpeedTestHistoryStore, NetworkService) ----

    [RelayCommand(AllowConcurrentExecutions = true)]
    async Task RunSpeedTestAsync()
    {
        // AllowConcurrentExecutions keeps the command enabled during a run, so pressing the same
        // button again lands here and stops the test.
        if (SpeedRunning)
        {
            StopSpeedTest();
            return;
        }

        // The local copy lets the finally block dispose the source this run created, even after
        // the field has been cleared.
        var cts = new CancellationTokenSource();
        _speedCts = cts;
        SpeedRunning = true;
        SpeedHasResult = false;
        SpeedError = string.Empty;
        SpeedPercent = 0;
        SpeedButtonLabel = "Stop Test";
        // Progress<T> posts each report to the synchronization context captured here, so the
        // handler sets bound properties on the thread that started the test.
        var progress = new Progress<SpeedTestProgress>(p =>
        {
            SpeedPhase = p.Phase;
            SpeedStatus = p.Status;
            SpeedCurrent = SpeedTestMath.FormatMbps(p.CurrentMbps);
            SpeedAverage = SpeedTestMath.FormatMbps(p.AverageMbps);
            SpeedTransferred = SpeedTestMath.FormatBytes(p.Bytes);
            SpeedElapsed = $"{p.ElapsedSeconds:0.0} s";
            SpeedPercent = p.Percent;
        });
        SpeedTestResult result;
        try
        {
            // A missing API base URL is passed as an empty string.
            result = await _speedTest.RunAsync(_api.BaseUrl ?? string.Empty, progress, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A stop becomes a cancelled result, so the page still shows a final state. Other
            // exceptions are not caught here.
            result = new SpeedTestResult { Cancelled = true, Phase = "Cancelled", Error = "Speed test stopped." };
        }
        finally
        {
            // Reset in the finally block, so the button returns to "Start Speed Test" whatever the
            // outcome.
            _speedCts = null;
            cts.Dispose();
            SpeedRunning = false;
            SpeedButtonLabel = "Start Speed Test";
        }

        ShowSpeedResult(result);
        // Cancelled runs are left out of the history. The page shows the list that Add returns.
        if (!result.Cancelled)
            SpeedHistory = _speedHistory.Add(result).Select(SpeedTestHistoryRow.From).ToList();
    }

    [RelayCommand]
    public void StopSpeedTest()
    {
        // Does nothing when no test is running. Otherwise, cancelling the token makes
        // RunSpeedTestAsync take its cancellation path.
        if (_speedCts is null) return;
        SpeedStatus = "Stopping…";
        _speedCts.Cancel();
    }

    void ShowSpeedResult(SpeedTestResult result)
    {
        SpeedPhase = result.Phase;
        SpeedHasResult = result.Succeeded;
        SpeedError = result.Succeeded ? string.Empty : result.Error;
        SpeedStatus = result.Succeeded ? "Test complete." : result.Error;
        // A failed run keeps the last reported percent, so the bar shows how far the test got.
        SpeedPercent = result.Succeeded ? 100 : SpeedPercent;
        SpeedDownload = SpeedTestMath.FormatMbps(result.DownloadMbps);
        SpeedUpload = SpeedTestMath.FormatMbps(result.UploadMbps);
        SpeedPing = SpeedTestMath.FormatMs(result.PingMs);
        // The range is shown only when both bounds are present.
        SpeedPingRange = result.PingMinMs is not null && result.PingMaxMs is not null
            ? $"{SpeedTestMath.FormatMs(result.PingMinMs)} – {SpeedTestMath.FormatMs(result.PingMaxMs)}"
            : string.Empty;
        SpeedJitter = SpeedTestMath.FormatMs(result.JitterMs);
        SpeedLoss = SpeedTestMath.FormatLoss(result.PacketLossAvailable, result.PacketLossPercent);
        SpeedDuration = $"{result.DurationSeconds:0.0} s";
        SpeedDataUsed = SpeedTestMath.FormatBytes(result.BytesUsed);
        // The location is appended only when there is one.
        SpeedServer = string.IsNullOrWhiteSpace(result.ServerLocation) ? result.ServerName : $"{result.ServerName} · {result.ServerLocation}";
        SpeedPublicIp = result.PublicIp ?? "Not available";
        SpeedAdapter = $"{result.AdapterName} ({result.AdapterType})";
        SpeedLink = result.LinkSpeed;
        // A missing SSID, or the literal text "Not available", shows the signal text alone.
        SpeedWifi = string.IsNullOrWhiteSpace(result.WifiSsid) || result.WifiSsid == "Not available"
            ? result.WifiSignal
            : $"{result.WifiSsid} · {result.WifiSignal}";
        SpeedDownloadGrade = SpeedTestMath.DownloadGrade(result.DownloadMbps);
        SpeedUploadGrade = SpeedTestMath.UploadGrade(result.UploadMbps);
        SpeedLatencyGrade = SpeedTestMath.LatencyGrade(result.PingMs);
    }

    void LoadSpeedTestPage() =>
        SpeedHistory = _speedHistory.Load().Select(SpeedTestHistoryRow.From).ToList();

    [RelayCommand]
    void ClearSpeedHistory()
    {
        _speedHistory.Clear();
        SpeedHistory = Array.Empty<SpeedTestHistoryRow>();
    }

    /// <summary>
    /// Diagnostic ICMP series to 1.1.1.1 (BRIVOLIN_PING_HOST points it at another host, such as this
    /// machine for a local run); it measures reachability, not a game server.
    /// </summary>
    [RelayCommand]
    async Task RunPingAsync(CancellationToken cancellationToken)
    {
        // A non-empty BRIVOLIN_PING_HOST replaces the default host; an empty value counts as
        // unset.
        var host = Environment.GetEnvironmentVariable("BRIVOLIN_PING_HOST") is { Length: > 0 } configured ? configured : "1.1.1.1";
        var samples = await _network.PingAsync(host, 8, cancellationToken);
        var replies = samples.Where(s => s.Success).Select(s => (double)s.Roundtrip).ToList();
        // Loss is the share of the 8 probes without a reply. For example, 6 replies out of 8 give
        // 25 %. No samples at all count as 100 %.
        var loss = samples.Count == 0 ? 100.0 : 100.0 * (samples.Count - replies.Count) / samples.Count;
        var jitter = SpeedTestMath.MeanSuccessiveJitter(replies);
        PingText = replies.Count == 0 ? "Unavailable" : SpeedTestMath.FormatMs(replies.Average());
        PacketLossText = samples.Count == 0 ? "Unavailable" : $"{loss:0} %";
        // No replies means Offline; any loss, or jitter above 20 ms, means Unstable.
        NetworkStability = replies.Count == 0 ? "Offline" : loss > 0 || jitter > 20 ? "Unstable" : "Stable";
        LastPingNote = $"ICMP to {host} is diagnostic only — not a game-server ping.";
        // One report line per probe, numbered from 1, showing the round trip for replies and the
        // status text otherwise.
        LatencyReport = string.Join(Environment.NewLine,
            samples.Select((s, i) => $"#{i + 1} {s.Host}: {(s.Success ? $"{s.Roundtrip} ms" : s.Status)}"));
    }

    // ---- launchers (DownloadManager) ----

    void FilterLaunchers()
    {
        // A blank filter or "Featured" shows every category. The text query then narrows the list
        // by name or publisher, both without regard to case.
        IEnumerable<LauncherRow> rows = _allLaunchers;
        if (!string.IsNullOrWhiteSpace(LauncherFilter) && LauncherFilter != "Featured")
            rows = rows.Where(r => string.Equals(r.Category, LauncherFilter, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(LauncherQuery))
            rows = rows.Where(r => r.Name.Contains(LauncherQuery, StringComparison.OrdinalIgnoreCase)
                || r.Publisher.Contains(LauncherQuery, StringComparison.OrdinalIgnoreCase));
        DisplayedLaunchers = rows.ToList();
    }

    /// <summary>
    /// Concurrent executions let several launchers download at once; a row that is already busy is
    /// skipped.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    Task DownloadLauncherAsync(LauncherRow? row) =>
        row is null || row.Busy ? Task.CompletedTask : _downloads.InstallAsync(row);

    [RelayCommand]
    void OpenLauncherPage(LauncherRow? row)
    {
        // Only pages that UpdateInfo.IsSafeDownloadUrl accepts are opened. UseShellExecute hands
        // the URL to the shell's default handler.
        if (row is null || !UpdateInfo.IsSafeDownloadUrl(row.OfficialPage)) return;
        Process.Start(new ProcessStartInfo(row.OfficialPage) { UseShellExecute = true });
    }

    [RelayCommand]
    void CancelLauncher(LauncherRow? row) => row?.Cancel();

    // ---- gaming session and Fortnite (GamingModeService, FortniteDetector) ----

    [RelayCommand]
    Task StartGamingSessionAsync() => RunGamingSessionAsync(true);

    [RelayCommand]
    Task StopGamingSessionAsync() => RunGamingSessionAsync(false);

    async Task RunGamingSessionAsync(bool start)
    {
        try
        {
            if (start) await _gaming.StartAsync(GameProcesses, CancellationToken.None);
            else await _gaming.StopAsync(CancellationToken.None);
            // The toast reflects IsSessionActive after the call, not the action that was
            // requested.
            PushToast(_gaming.IsSessionActive ? "Gaming session started." : "Gaming session ended; settings restored.", "ok");
        }
        catch (Exception ex)
        {
            PushToast(ex.Message, "err");
        }

        // The status label is refreshed after errors as well.
        GamingModeStatus = _gaming.Mode.ToString() + (_gaming.IsSessionActive ? " (session active)" : "");
    }

    void RefreshFortniteLabels()
    {
        var install = Fortnite;
        // The Process objects from the lookup hold handles, so they are disposed right after
        // counting.
        var processes = Process.GetProcessesByName("FortniteClient-Win64-Shipping");
        var running = processes.Length > 0;
        foreach (var process in processes) process.Dispose();
        // Only supported Fortnite rows count. For example, 3 such rows with 2 applied give "2 of 3
        // applied", and none applied gives "Not optimized yet".
        var rows = Optimizers.Where(r => IsFortniteRow(r) && r.Detection.IsSupported).ToList();
        var applied = rows.Count(r => r.Detection.IsApplied);
        // A found game takes precedence over a found launcher; a null install reads as "Not
        // installed".
        FortniteInstalledLabel = install?.GameFound == true ? "Installed" : install?.LauncherFound == true ? "Launcher only" : "Not installed";
        FortniteRunningLabel = running ? "Running" : "Not running";
        FortniteOptLabel = rows.Count == 0 || applied == 0 ? "Not optimized yet"
            : applied == rows.Count ? "Optimized" : $"{applied} of {rows.Count} applied";
        FortniteStatus = install?.GameFound != true ? "Fortnite not detected" : running ? "Running" : "Ready";
    }

    // ---- activity and backups (BackupService, OptimizationEngine) ----

    /// <summary>Restores a backup through the module that made it (its rollback reads the backup).</summary>
    [RelayCommand]
    async Task RestoreBackupAsync(BackupRecord? record)
    {
        if (record is null || record.Restored) return;
        // An empty catalog is loaded first so the owning module can be found.
        if (Optimizers.Count == 0) await RefreshCatalogAsync();
        var row = Optimizers.FirstOrDefault(r => r.Id == record.RelatedOptimizerId);
        // A module's rollback restores its first unrestored backup in the list, so only that one is restored here.
        var next = _backups.List().FirstOrDefault(b => b.RelatedOptimizerId == record.RelatedOptimizerId && !b.Restored);
        // For two unrestored backups of one option, A listed before B, picking B is refused until
        // A has been restored.
        if (row is null || next?.Id != record.Id)
        {
            PushToast(row is null ? "No module can restore this backup." : "This option restores its earlier backup first; restore that one.", "err");
            return;
        }

        await RestoreOptimizerAsync(row);
        // The list is read again after the restore so the page shows the stored records.
        Backups = _backups.List();
    }

    // ---- startup entries and hardware rescan ----

    /// <summary>Disabling marks the entry off the way Windows does; the entry itself is kept.</summary>
    [RelayCommand]
    async Task ToggleStartupAsync(StartupEntry? entry)
    {
        if (entry is null) return;
        try
        {
            // The change runs off the UI thread.
            await Task.Run(() => StartupInspector.SetEnabled(entry, !entry.Enabled));
            PushToast(entry.Enabled ? $"{entry.Name} will no longer start with Windows." : $"{entry.Name} will start with Windows.", "ok");
        }
        catch (Exception ex)
        {
            PushToast(ex.Message, "err");
        }

        // The list is read again whether or not the change worked, so the rows match what
        // SnapshotStartup reads back.
        Startup = await Task.Run(SnapshotStartup);
    }

    /// <summary>Hardware rescan: drops the cached snapshot and process list, then loads the page again.</summary>
    [RelayCommand]
    Task RefreshHardwareAsync()
    {
        Hardware = null;
        Processes = Array.Empty<ProcessInfo>();
        return NavigateAsync("Hardware");
    }

    // ---- installed apps ----

    [RelayCommand]
    async Task ScanAppsAsync()
    {
        // A scan that is already running blocks a second one.
        if (AppsScanning) return;
        AppsScanning = true;
        AppsStatus = "Scanning installed applications…";
        try
        {
            // The scan runs on the thread pool. On failure, _allApps keeps its previous rows and
            // the status shows the error text.
            var apps = await Task.Run(InstalledApps.Scan);
            _allApps = apps.Select(a => new InstalledAppRow(a)).ToList();
            AppsStatus = $"{_allApps.Count} applications found.";
        }
        catch (Exception ex)
        {
            AppsStatus = "The application list could not be read. " + ex.Message;
        }
        finally
        {
            AppsScanning = false;
        }

        // Filtering runs after the finally block, on success or failure.
        FilterApps();
    }

    void FilterApps()
    {
        IEnumerable<InstalledAppRow> rows = _allApps;
        if (!string.IsNullOrWhiteSpace(AppQuery))
            rows = rows.Where(r => r.Name.Contains(AppQuery, StringComparison.OrdinalIgnoreCase)
                || r.Publisher.Contains(AppQuery, StringComparison.OrdinalIgnoreCase));
        // The publisher filter is a substring test for "Microsoft", so the two options split the
        // queried rows with no overlap.
        rows = AppFilter switch
        {
            "Microsoft" => rows.Where(r => r.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)),
            "Third-party" => rows.Where(r => !r.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)),
            _ => rows
        };
        // Size and install date sort largest or newest first; any other value sorts by name
        // without regard to case.
        rows = AppSort switch
        {
            "Size" => rows.OrderByDescending(r => r.EstimatedSizeBytes),
            "Recently installed" => rows.OrderByDescending(r => r.InstalledAt),
            _ => rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
        };
        DisplayedApps = rows.ToList();
        AppsEmpty = DisplayedApps.Count == 0;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    async Task UninstallAppAsync(InstalledAppRow? row)
    {
        // Protected and busy rows are ignored. Concurrency is allowed, so different apps can
        // uninstall at the same time.
        if (row is null || row.Protected || row.Busy) return;
        row.Busy = true;
        row.ActionLabel = "Uninstalling…";
        try
        {
            var (ok, message) = await InstalledApps.UninstallAsync(row.Info, CancellationToken.None);
            row.ActionLabel = ok ? "Uninstalled" : "Uninstall";
            PushToast(ok ? $"{row.Name} was uninstalled." : message, ok ? "ok" : "err");
            if (ok)
            {
                // A successful uninstall removes the row by reference and filters again, without a
                // new scan.
                _allApps = _allApps.Where(a => a != row).ToList();
                FilterApps();
            }
        }
        finally
        {
            // Busy is cleared in the finally block, so a thrown error still frees the row.
            row.Busy = false;
        }
    }

    // ---- desktop background (WallpaperService) ----

    public bool WallpaperCanRestore => WallpaperHasPrevious && !WallpaperBusy;

    async Task LoadWallpaperPageAsync(int epoch, CancellationToken cancellationToken)
    {
        // Monitors are listed off the UI thread. The token stops the work only if it is cancelled
        // before the work starts.
        var monitors = await Task.Run(_wallpaper.Monitors, cancellationToken);
        // Results are applied only if StillCurrent accepts this epoch and token.
        if (!StillCurrent(epoch, cancellationToken)) return;
        WallpaperMonitors = monitors;
        WallpaperMultiMonitor = monitors.Count > 1;
        WallpaperHasPrevious = _wallpaper.HasPrevious;
    }

    [RelayCommand]
    void ChooseWallpaper()
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var preview = new BitmapImage();
            preview.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Decoding at 640 pixels wide keeps the preview small.
            preview.CacheOption = BitmapCacheOption.OnLoad;
            preview.DecodePixelWidth = 640;
            preview.UriSource = new Uri(dialog.FileName);
            preview.EndInit();
            // Freezing makes the image immutable and usable from any thread.
            preview.Freeze();
            WallpaperPreview = preview;
            // The source path is stored only after the preview has loaded, so an unreadable file
            // leaves the previous choice in place.
            _wallpaperSource = dialog.FileName;
            WallpaperFileName = Path.GetFileName(dialog.FileName);
            WallpaperStatus = "Preview ready. Apply to Desktop to use it.";
        }
        catch (Exception)
        {
            WallpaperStatus = "This image could not be opened.";
        }
    }

    [RelayCommand]
    async Task ApplyWallpaperAsync()
    {
        if (string.IsNullOrWhiteSpace(_wallpaperSource) || WallpaperBusy) return;
        WallpaperBusy = true;
        WallpaperStatus = "Applying…";
        try
        {
            // Null means every monitor. Otherwise the IDs of the selected monitors are sent, and
            // this list can be empty.
            var monitors = WallpaperApplyAll ? null : WallpaperMonitors.Where(m => m.Selected).Select(m => m.Id).ToList();
            var result = await _wallpaper.ApplyAsync(_wallpaperSource, WallpaperFit, monitors, CancellationToken.None);
            WallpaperStatus = result.Message;
            WallpaperHasPrevious = _wallpaper.HasPrevious;
        }
        finally
        {
            WallpaperBusy = false;
        }
    }

    [RelayCommand]
    async Task RestoreWallpaperAsync()
    {
        // WallpaperCanRestore is false while busy, so a restore is also blocked during an apply.
        if (!WallpaperCanRestore) return;
        WallpaperBusy = true;
        try
        {
            var result = await _wallpaper.RestorePreviousAsync(CancellationToken.None);
            WallpaperStatus = result.Message;
            WallpaperHasPrevious = _wallpaper.HasPrevious;
        }
        finally
        {
            WallpaperBusy = false;
        }
    }

    // ---- Rainbow Six Siege (RainbowSixService) ----

    async Task LoadRainbowAsync(int epoch, CancellationToken cancellationToken)
    {
        RainbowBusy = true;
        try
        {
            // Detection and reading run together off the UI thread; Read receives whatever Detect
            // returned, found or not.
            var (install, settings) = await Task.Run(() =>
            {
                var found = _rainbow.Detect();
                return (found, _rainbow.Read(found));
            }, cancellationToken);
            // A stale load returns here, and the finally block still clears RainbowBusy.
            if (!StillCurrent(epoch, cancellationToken)) return;
            RainbowInstall = install;
            ShowRainbowSettings(settings);
            RainbowStatus = install.Found ? "Review current versus recommended values, then Apply." : "Rainbow Six Siege settings were not found on this PC.";
        }
        finally
        {
            RainbowBusy = false;
        }
    }

    void ShowRainbowSettings(IReadOnlyList<RainbowSixSetting> settings)
    {
        // Category names are matched without regard to case. Settings in any other category appear
        // only in RainbowSettings.
        IReadOnlyList<RainbowSixSetting> Of(string category) =>
            settings.Where(s => string.Equals(s.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
        RainbowSettings = settings;
        RainbowGraphics = Of("Graphics");
        RainbowDisplay = Of("Display");
        RainbowInput = Of("Input");
        RainbowPerformance = Of("Performance");
        RainbowNetwork = Of("Network");
        RainbowAdvanced = Of("Advanced");
    }

    [RelayCommand]
    async Task ApplyRainbowAsync()
    {
        // The pattern copies RainbowInstall into install, so the apply and the re-read use the
        // same install even if the property changes in the meantime.
        if (RainbowBusy || RainbowInstall is not { } install) return;
        RainbowBusy = true;
        RainbowApplyFailed = false;
        RainbowApplyLabel = "Applying…";
        try
        {
            var result = await Task.Run(() => _rainbow.Apply(install));
            RainbowApplyFailed = !result.Succeeded;
            RainbowStatus = result.Message;
            // Settings are read back after the apply, so the page shows what Read returns now.
            ShowRainbowSettings(await Task.Run(() => _rainbow.Read(install)));
        }
        catch (Exception ex)
        {
            RainbowApplyFailed = true;
            RainbowStatus = ex.Message;
        }
        finally
        {
            RainbowBusy = false;
            RainbowApplyLabel = "Apply Settings";
        }
    }
}
