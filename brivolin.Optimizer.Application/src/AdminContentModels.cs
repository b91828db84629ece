/*
 * Plain data shapes for the admin console: log rows, a page of users, payments, notes, search
 * hits, settings, content strings, feature flags, announcements, notices, email templates and
 * previews, categories and configuration snapshots. None of them has behaviour; each is a mutable
 * set of properties that a serializer or the UI fills in. String properties start as an empty
 * string or a fixed default, so a new instance, or one deserialized without that field, reads a
 * value rather than null.
 */
namespace brivolin.Optimizer.Application;

/// <summary>
/// One audit/log entry. IsNew is set on the client only, to highlight rows seen for the first time.
/// </summary>
public sealed class AdminLogRow
{
    public Guid Id { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    /// <summary>
    /// Defaults to mixed-case "Info", while Announcement.Severity and AdminNoticeDto.Type default
    /// to upper-case "INFO", so compare each field against its own casing.
    /// </summary>
    public string Level { get; set; } = "Info";
    public string Category { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public bool IsNew { get; set; }
}

/// <summary>
/// Total is stored apart from Items, so it can differ from Items.Count.
/// </summary>
public sealed class AdminUserPage
{
    public int Total { get; set; }
    public List<AdminUserRow> Items { get; set; } = new();
}

public sealed class AdminPaymentRow
{
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// A decimal keeps the amount exact, with no binary rounding of cents.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>
    /// Used when the payload carries no currency.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public string Status { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class AdminSubHistoryRow
{
}

public sealed class AdminNoteDto
{
    public string Body { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>A command-palette hit; Kind is "user" or "page", Target the id or page key, Title and Subtitle its row.</summary>
public sealed class AdminSearchHit
{
    public string Kind { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
}

public sealed class AdminSettingDto
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Settings without a group fall under "GENERAL".
    /// </summary>
    public string Group { get; set; } = "GENERAL";
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class AdminContentDto
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class AdminFlagDto
{
    public string Key { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Either bound may be null; nothing in this type checks that the start comes before the end.
    /// </summary>
    public DateTimeOffset? ScheduleStart { get; set; }
    public DateTimeOffset? ScheduleEnd { get; set; }
}

public sealed class Announcement
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Severity { get; set; } = "INFO";
    public string Audience { get; set; } = "Everyone";
    /// <summary>
    /// A new announcement starts active.
    /// </summary>
    public bool Active { get; set; } = true;
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
}

public sealed class AdminNoticeDto
{
    public string Type { get; set; } = "INFO";
    public string Audience { get; set; } = "Everyone";
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class EmailTemplateDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public sealed class EmailPreviewDto
{
    public string Html { get; set; } = string.Empty;
}

public sealed class AdminCategoryDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class ConfigSnapshotDto
{
    public Guid Id { get; set; }
    public string TargetId { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}
