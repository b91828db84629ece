using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

public sealed class BillingClient
{
    private readonly BrivolinApiClient _api;

    public BillingClient(BrivolinApiClient api) => _api = api;

    /// <summary>
    /// Admin payment setup. The PUT in SavePayPalAsync takes an untyped body and returns the stored
    /// settings, so callers can refresh from the reply.
    /// </summary>
    public Task<ApiResult<PayPalAdminSettings>> GetPayPalAsync(CancellationToken ct) =>
        _api.SendAsync<PayPalAdminSettings>(HttpMethod.Get, "api/admin/payments/paypal", null, ct);

    public Task<ApiResult<PayPalAdminSettings>> SavePayPalAsync(object body, CancellationToken ct) =>
        _api.SendAsync<PayPalAdminSettings>(HttpMethod.Put, "api/admin/payments/paypal", body, ct);

    /// <summary>
    /// Bodyless POSTs here and below send an empty JSON object rather than null.
    /// </summary>
    public Task<ApiResult<PayPalTestResult>> TestPayPalAsync(CancellationToken ct) =>
        _api.SendAsync<PayPalTestResult>(HttpMethod.Post, "api/admin/payments/paypal/test", new { }, ct);

    public Task<ApiResult<PayPalValidateResult>> ValidatePayPalAsync(CancellationToken ct) =>
        _api.SendAsync<PayPalValidateResult>(HttpMethod.Post, "api/admin/payments/paypal/validate", new { }, ct);

    /// <summary>
    /// confirm travels in the body next to the environment name; the client does no check of its
    /// own before the switch.
    /// </summary>
    public Task<ApiResult<PayPalAdminSettings>> SwitchEnvironmentAsync(string environment, bool confirm, CancellationToken ct) =>
        _api.SendAsync<PayPalAdminSettings>(HttpMethod.Post, "api/admin/payments/paypal/environment",
            new { environment, confirm }, ct);

    public Task<ApiResult<List<BillingPlanDto>>> AdminPlansAsync(CancellationToken ct) =>
        _api.SendAsync<List<BillingPlanDto>>(HttpMethod.Get, "api/admin/payments/plans", null, ct);

    /// <summary>
    /// The create flag alone picks the verb. With create false, plan.Id forms the PUT route, so an
    /// unset Id goes into the URL as Guid.Empty and targets no real plan.
    /// </summary>
    public Task<ApiResult<BillingPlanDto>> SavePlanAsync(BillingPlanDto plan, bool create, CancellationToken ct) =>
        create
            ? _api.SendAsync<BillingPlanDto>(HttpMethod.Post, "api/admin/payments/plans", plan, ct)
            : _api.SendAsync<BillingPlanDto>(HttpMethod.Put, $"api/admin/payments/plans/{plan.Id}", plan, ct);

    public Task<ApiResult<BillingPlanDto>> SyncPlanAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<BillingPlanDto>(HttpMethod.Post, $"api/admin/payments/plans/{id}/sync-paypal", new { }, ct);

    public Task<ApiResult<List<BillingPlanDto>>> PublicPlansAsync(CancellationToken ct) =>
        _api.SendAsync<List<BillingPlanDto>>(HttpMethod.Get, "api/billing/plans", null, ct);

    public Task<ApiResult<UserSubscriptionDto>> MySubscriptionAsync(CancellationToken ct) =>
        _api.SendAsync<UserSubscriptionDto>(HttpMethod.Get, "api/billing/subscription", null, ct);

    public Task<ApiResult<SubscribeResult>> SubscribeAsync(Guid offerId, CancellationToken ct) =>
        _api.SendAsync<SubscribeResult>(HttpMethod.Post, "api/billing/subscribe", new { offerId }, ct);

    /// <summary>
    /// The order id is escaped because it forms a path segment; a '/' or '?' in it would otherwise
    /// change the route.
    /// </summary>
    public Task<ApiResult<CheckoutStatusDto>> CheckoutStatusAsync(string paypalOrderId, CancellationToken ct) =>
        _api.SendAsync<CheckoutStatusDto>(HttpMethod.Get,
            "api/billing/checkout/" + Uri.EscapeDataString(paypalOrderId), null, ct);

