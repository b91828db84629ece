/*
 * Runs the admin and billing screens: log export and polling, a shared confirmation dialog, admin
 * password change, PayPal and Gmail settings, plan editing and the user's subscription checkout.
 * Each command calls the `_billing` or `_auth` service, reads the returned `Succeeded`, `Value`
 * and `Message`, and writes the outcome to a status property rather than throwing. Checkout runs
 * in stages. `SubscribeAsync` creates an order and opens its approval URL in the browser, then
 * starts a `DispatcherTimer` that polls the order status every 2.5 seconds. `ApplyPaymentUi` turns
 * each status string into overlay text and button visibility. The `CheckoutBusy` flag stays set
 * until a failure, a retry or an explicit return clears it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [RelayCommand]
    public async Task ExportAdminLogsAsync(string format)
    {
        // The export is fetched with the current query and level filters before the save dialog
        // opens, so cancelling the dialog discards bytes that were already downloaded.
        var bytes = await _billing.ExportLogsAsync(format, AdminLogQuery, AdminLogLevel, CancellationToken.None);
        if (!bytes.Succeeded || bytes.Value is null)
        {
            // A failure with a blank message falls back to the permission-denied text; any
            // non-blank server message is shown as it is.
            Status = string.IsNullOrWhiteSpace(bytes.Message)
                ? "PERMISSION DENIED. You don't have permission to perform this action."
                : bytes.Message;
            return;
        }

        // Only "csv", compared case-insensitively, gets the CSV name and filter. Every other
        // format, for example "xml", gets the JSON name and filter.
        var dlg = new SaveFileDialog
        {
            FileName = string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase)
                ? "brivolin-logs.csv"
                : "brivolin-logs.json",
            Filter = string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase)
                ? "CSV|*.csv"
                : "JSON|*.json"
        };
        // `ShowDialog` returns a nullable bool, so both null and false count as a cancel, and
        // `Status` is left unchanged.
        if (dlg.ShowDialog() != true) return;
        await File.WriteAllBytesAsync(dlg.FileName, bytes.Value);
        Status = "Logs exported.";
    }

    async Task PollAdminLogsAsync()
    {
        // Polling does nothing unless Admin is unlocked and the Logs section is showing. A failed
        // fetch keeps the previous `AdminLogs` list.
        if (!AdminUnlocked || AdminSection != "Logs") return;
        var result = await _billing.AdminLogsAsync(AdminLogQuery, AdminLogLevel, AdminLogSort, CancellationToken.None, AdminLogCategory, AdminLogActor, null);
        if (!result.Succeeded || result.Value is null) return;
        // mark new rows for highlight
        var rows = result.Value.Items;
        // `_seenLogIds` keeps every id it has been given. A row is flagged `IsNew` only on the
        // first poll that returns its id; on later polls the id is already in the set, so the flag
        // is false.
        foreach (var r in rows)
        {
            r.IsNew = !_seenLogIds.Contains(r.Id);
            _seenLogIds.Add(r.Id);
        }
        AdminLogs = rows;
    }

    /// <summary>
    /// Only one confirmation can be pending. A second call before accept or cancel replaces the
    /// title, body, kind and action of the first. `kind` defaults to "ok"; `DisableAdminPlanAsync`
    /// passes "danger".
    /// </summary>
    void AskConfirm(string title, string body, string primary, Func<Task> action, string kind = "ok")
    {
        ConfirmTitle = title;
        ConfirmBody = body;
        ConfirmPrimary = primary;
        _confirmKind = kind;
        _pendingConfirm = action;
        ConfirmOpen = true;
    }

    [RelayCommand]
    public void CancelConfirm()
    {
        ConfirmOpen = false;
        _pendingConfirm = null;
    }

    [RelayCommand]
    public async Task AcceptConfirmAsync()
    {
        // The pending action is taken and cleared before it is awaited. A repeated accept then
        // finds nothing to run, and a new `AskConfirm` made inside the action is not wiped
        // afterwards.
        var act = _pendingConfirm;
        ConfirmOpen = false;
        _pendingConfirm = null;
        if (act is not null) await act();
    }

    [RelayCommand]
    public async Task SearchAdminLogsAsync()
    {
        AdminSection = "Logs";
        await LoadAdminSectionDataAsync();
    }

    [RelayCommand]
    public async Task ChangeAdminPasswordAsync()
    {
        // A mismatch is caught locally without a server call; when they match, both values are
        // still sent to `_auth`.
        if (NewAdminPassword != ConfirmAdminPassword)
        {
            AdminPasswordChangeStatus = "New password and confirmation do not match.";
            return;
        }

        var result = await _auth.ChangeAdminPasswordAsync(CurrentAdminPassword, NewAdminPassword, ConfirmAdminPassword, CancellationToken.None);
        if (!result.Succeeded)
        {
            AdminPasswordChangeStatus = string.IsNullOrWhiteSpace(result.Message)
                ? "Password change failed."
                : result.Message;
            return;
        }
        // On success Admin is locked again and all three password fields are cleared. The logout
        // call is awaited last.
        AdminPasswordChangeStatus = "Password changed. Use the new password next time you open Admin. Other admin sessions were signed out.";
        AdminUnlocked = false;
        CurrentAdminPassword = string.Empty;
        NewAdminPassword = string.Empty;
        ConfirmAdminPassword = string.Empty;
        await _auth.LogoutAsync(CancellationToken.None);
    }

    [RelayCommand]
    public async Task LoadPaymentsAsync()
    {
        // PayPal settings and plans load independently, so a PayPal failure still lets the plan
        // list refresh.
        var result = await _billing.GetPayPalAsync(CancellationToken.None);
        if (result.Succeeded && result.Value is not null)
        {
            PayPal = result.Value;
            PayPalStatus = $"Environment: {PayPal.Environment}. Connection: {PayPal.ConnectionStatus}. Webhook {(PayPal.WebhookVerified ? "verified" : "not verified")}.";
        }
        else
        {
            PayPalStatus = result.Message;
        }

        var plans = await _billing.AdminPlansAsync(CancellationToken.None);
        if (plans.Succeeded && plans.Value is not null)
        {
            AdminPlans = plans.Value;
            // The first plan is selected when the current selection has an empty Id or is no
            // longer in the list. For example, right after `NewAdminPlan` (no Id yet), a reload
            // that returns plans replaces the unsaved plan with `AdminPlans[0]`.
            if (AdminPlans.Count > 0 && (SelectedAdminPlan.Id == Guid.Empty || AdminPlans.All(p => p.Id != SelectedAdminPlan.Id)))
                SelectedAdminPlan = AdminPlans[0];
        }
    }

    [RelayCommand]
    public async Task LoadMailAsync()
    {
        var result = await _billing.GetMailAsync(CancellationToken.None);
        if (!result.Succeeded || result.Value is null)
        {
            MailStatus = string.IsNullOrWhiteSpace(result.Message) ? "Could not load Gmail settings." : result.Message;
            return;
        }

        MailUsername = result.Value.Username;
        // A blank host becomes smtp.gmail.com, and a port of zero or less becomes 587.
        MailHost = string.IsNullOrWhiteSpace(result.Value.Host) ? "smtp.gmail.com" : result.Value.Host;
        MailPort = result.Value.Port > 0 ? result.Value.Port : 587;
        MailFrom = result.Value.From;
        MailSsl = result.Value.Ssl;
        // An explicit provider wins. Otherwise it is "Gmail API" when the API is connected and
        // "SMTP" when it is not.
        MailProvider = string.IsNullOrWhiteSpace(result.Value.Provider)
            ? (result.Value.ApiConnected ? "Gmail API" : "SMTP")
            : result.Value.Provider;
        // Status order: API connected first, then SMTP configured, then the connect prompt. Any
        // `LastError` is appended after a space.
        MailStatus = result.Value.ApiConnected
            ? $"Gmail API connected as {result.Value.Username}. Status: {result.Value.LastStatus}."
            : result.Value.Configured
                ? $"Gmail SMTP ready on {result.Value.Host}. Status: {result.Value.LastStatus}."
                : "Connect Gmail API (same Google client as sign-in) so verification codes can send and be read from that mailbox.";
        if (!string.IsNullOrWhiteSpace(result.Value.LastError))
            MailStatus += " " + result.Value.LastError;
    }

    [RelayCommand]
    public async Task ConnectGmailAsync()
    {
        MailStatus = "Opening Google to grant Gmail send and read for verification codes...";
        try
        {
            // The PKCE client returns the authorization code, verifier and redirect URI, and all
            // three are passed to `_billing` to finish the connection. Any exception is shown, and
            // a blank exception message is treated as a cancel.
            var code = await new GooglePkceClient().ConnectGmailAsync(CancellationToken.None);
            var connected = await _billing.ConnectGmailAsync(code.Code, code.Verifier, code.RedirectUri, CancellationToken.None);
            MailStatus = connected.Succeeded
                ? "Gmail API connected. Verification codes send through this mailbox, and Admin can read the latest code."
                : connected.Message;
        }
        catch (Exception ex)
        {
            MailStatus = string.IsNullOrWhiteSpace(ex.Message) ? "Google Gmail connect was cancelled." : ex.Message;
        }
        // The settings reload runs after success, failure or exception, so the mail fields reflect
        // the server state.
        await LoadMailAsync();
    }

    [RelayCommand]
    public async Task ReadGmailCodeAsync()
    {
        var result = await _billing.LatestGmailCodeAsync(CancellationToken.None);
        // A failed call shows `result.Message`. A found code is shown with a prefix. Otherwise the
        // server's message is shown, or the default text when that message is blank.
        MailStatus = result.Succeeded && result.Value is not null
            ? result.Value.Found ? "Latest verification code from Gmail: " + result.Value.Code : (string.IsNullOrWhiteSpace(result.Value.Message) ? "No verification code in Gmail yet." : result.Value.Message)
            : result.Message;
    }

    [RelayCommand]
    public async Task SaveMailAsync()
    {
        // A blank password input is sent as null rather than an empty string, and a blank From
        // falls back to the username.
        var result = await _billing.SaveMailAsync(new
        {
            Host = MailHost,
            Port = MailPort,
            Username = MailUsername,
            Password = string.IsNullOrWhiteSpace(MailPasswordInput) ? null : MailPasswordInput,
            From = string.IsNullOrWhiteSpace(MailFrom) ? MailUsername : MailFrom,
            Ssl = MailSsl,
        }, CancellationToken.None);
        // The typed password is cleared whether or not the save succeeded.
        MailPasswordInput = string.Empty;
        MailStatus = result.Succeeded
            ? (result.Value?.Configured == true ? "Gmail saved. Verification codes will send through this mailbox." : "Saved, but an app password is still required.")
            : result.Message;
        await LoadMailAsync();
    }

    [RelayCommand]
    public async Task TestMailAsync()
    {
        MailPhase = "Sending...";
        MailStatus = "Sending...";
        // A successful call can still report a failed send, so `Value.Ok` decides between "Sent"
        // and "Failed".
        var result = await _billing.TestMailAsync(CancellationToken.None);
        if (result.Succeeded && result.Value is not null)
        {
            MailPhase = result.Value.Ok ? "Sent" : "Failed";
            MailStatus = result.Value.Message;
        }
        else
        {
            MailPhase = "Failed";
            MailStatus = string.IsNullOrWhiteSpace(result.Message) ? "SAVE FAILED. Unable to send the test email." : result.Message;
        }

        await LoadMailAsync();
    }

    [RelayCommand]
    public void NewAdminPlan()
    {
        // No Id is assigned here. `SaveAdminPlanAsync` treats an empty Id as a create.
        SelectedAdminPlan = new BillingPlanDto
        {
            Currency = "USD",
            BillingInterval = "MONTH",
            IntervalCount = 1,
            EntitlementLevel = "Pro",
            Enabled = true,
        };
        PayPalStatus = "New plan — save it, then create the PayPal product/plan if you do not already have ids.";
    }

    [RelayCommand]
    public async Task SavePayPalAsync()
    {
        // A blank secret input is sent as null. The other fields come from the currently loaded
        // `PayPal` settings.
        var result = await _billing.SavePayPalAsync(new
        {
            ClientId = PayPal.ClientId,
            ClientSecret = string.IsNullOrWhiteSpace(PayPalSecretInput) ? null : PayPalSecretInput,
            WebhookId = PayPal.WebhookId,
            PublicBaseUrl = PayPal.PublicBaseUrl,
        }, CancellationToken.None);
        // The secret input is cleared after every attempt. `PayPal` is replaced only when the save
        // succeeds with a value.
        PayPalSecretInput = string.Empty;
        PayPalStatus = result.Succeeded ? "PayPal configuration saved. The client secret is stored encrypted on the server." : result.Message;
        if (result.Succeeded && result.Value is not null) PayPal = result.Value;
    }

    [RelayCommand]
    public async Task TestPayPalAsync()
    {
        var result = await _billing.TestPayPalAsync(CancellationToken.None);
        // On success the status is multi-line, and `LastChecked` uses the "u" universal sortable
        // format. A missing `Value` prints "Failed" and empty fields.
        PayPalStatus = !result.Succeeded ? result.Message : $"Connection Status: {(result.Value?.Connected == true ? "Connected" : "Failed")}\nEnvironment: {result.Value?.Environment}\nLast Checked: {result.Value?.LastChecked:u}\n{result.Value?.Message}";
        await LoadPaymentsAsync();
    }

    [RelayCommand]
    public async Task ValidatePayPalAsync()
    {
        var result = await _billing.ValidatePayPalAsync(CancellationToken.None);
        PayPalStatus = !result.Succeeded ? result.Message
            : $"Validate: credentials {(result.Value?.CredentialsValid == true ? "valid" : "invalid")}. Webhook id {(result.Value?.WebhookIdPresent == true ? "present" : "missing")}. Webhook verified: {result.Value?.WebhookVerified}. Environment: {result.Value?.Environment}. {result.Value?.Message}";
        await LoadPaymentsAsync();
    }

    [RelayCommand]
    public async Task UsePayPalSandboxAsync()
    {
        var result = await _billing.SwitchEnvironmentAsync("Sandbox", false, CancellationToken.None);
        PayPalStatus = result.Succeeded ? "PayPal environment is Sandbox." : result.Message;
        if (result.Succeeded && result.Value is not null) PayPal = result.Value;
    }

    [RelayCommand]
    public async Task UsePayPalLiveAsync()
    {
        // The Live switch needs `ConfirmLiveSwitch` set beforehand. The flag is reset after every
        // attempt, successful or not, so each switch needs a fresh confirmation.
        if (!ConfirmLiveSwitch)
        {
            PayPalStatus = "Confirm switching to Live before continuing. Live credentials must never be used in Sandbox.";
            return;
        }
        var result = await _billing.SwitchEnvironmentAsync("Live", true, CancellationToken.None);
        PayPalStatus = result.Succeeded ? "PayPal environment is Live." : result.Message;
        if (result.Succeeded && result.Value is not null) PayPal = result.Value;
        ConfirmLiveSwitch = false;
    }

    [RelayCommand]
    public async Task SaveAdminPlanAsync()
    {
        // The Id decides create versus update: an empty Guid creates, anything else updates.
        var create = SelectedAdminPlan.Id == Guid.Empty;
        var result = await _billing.SavePlanAsync(SelectedAdminPlan, create, CancellationToken.None);
        PayPalStatus = result.Succeeded ? "Plan saved. Prices are served by the API, not compiled into the EXE." : result.Message;
        await LoadPaymentsAsync();
    }

    [RelayCommand]
    public async Task DisableAdminPlanAsync()
    {
        // An unsaved plan cannot be disabled. The confirmation uses the "danger" kind, and its
        // action reports through a toast instead of `PayPalStatus`.
        if (SelectedAdminPlan.Id == Guid.Empty) { PayPalStatus = "Select a saved plan to disable."; return; }
        AskConfirm("Disable plan?", "The plan is archived. Users already on it keep their history. It will no longer be offered.", "Disable Plan", async () =>
        {
            // The action reads `SelectedAdminPlan` when it runs, not when the dialog opened. It
            // sets `Enabled` to false and saves with create false.
            SelectedAdminPlan.Enabled = false;
            var r = await _billing.SavePlanAsync(SelectedAdminPlan, false, CancellationToken.None);
            PushToast(r.Succeeded ? "Plan disabled." : r.Message, r.Succeeded ? "ok" : "err");
            await LoadPaymentsAsync();
        }, "danger");
    }

    [RelayCommand]
    public async Task SyncAdminPlanAsync()
    {
        // Syncing needs a server Id, so an unsaved plan stops here with a hint.
        if (SelectedAdminPlan.Id == Guid.Empty) { PayPalStatus = "Save the plan before syncing it to PayPal."; return; }
        var result = await _billing.SyncPlanAsync(SelectedAdminPlan.Id, CancellationToken.None);
        PayPalStatus = result.Succeeded ? "PayPal product/plan ids stored on the plan." : result.Message;
        await LoadPaymentsAsync();
    }

    [RelayCommand]
    public async Task RefreshBillingAsync()
    {
        var plans = await _billing.PublicPlansAsync(CancellationToken.None);
        // A failed or empty response leaves an empty list. The selection is kept if it is still
        // listed; otherwise it becomes the first plan, or null when there are none.
        PublicPlans = plans.Value ?? [];
        if (SelectedPublicPlan is null || PublicPlans.All(p => p.Id != SelectedPublicPlan.Id))
            SelectedPublicPlan = PublicPlans.FirstOrDefault();
        // Refresh the current offer here too, so a returning user opens the
        // app already synced to the latest plan.
        await LoadCurrentOfferAsync();
        // The entitlement and catalog refreshes run after the offer reload, one after another.
        await SyncEntitlementAsync();
        await RefreshCatalogAsync();
    }

    [RelayCommand] public void ToggleAdminPassword() => ShowAdminPassword = !ShowAdminPassword;
    [RelayCommand]
    public void SelectPublicPlan(BillingPlanDto? plan)
    {
        // A null parameter, for example from an empty binding, leaves the selection unchanged.
        if (plan is null) return;
        SelectedPublicPlan = plan;
    }

    [RelayCommand]
    public async Task SubscribeAsync()
    {
        // A second click while checkout is in flight would just fire a
        // duplicate checkout request.
        if (CheckoutBusy) return;

        // CurrentOffer is the backend-shaped offer the server said it would
        // charge for: if the API didn't return an id, there's nothing to
        // charge against.
        if (!CurrentOffer.Available || CurrentOffer.Id == Guid.Empty)
        {
            Status = "No backend offer is available."; return;
        }

        // Disable Continue immediately so a second click can't enqueue
        // another checkout. Guarded below: any pre-PayPal failure re-arms it
        // (there is no external checkout state in flight at that point), but
        // a successful browser hand-off keeps it disabled until the user
        // explicitly returns or starts a new attempt.
        CheckoutBusy = true;
        try
        {
            // The overlay opens before the server call, with labels taken from `CurrentOffer`. The
            // order's own values replace them once the order exists.
            OpenPaymentOverlay("CREATING_ORDER");
            var order = await _billing.SubscribeAsync(CurrentOffer.Id, CancellationToken.None);
            // An order with a blank approval URL is treated as a failure, because there is nothing
            // to open in the browser.
            if (!order.Succeeded || order.Value is null || string.IsNullOrWhiteSpace(order.Value.ApprovalUrl))
            {
                ApplyPaymentUi("PAYMENT_FAILED", order.Message);
                Status = string.IsNullOrWhiteSpace(order.Message) ? "PayPal checkout could not be started." : order.Message;
                CheckoutBusy = false;
                return;
            }

            // The stored PayPal order id is what `PollPaymentAsync` uses to query status.
            _checkoutOrderId = order.Value.PayPalOrderId;
            PaymentPlanLabel = string.IsNullOrWhiteSpace(order.Value.Plan) ? "Premium" : order.Value.Plan;
            PaymentAmountLabel = FormatMoney(order.Value.Amount, order.Value.Currency);
            // The server's status is used when present; otherwise the overlay shows
            // PAYPAL_CHECKOUT.
            ApplyPaymentUi(string.IsNullOrWhiteSpace(order.Value.Status) ? "PAYPAL_CHECKOUT" : order.Value.Status);

            try
            {
                // `UseShellExecute` set to true makes the OS open the URL in the default browser
                // instead of treating it as an executable.
                Process.Start(new ProcessStartInfo { FileName = order.Value.ApprovalUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ApplyPaymentUi("PAYMENT_FAILED", "PayPal Secure Checkout could not be opened. " + ex.Message);
                CheckoutBusy = false;
                return;
            }

            Status = "Complete payment in PayPal Secure Checkout, then return to brivolin.";
            // Polling starts only after the browser launched. Earlier failures return before this
            // point with `CheckoutBusy` cleared.
            StartPaymentPoll();
        }
        catch
        {
            // An unexpected exception unlocks checkout and is then rethrown unchanged.
            CheckoutBusy = false;
            throw;
        }
    }

    [RelayCommand]
    public Task TryPaymentAgainAsync()
    {
        // Stop polling the old order, clear the lock and start a brand-new attempt from the payment
        // window.
        StopPaymentPoll();
        CheckoutBusy = false;
        // `CheckoutBusy` must be cleared first; otherwise the guard at the start of
        // `SubscribeAsync` would return at once.
        return SubscribeAsync();
    }

    /// <summary>
    /// Back to the Premium Plan page (from a failed / cancelled attempt) — does
    /// NOT start a new checkout; the user can look at the plan and try again
    /// when ready.
    /// </summary>
    [RelayCommand]
    public void BackToPremium()
    {
        StopPaymentPoll();
        CheckoutBusy = false;
        ShowPaymentOverlay = false;
        CurrentPage = "Premium";
    }

    [RelayCommand]
    public async Task ContinueAfterPaymentAsync()
    {
        // User has explicitly returned from the browser; the lock is over.
        StopPaymentPoll();
        CheckoutBusy = false;
        ShowPaymentOverlay = false;
        // The page switches to Dashboard before the billing refresh, so the user leaves the
        // overlay without waiting for the network.
        CurrentPage = "Dashboard";
        await RefreshBillingAsync();
    }

    void OpenPaymentOverlay(string state)
    {
        // The network flag and unknown-status streak are reset so counts from an earlier attempt
        // do not carry over.
        ShowPaymentOverlay = true;
        PaymentCheckingNetwork = false;
        _paymentUnknownStreak = 0;
        PaymentPlanLabel = CurrentOffer.Available
            ? (string.IsNullOrWhiteSpace(CurrentOffer.Name) ? "Premium" : CurrentOffer.Name)
            : "Premium";
        // With no available offer, the amount is blank and the plan label defaults to "Premium".
        PaymentAmountLabel = CurrentOffer.Available ? CurrentOffer.PriceLabel : "";
        PaymentTransactionLabel = "";
        ApplyPaymentUi(state);
    }

    void ApplyPaymentUi(string state, string? detail = null)
    {
        // `PaymentPhase` is the state with underscores as spaces, for example "PAYMENT_PENDING"
        // becomes "PAYMENT PENDING".
        PaymentState = state;
        PaymentPhase = state.Replace('_', ' ');
        // Every button flag is cleared first, so only the ones the matching case sets end up
        // visible.
        ShowPaymentRetry = false;
        ShowPaymentBack = false;
        ShowPaymentContinue = false;
        ShowPaymentFacts = false;
        // The PayPal mark shows only for in-progress states. PREMIUM_ACTIVE, CANCELLED and FAILED
        // clear it again, and PAYMENT_UNKNOWN is not in the list.
        ShowPaypalMark = state is "PAYPAL_CHECKOUT" or "CREATING_ORDER" or "PAYMENT_PENDING"
            or "PAYMENT_APPROVED" or "VERIFYING_PAYMENT";

        switch (state)
        {
            case "CREATING_ORDER":
                PaymentHeadline = "CREATING ORDER";
                PaymentDetail = "Creating a PayPal order on the server. Card details are never entered in brivolin.";
                break;
            case "PAYPAL_CHECKOUT":
                PaymentHeadline = "PAYPAL SECURE CHECKOUT";
                PaymentDetail = "Complete payment in the official PayPal window. You can use PayPal, or Debit/Credit Card when PayPal shows that option.";
                ShowPaymentBack = true;
                break;
            case "PAYMENT_PENDING":
                PaymentHeadline = "PAYMENT PENDING";
                PaymentDetail = "PayPal reported the payment as pending. brivolin is waiting for confirmation.";
                break;
            case "PAYMENT_APPROVED":
                PaymentHeadline = "PAYMENT APPROVED";
                PaymentDetail = "PayPal approved the order. Capturing and verifying the transaction.";
                break;
            case "VERIFYING_PAYMENT":
                PaymentHeadline = "VERIFYING PAYMENT";
                PaymentDetail = "The backend is verifying the PayPal order, amount, currency, and user before activating Premium.";
                break;
            // PAYMENT_CONFIRMED shares the activating text, because verification is done and only
            // activation remains.
            case "PAYMENT_CONFIRMED":
            case "PREMIUM_ACTIVATING":
                PaymentHeadline = "PREMIUM ACTIVATING";
                PaymentDetail = "Payment was verified. Activating Premium on this account.";
                break;
            case "PREMIUM_ACTIVE":
                PaymentHeadline = "PAYMENT SUCCESSFUL";
                PaymentDetail = "Premium has been activated.";
                ShowPaymentFacts = true;
                ShowPaymentContinue = true;
                ShowPaypalMark = false;
                break;
            case "PAYMENT_CANCELLED":
                PaymentHeadline = "PAYMENT CANCELLED";
                PaymentDetail = string.IsNullOrWhiteSpace(detail) ? "No payment was completed." : detail;
                ShowPaymentRetry = true;
                ShowPaymentBack = true;
                ShowPaypalMark = false;
                break;
            case "PAYMENT_FAILED":
                PaymentHeadline = "PAYMENT FAILED";
                PaymentDetail = string.IsNullOrWhiteSpace(detail) ? "PayPal could not complete this payment." : detail;
                ShowPaymentRetry = true;
                ShowPaymentBack = true;
                ShowPaypalMark = false;
                break;
            // An unknown state offers Retry and Back immediately. The detail defaults to the
            // interruption message when none is given.
            case "PAYMENT_UNKNOWN":
                PaymentHeadline = "CHECKING PAYMENT STATUS...";
                PaymentDetail = string.IsNullOrWhiteSpace(detail)
                    ? "The connection was interrupted. Asking the backend for the PayPal order status."
                    : detail;
                ShowPaymentRetry = true;
                ShowPaymentBack = true;
                break;
            // Unrecognised server statuses still display: the headline is the state with spaces,
            // and the detail is the given text or "Waiting on PayPal."
            default:
                PaymentHeadline = state.Replace('_', ' ');
                PaymentDetail = detail ?? "Waiting on PayPal.";
                break;
        }
    }

    void StartPaymentPoll()
    {
        // The timer is created once and reused. Removing the handler before adding it keeps
        // exactly one subscription across repeated starts.
        _paymentPoll ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _paymentPoll.Tick -= PaymentPollTick;
        _paymentPoll.Tick += PaymentPollTick;
        _paymentPoll.Start();
    }

    void StopPaymentPoll()
    {
        // A null timer means polling never started, so there is nothing to stop.
        if (_paymentPoll is null) return;
        _paymentPoll.Stop();
        _paymentPoll.Tick -= PaymentPollTick;
    }

    /// <summary>
    /// This is async void because it is an event handler. The timer stops before each request so a
    /// slow response cannot overlap the next tick.
    /// </summary>
    async void PaymentPollTick(object? sender, EventArgs e)
    {
        _paymentPoll?.Stop();
        try
        {
            await PollPaymentAsync();
        }
        finally
        {
            // The timer restarts only while the overlay is visible and the state is not terminal.
            // Closing the overlay or reaching success, cancel or failure ends the loop.
            if (ShowPaymentOverlay && PaymentState is not ("PREMIUM_ACTIVE" or "PAYMENT_CANCELLED" or "PAYMENT_FAILED"))
                _paymentPoll?.Start();
        }
    }

    async Task PollPaymentAsync()
    {
        // Without an order id there is nothing to query, and the tick just returns.
        if (string.IsNullOrWhiteSpace(_checkoutOrderId)) return;

        var status = await _billing.CheckoutStatusAsync(_checkoutOrderId, CancellationToken.None);
        // A failed status call sets the network flag and shows the unknown state, with the detail
        // text equal to the headline.
        if (!status.Succeeded || status.Value is null)
        {
            PaymentCheckingNetwork = true;
            ApplyPaymentUi("PAYMENT_UNKNOWN", "CHECKING PAYMENT STATUS...");
            return;
        }

        PaymentCheckingNetwork = false;
        var dto = status.Value;

        // Amount, plan and transaction labels change only when the response carries a non-empty
        // value, so earlier labels survive partial responses.
        if (dto.Amount > 0m) PaymentAmountLabel = FormatMoney(dto.Amount, dto.Currency);
        if (!string.IsNullOrWhiteSpace(dto.Plan)) PaymentPlanLabel = dto.Plan;
        if (!string.IsNullOrWhiteSpace(dto.TransactionId)) PaymentTransactionLabel = dto.TransactionId;

        // The streak counts consecutive PAYMENT_UNKNOWN responses. Eight in a row means at least
        // 20 seconds at 2.5-second intervals, plus request time.
        if (dto.Status == "PAYMENT_UNKNOWN")
        {
            _paymentUnknownStreak++;
            ApplyPaymentUi("PAYMENT_UNKNOWN");
            if (_paymentUnknownStreak >= 8)
            {
                ShowPaymentRetry = true;
                ShowPaymentBack = true;
            }
            return;
        }

        // Any other status resets the streak, and the overlay moves to that status.
        _paymentUnknownStreak = 0;
        ApplyPaymentUi(dto.Status);

        // Either the status string or the `PremiumActive` flag counts as success. The overlay is
        // forced to PREMIUM_ACTIVE, polling stops and billing data refreshes.
        if (dto.Status == "PREMIUM_ACTIVE" || dto.PremiumActive)
        {
            ApplyPaymentUi("PREMIUM_ACTIVE");
            StopPaymentPoll();
            await RefreshBillingAsync();
        }
        else if (dto.Status is "PAYMENT_CANCELLED" or "PAYMENT_FAILED")
        {
            // Cancelled and failed orders stop polling. Pending states are not stopped here, so
            // the tick restarts the timer.
            StopPaymentPoll();
        }
    }

    static string FormatMoney(decimal amount, string currency)
    {
        // A blank currency defaults to USD. Codes are trimmed and uppercased, so "usd " becomes
        // "USD".
        var code = string.IsNullOrWhiteSpace(currency) ? "USD" : currency.Trim().ToUpperInvariant();
        // The four listed currencies use three decimals. For example, 5 with "kwd" gives "5.000
        // KWD", and 19.9 with "USD" gives "19.90 USD".
        var decimals = code is "KWD" or "BHD" or "JOD" or "OMR" ? 3 : 2;
        // The format string is built from the decimal count, and the current culture decides the
        // decimal separator.
        return amount.ToString($"0.{new string('0', decimals)}") + " " + code;
    }

    [RelayCommand]
    public async Task CancelSubscriptionAsync()
    {
        // The billing refresh runs whether or not the cancel request succeeded.
        var cancelled = await _billing.CancelAsync(CancellationToken.None);
        Status = cancelled.Succeeded ? "Cancellation requested through PayPal." : cancelled.Message;
        await RefreshBillingAsync();
    }

    [RelayCommand]
    public async Task SyncSubscriptionAsync()
    {
        // As with cancel, billing data reloads after every sync attempt, so the screen shows the
        // server's current state.
        var synced = await _billing.SyncAsync(CancellationToken.None);
        Status = synced.Succeeded ? "Subscription synchronized from PayPal." : synced.Message;
        await RefreshBillingAsync();
    }

    [RelayCommand]
    public Task LoadRemoteAsync() => RefreshRemoteConfigAsync(apply: true);
}
