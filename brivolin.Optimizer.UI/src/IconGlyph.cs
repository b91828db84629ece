/*
 * Holds a fixed table of one-character strings, each a code point in the Unicode Private Use Area
 * (U+E000 to U+F8FF), which lets UI code refer to each by a name rather than a raw escape.
 */
namespace brivolin.Optimizer.UI;

/// <summary>
/// The fields are const, so the compiler copies their values into each assembly that reads them; a
/// changed value here reaches those assemblies only after they are rebuilt.
/// </summary>
public static class IconGlyph
{
    /// <summary>
    /// A Private Use Area character has no standard glyph, so it shows as an icon only when the
    /// displaying control's font maps that code point.
    /// </summary>
    public const string Dashboard = "\uE80F";
    public const string Optimizer = "\uE945";
    public const string Recommended = "\uE8E1";
    public const string Applied = "\uE73E";
    public const string Favorite = "\uE734";
    public const string FavoriteFill = "\uE735";
    public const string Gaming = "\uE7FC";
    public const string Profiles = "\uE7EE";
    public const string Performance = "\uE9D9";
    public const string Windows = "\uE770";
    public const string Services = "\uE90F";
    public const string Startup = "\uE7E8";
    public const string Network = "\uE968";
    public const string Hardware = "\uE950";
    public const string Privacy = "\uE72E";
    public const string Premium = "\uE8D4";
    public const string Account = "\uE77B";
    public const string Settings = "\uE713";
    public const string Admin = "\uE7EF";
    public const string Users = "\uE716";
    public const string Subscriptions = "\uE8A7";
    public const string Offers = "\uE8F1";
    public const string Logs = "\uE81C";
    public const string Email = "\uE715";
    public const string Payments = "\uE8A1";
    public const string Security = "\uE72E";
    public const string Search = "\uE721";
    /// <summary>
    /// Success has the same value as Applied, just as Privacy and Security or Services and
    /// Maintenance share one; editing one member leaves its twin unchanged.
    /// </summary>
    public const string Success = "\uE73E";
    public const string Warning = "\uE7BA";
    public const string Refresh = "\uE72C";
    public const string Error = "\uEA39";
    public const string Menu = "\uE700";
    public const string Help = "\uE897";
    public const string Announcement = "\uE789";
    public const string Flag = "\uE7C1";
    public const string Content = "\uE8A5";
    public const string Notification = "\uEA8F";
    public const string Maintenance = "\uE90F";
    public const string Input = "\uE92E";
    public const string Display = "\uE7F4";
    public const string Memory = "\uE950";
    public const string Fortnite = "\uE7FC";
    public const string Restore = "\uE777";
    public const string Undo = "\uE7A7";
    public const string Scan = "\uE721";
    public const string Optimize = "\uE945";
    public const string Logout = "\uE7E8";
    public const string Update = "\uE777";
    public const string EyeShow = "\uE7B3";
    public const string EyeHide = "\uE890";
    public const string Info = "\uE946";
    /// <summary>
    /// PayPal repeats the value of Payments, so the two render identically.
    /// </summary>
    public const string PayPal = "\uE8A1";
}