    /// <summary>
    /// The two trailing arguments are passed only here and in AppShellAsync; every other call keeps
    /// the SendAsync defaults. Keep them in step if that signature changes.
    /// </summary>
    public Task<ApiResult<OfferDto>> CurrentOfferAsync(CancellationToken ct) =>
        _api.SendAsync<OfferDto>(HttpMethod.Get, "api/offers/current", null, ct, true, false);

    public Task<ApiResult<AdminOverviewDto>> AdminOverviewAsync(CancellationToken ct) =>
        _api.SendAsync<AdminOverviewDto>(HttpMethod.Get, "api/admin/workspace/overview", null, ct);

    /// <summary>
    /// Fixed at page 1 with 80 rows, so entries past the first 80 matching the filters are never
    /// fetched through this call. A null level, sort, category or actor is sent as "All" or
    /// "Newest", not left out, so the server always receives every parameter.
    /// </summary>
    public Task<ApiResult<AdminLogPage>> AdminLogsAsync(string? q, string level, string sort, CancellationToken ct,
        string? category = null, string? actor = null, string? action = null) =>
        _api.SendAsync<AdminLogPage>(HttpMethod.Get,
            $"api/admin/logs?q={Uri.EscapeDataString(q ?? "")}&level={Uri.EscapeDataString(level ?? "All")}&sort={Uri.EscapeDataString(sort ?? "Newest")}&category={Uri.EscapeDataString(category ?? "All")}&actor={Uri.EscapeDataString(actor ?? "All")}&action={Uri.EscapeDataString(action ?? "")}&page=1&pageSize=80", null, ct);

    /// <summary>
    /// Returns raw bytes in the requested format, json by default. The caller decides how to save
    /// or decode them.
    /// </summary>
    public Task<ApiResult<byte[]>> ExportLogsAsync(string format, string? q, string level, CancellationToken ct) =>
        _api.DownloadAsync($"api/admin/logs/export?format={Uri.EscapeDataString(format ?? "json")}&q={Uri.EscapeDataString(q ?? "")}&level={Uri.EscapeDataString(level ?? "All")}", ct);

    /// <summary>
    /// Defaults ask for page 1 with 50 rows. page and pageSize go out unchecked, so zero or
    /// negative values reach the server as given.
    /// </summary>
    public Task<ApiResult<AdminUserPage>> AdminUsersAsync(CancellationToken ct, string? q = null, string? filter = null,
        string? sort = null, int page = 1, int pageSize = 50) =>
        _api.SendAsync<AdminUserPage>(HttpMethod.Get,
            $"api/admin/users?q={Uri.EscapeDataString(q ?? "")}&filter={Uri.EscapeDataString(filter ?? "All")}&sort={Uri.EscapeDataString(sort ?? "Newest")}&page={page}&pageSize={pageSize}", null, ct);

    public Task<ApiResult<AdminUserDetail>> AdminUserAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<AdminUserDetail>(HttpMethod.Get, $"api/admin/users/{id}", null, ct);

    public Task<ApiResult<object>> AdminUserStatusAsync(Guid id, string status, CancellationToken ct, string? reason = null) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/status", new { status, reason }, ct);

    /// <summary>
    /// sendEmail is always true, so callers cannot reset a password without the server being asked
    /// to send mail.
    /// </summary>
    public Task<ApiResult<object>> AdminResetPasswordAsync(Guid id, bool forceNext, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/reset-password", new { forceNext, sendEmail = true }, ct);

    public Task<ApiResult<object>> AdminPremiumAsync(Guid id, bool grant, int days, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/premium", new { grant, days }, ct);

    public Task<ApiResult<object>> AdminRevokeSessionsAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/sessions/revoke", new { }, ct);

    public Task<ApiResult<object>> AdminResendVerifyAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/resend-verify", new { }, ct);

    public Task<ApiResult<object>> AdminForceVerifyAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/verify", new { }, ct);

    /// <summary>
    /// With a null or blank status the query string is left out entirely, rather than sent empty.
    /// </summary>
    public Task<ApiResult<List<AdminSubRow>>> AdminSubscriptionsAsync(CancellationToken ct, string? status = null) =>
        _api.SendAsync<List<AdminSubRow>>(HttpMethod.Get,
            "api/admin/subscriptions" + (string.IsNullOrWhiteSpace(status) ? "" : "?status=" + Uri.EscapeDataString(status)), null, ct);

    public Task<ApiResult<object>> ExtendSubscriptionAsync(Guid id, int days, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/extend", new { days }, ct);

    public Task<ApiResult<object>> ChangeSubscriptionPlanAsync(Guid id, string plan, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/plan", new { plan }, ct);

    public Task<ApiResult<object>> CancelSubscriptionAdminAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/cancel", new { }, ct);

    /// <summary>
    /// Per-user subscription action with a caller-built body. The admin/subscriptions routes above
    /// are keyed by subscription id, while this route is keyed by user id.
    /// </summary>
    public Task<ApiResult<object>> AdminSubscriptionActionAsync(Guid userId, object body, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{userId}/subscription", body, ct);

    public Task<ApiResult<object>> AdminChangeRoleAsync(Guid id, string role, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/role", new { role }, ct);

    public Task<ApiResult<object>> RevokeSubscriptionAdminAsync(Guid id, CancellationToken ct, string? reason = null) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/revoke", new { reason }, ct);

    public Task<ApiResult<List<AdminPaymentRow>>> AdminPaymentsAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminPaymentRow>>(HttpMethod.Get, "api/admin/payments/transactions", null, ct);

    public Task<ApiResult<List<OfferDto>>> AdminOffersAsync(CancellationToken ct) =>
        _api.SendAsync<List<OfferDto>>(HttpMethod.Get, "api/admin/offers", null, ct);

    /// <summary>
    /// Same create/update split as SavePlanAsync, with offer.Id forming the PUT route.
    /// </summary>
    public Task<ApiResult<OfferDto>> SaveOfferAsync(OfferDto offer, bool create, CancellationToken ct) =>
        create ? _api.SendAsync<OfferDto>(HttpMethod.Post, "api/admin/offers", offer, ct)
               : _api.SendAsync<OfferDto>(HttpMethod.Put, $"api/admin/offers/{offer.Id}", offer, ct);

    public Task<ApiResult<OfferDto>> DuplicateOfferAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<OfferDto>(HttpMethod.Post, $"api/admin/offers/{id}/duplicate", new { }, ct);

    public Task<ApiResult<OfferDto>> DisableOfferAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<OfferDto>(HttpMethod.Post, $"api/admin/offers/{id}/disable", new { }, ct);

    public Task<ApiResult<List<EmailTemplateDto>>> EmailTemplatesAsync(CancellationToken ct) =>
        _api.SendAsync<List<EmailTemplateDto>>(HttpMethod.Get, "api/admin/email/templates", null, ct);

    /// <summary>
    /// The template key goes into the path unescaped, unlike the preview and test routes below, so
    /// a key holding '/' or '?' would reach a different route.
    /// </summary>
    public Task<ApiResult<EmailTemplateDto>> SaveEmailTemplateAsync(EmailTemplateDto tpl, CancellationToken ct) =>
        _api.SendAsync<EmailTemplateDto>(HttpMethod.Put, "api/admin/email/templates/" + tpl.Key, tpl, ct);

    public Task<ApiResult<object>> CancelAsync(CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/billing/cancel", new { }, ct);

    public Task<ApiResult<object>> SyncAsync(CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/billing/sync", new { }, ct);

    // ---- Admin Mail -----------------

    public Task<ApiResult<MailAdminDto>> GetMailAsync(CancellationToken ct) =>
        _api.SendAsync<MailAdminDto>(HttpMethod.Get, "api/admin/mail", null, ct);

    public Task<ApiResult<MailAdminDto>> SaveMailAsync(object body, CancellationToken ct) =>
        _api.SendAsync<MailAdminDto>(HttpMethod.Put, "api/admin/mail", body, ct);

    public Task<ApiResult<MailTestResult>> TestMailAsync(CancellationToken ct) =>
        _api.SendAsync<MailTestResult>(HttpMethod.Post, "api/admin/mail/test", new { }, ct);

    /// <summary>
    /// All three values may be null and are still serialized, so the server sees explicit nulls
    /// rather than missing fields.
    /// </summary>
    public Task<ApiResult<MailAdminDto>> ConnectGmailAsync(string? code, string? verifier, string? redirectUri, CancellationToken ct) =>
        _api.SendAsync<MailAdminDto>(HttpMethod.Post, "api/admin/mail/google",
            new { code, verifier, redirectUri }, ct);

    public Task<ApiResult<GmailCodeResult>> LatestGmailCodeAsync(CancellationToken ct) =>
        _api.SendAsync<GmailCodeResult>(HttpMethod.Get, "api/admin/mail/latest-code", null, ct);

    public Task<ApiResult<AdminStatusDto>> AdminStatusAsync(CancellationToken ct) =>
        _api.SendAsync<AdminStatusDto>(HttpMethod.Get, "api/admin/status", null, ct);

    public Task<ApiResult<List<AdminSearchHit>>> AdminSearchAsync(string q, CancellationToken ct) =>
        _api.SendAsync<List<AdminSearchHit>>(HttpMethod.Get, "api/admin/search?q=" + Uri.EscapeDataString(q ?? ""), null, ct);

    /// <summary>
    /// A null group is sent as "ALL".
    /// </summary>
    public Task<ApiResult<List<AdminSettingDto>>> AdminSettingsAsync(string? group, CancellationToken ct) =>
        _api.SendAsync<List<AdminSettingDto>>(HttpMethod.Get,
            "api/admin/settings?group=" + Uri.EscapeDataString(group ?? "ALL"), null, ct);

    /// <summary>
    /// The key is escaped as one path segment. confirm may be null and is still serialized into the
    /// body.
    /// </summary>
    public Task<ApiResult<AdminSettingDto>> SaveAdminSettingAsync(string key, string value, string? confirm, CancellationToken ct) =>
        _api.SendAsync<AdminSettingDto>(HttpMethod.Put, "api/admin/settings/" + Uri.EscapeDataString(key), new { value, confirm }, ct);

    public Task<ApiResult<AdminSettingDto>> ResetAdminSettingAsync(string key, CancellationToken ct) =>
        _api.SendAsync<AdminSettingDto>(HttpMethod.Post, "api/admin/settings/" + Uri.EscapeDataString(key) + "/reset", new { }, ct);

    public Task<ApiResult<List<AdminContentDto>>> AdminContentAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminContentDto>>(HttpMethod.Get, "api/admin/content", null, ct);

    public Task<ApiResult<object>> SaveAdminContentAsync(string key, string value, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Put, "api/admin/content/" + Uri.EscapeDataString(key), new { value }, ct);

    public Task<ApiResult<List<AdminFlagDto>>> AdminFlagsAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminFlagDto>>(HttpMethod.Get, "api/admin/flags", null, ct);

    /// <summary>
    /// Only the schedule fields are sent, not the whole flag. flag.Key must be non-null, because
    /// the escaping call throws on null.
    /// </summary>
    public Task<ApiResult<object>> SaveAdminFlagAsync(AdminFlagDto flag, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Put, "api/admin/flags/" + Uri.EscapeDataString(flag.Key) + "/schedule",
            new { enabled = flag.Enabled, description = flag.Description, scheduleStart = flag.ScheduleStart, scheduleEnd = flag.ScheduleEnd }, ct);

    public Task<ApiResult<List<Announcement>>> AdminAnnouncementsAsync(CancellationToken ct) =>
        _api.SendAsync<List<Announcement>>(HttpMethod.Get, "api/admin/announcements/manage", null, ct);

    public Task<ApiResult<Announcement>> CreateAnnouncementAsync(Announcement body, CancellationToken ct) =>
        _api.SendAsync<Announcement>(HttpMethod.Post, "api/admin/announcements", body, ct);

    /// <summary>
    /// body.Id forms the route, so the Id must already be set by a prior create or fetch.
    /// </summary>
    public Task<ApiResult<Announcement>> SaveAnnouncementAsync(Announcement body, CancellationToken ct) =>
        _api.SendAsync<Announcement>(HttpMethod.Put, $"api/admin/announcements/{body.Id}", body, ct);

    public Task<ApiResult<object>> DeleteAnnouncementAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Delete, $"api/admin/announcements/{id}", null, ct);

    public Task<ApiResult<List<AdminNoticeDto>>> AdminNoticesAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminNoticeDto>>(HttpMethod.Get, "api/admin/notices", null, ct);

    public Task<ApiResult<AdminNoticeDto>> CreateNoticeAsync(AdminNoticeDto body, CancellationToken ct) =>
        _api.SendAsync<AdminNoticeDto>(HttpMethod.Post, "api/admin/notices", body, ct);

    public Task<ApiResult<List<AdminCatalogTweak>>> AdminCatalogAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminCatalogTweak>>(HttpMethod.Get, "api/admin/optimizers", null, ct);

    /// <summary>
    /// row.OptimizerId is escaped into the path and must be non-null.
    /// </summary>
    public Task<ApiResult<AdminCatalogTweak>> SaveCatalogTweakAsync(AdminCatalogTweak row, CancellationToken ct) =>
        _api.SendAsync<AdminCatalogTweak>(HttpMethod.Put, "api/admin/optimizers/" + Uri.EscapeDataString(row.OptimizerId), row, ct);

    public Task<ApiResult<List<AdminFreePoolRow>>> AdminFreePoolAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminFreePoolRow>>(HttpMethod.Get, "api/admin/free-pool", null, ct);

    public Task<ApiResult<AdminFreePoolRow>> SaveFreePoolAsync(string id, bool eligible, CancellationToken ct) =>
        _api.SendAsync<AdminFreePoolRow>(HttpMethod.Put, "api/admin/free-pool/" + Uri.EscapeDataString(id), new { eligible }, ct);

    /// <summary>
    /// count goes out as given, so range checks happen only on the server.
    /// </summary>
    public Task<ApiResult<List<AdminFreePoolRow>>> RandomizeFreePoolAsync(int count, CancellationToken ct) =>
        _api.SendAsync<List<AdminFreePoolRow>>(HttpMethod.Post, "api/admin/free-pool/randomize", new { count }, ct);

    public Task<ApiResult<List<AdminCategoryDto>>> AdminCategoriesAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminCategoryDto>>(HttpMethod.Get, "api/admin/categories", null, ct);

    /// <summary>
    /// row.Key is the route segment and must be non-null.
    /// </summary>
    public Task<ApiResult<AdminCategoryDto>> SaveCategoryAsync(AdminCategoryDto row, CancellationToken ct) =>
        _api.SendAsync<AdminCategoryDto>(HttpMethod.Put, "api/admin/categories/" + Uri.EscapeDataString(row.Key), row, ct);

    public Task<ApiResult<AdminCategoryDto>> CreateCategoryAsync(string key, string name, string description, CancellationToken ct) =>
        _api.SendAsync<AdminCategoryDto>(HttpMethod.Post, "api/admin/categories", new { key, name, description }, ct);

    /// <summary>
    /// ids is serialized as a JSON array. A lazy sequence is enumerated during serialization.
    /// </summary>
    public Task<ApiResult<object>> BulkCatalogAsync(string action, IEnumerable<string> ids, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/admin/optimizers/bulk", new { action, ids }, ct);

    /// <summary>
    /// Both type and id are escaped separately so each stays one path segment.
    /// </summary>
    public Task<ApiResult<List<ConfigSnapshotDto>>> SnapshotsAsync(string type, string id, CancellationToken ct) =>
        _api.SendAsync<List<ConfigSnapshotDto>>(HttpMethod.Get,
            "api/admin/snapshots/" + Uri.EscapeDataString(type) + "/" + Uri.EscapeDataString(id), null, ct);

    public Task<ApiResult<object>> RestoreSnapshotAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/admin/snapshots/" + id.ToString() + "/restore", new { }, ct);

    public Task<ApiResult<List<AdminNoteDto>>> UserNotesAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<List<AdminNoteDto>>(HttpMethod.Get, $"api/admin/users/{id}/notes", null, ct);

    public Task<ApiResult<AdminNoteDto>> AddUserNoteAsync(Guid id, string body, CancellationToken ct) =>
        _api.SendAsync<AdminNoteDto>(HttpMethod.Post, $"api/admin/users/{id}/notes", new { body }, ct);

    public Task<ApiResult<EmailPreviewDto>> PreviewEmailAsync(string key, CancellationToken ct) =>
        _api.SendAsync<EmailPreviewDto>(HttpMethod.Post, "api/admin/email/templates/" + Uri.EscapeDataString(key) + "/preview", new { }, ct);

    public Task<ApiResult<MailTestResult>> TestEmailTemplateAsync(string key, CancellationToken ct) =>
        _api.SendAsync<MailTestResult>(HttpMethod.Post, "api/admin/email/templates/" + Uri.EscapeDataString(key) + "/test", new { }, ct);

    /// <summary>
    /// Uses the same non-default trailing arguments as CurrentOfferAsync.
    /// </summary>
    public Task<ApiResult<AppShellDto>> AppShellAsync(CancellationToken ct) =>
        _api.SendAsync<AppShellDto>(HttpMethod.Get, "api/app/shell", null, ct, true, false);

    public Task<ApiResult<AdminCrosshairList>> AdminCrosshairsAsync(CancellationToken ct) =>
        _api.SendAsync<AdminCrosshairList>(HttpMethod.Get, "api/admin/crosshairs", null, ct);

    public Task<ApiResult<AdminCrosshairItem>> CreateAdminCrosshairAsync(object body, CancellationToken ct) =>
        _api.SendAsync<AdminCrosshairItem>(HttpMethod.Post, "api/admin/crosshairs", body, ct);

    public Task<ApiResult<AdminCrosshairItem>> SaveAdminCrosshairAsync(Guid id, object body, CancellationToken ct) =>
        _api.SendAsync<AdminCrosshairItem>(HttpMethod.Put, $"api/admin/crosshairs/{id}", body, ct);

    public Task<ApiResult<object>> DeleteAdminCrosshairAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Delete, $"api/admin/crosshairs/{id}", null, ct);

    /// <summary>
    /// The array order is the order requested, so send the full list in its final sequence.
    /// </summary>
    public Task<ApiResult<object>> ReorderAdminCrosshairsAsync(Guid[] ids, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/admin/crosshairs/reorder", new { ids }, ct);
}

/// <summary>
/// Mail settings as the admin endpoint reports them. The defaults stand only until a response
/// overwrites them. No password field is carried; PasswordConfigured only reports whether one is
/// set.
/// </summary>
public sealed class MailAdminDto
{
    public string Host { get; set; } = "smtp.gmail.com";
    /// <summary>
    /// 587 is the usual SMTP submission port, which pairs with STARTTLS.
    /// </summary>
    public int Port { get; set; } = 587;
    public string Username { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string SenderName { get; set; } = "brivolin";
    public bool Ssl { get; set; } = true;
    public string Security { get; set; } = "STARTTLS / SSL";
    public string Provider { get; set; } = "SMTP";
    public bool Configured { get; set; }
    public bool ApiConnected { get; set; }
    public bool GoogleSecretConfigured { get; set; }
    public string GoogleClientId { get; set; } = string.Empty;
    public bool PasswordConfigured { get; set; }
    public string LastStatus { get; set; } = "Unknown";
    public string LastError { get; set; } = string.Empty;
}

public sealed class MailTestResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Found tells whether Code holds a value; when it is false the strings keep their empty defaults.
/// </summary>
public sealed class GmailCodeResult
{
    public bool Found { get; set; }
    public string Code { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Snippet { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class PayPalTestResult
{
    public bool Connected { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    /// <summary>
    /// Null when no check time came back in the response.
    /// </summary>
    public DateTimeOffset? LastChecked { get; set; }
}

/// <summary>
/// The three checks are reported on their own, so valid credentials do not imply a verified
/// webhook.
/// </summary>
public sealed class PayPalValidateResult
{
    public bool CredentialsValid { get; set; }
    public bool WebhookIdPresent { get; set; }
    public bool WebhookVerified { get; set; }
    public string Environment { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
