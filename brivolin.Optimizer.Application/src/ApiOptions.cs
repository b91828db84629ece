/*
 * Resolves which API base URL the client uses, checking an environment variable, then api.json in
 * the config folder, then api.json beside the executable. Load picks the rule set once through
 * UseProductionRules. Production rules skip file URLs that point at loopback or lack https, and
 * return an empty URL instead of the localhost default. SaveLocal writes the file Load reads
 * first, normalized the same way.
 */
using System;
using System.IO;
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

/// <summary>
/// API endpoint actif. Ordre : BRIVOLIN_API_URL → api.json dans ApplicationPaths.Config →
/// fichier api.json à côté de l’exe.
/// </summary>
public sealed class ApiOptions
{
    public const string DevelopmentUrl = "https://localhost:7182/";

    public const string ApiUrlEnv = "BRIVOLIN_API_URL";

    /// <summary>Development = règles de développement ; toute autre valeur ou absence = règles de production.</summary>
    public const string ChannelEnv = "BRIVOLIN_CLIENT_CHANNEL";

    public string BaseUrl { get; set; } = string.Empty;

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);

    public string Source { get; set; } = "none";

    /// <summary>
    /// Needs an absolute http or https URL; the empty BaseUrl returned as "unconfigured" yields
    /// false.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BaseUrl)
        && Uri.TryCreate(BaseUrl, UriKind.Absolute, out var u)
        && u.Scheme is "https" or "http";

    public bool IsLocalhost => IsLocalhostUrl(BaseUrl);

    /// <summary>
    /// Only the value Development, in any letter case, selects development rules; unset or anything
    /// else means production.
    /// </summary>
    public static bool UseProductionRules() =>
        !string.Equals(Environment.GetEnvironmentVariable(ChannelEnv), "Development", StringComparison.OrdinalIgnoreCase);

    public static bool IsLocalhostUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
            return false;
        // IsLoopback covers loopback addresses; the host comparison also accepts the name
        // localhost.
        return u.IsLoopback || u.Host == "localhost";
    }

    public static ApiOptions Load()
    {
        var strict = UseProductionRules();

        var env = Environment.GetEnvironmentVariable(ApiUrlEnv);
        // The environment variable is returned as soon as it is non-blank, before and without the
        // production-rule checks applied to files.
        if (!string.IsNullOrWhiteSpace(env))
            return new ApiOptions { BaseUrl = Normalize(env), Source = ApiUrlEnv };

        var configFile = Path.Combine(ApplicationPaths.Config, "api.json");
        var colocated = Path.Combine(AppContext.BaseDirectory, "api.json");

        foreach (var path in new[] { configFile, colocated })
        {
            var opts = TryRead(path);
            if (opts == null) continue;
            // A rejected file does not stop the search, so the colocated file can still supply the
            // URL after the config-folder file is skipped.
            if (strict && IsLocalhostUrl(opts.BaseUrl))
                continue;
            if (strict && !IsHttpsUrl(opts.BaseUrl))
                continue;
            opts.Source = path;
            return opts;
        }

        // Only development rules fall back to DevelopmentUrl; production leaves BaseUrl empty so
        // IsConfigured is false.
        if (!strict)
            return new ApiOptions { BaseUrl = DevelopmentUrl, Source = "development-default" };

        return new ApiOptions { BaseUrl = string.Empty, Source = "unconfigured" };
    }

    public static bool IsHttpsUrl(string? url) =>
        Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    public static bool IsProductionSafe(string? url) =>
        IsHttpsUrl(url) && !IsLocalhostUrl(url);

    public static void SaveLocal(string baseUrl)
    {
        ApplicationPaths.EnsureCreated();
        var value = new { baseUrl = Normalize(baseUrl) };
        var json = JsonSerializer.Serialize(value);
        // Overwrites the config-folder file, the first file Load tries, using the lower-case
        // baseUrl property.
        File.WriteAllText(Path.Combine(ApplicationPaths.Config, "api.json"), json);
    }

    private static ApiOptions? TryRead(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Both property spellings are accepted; a missing, blank or non-string value, or any
            // read or parse error, gives null so Load tries the next path.
            if (!doc.RootElement.TryGetProperty("baseUrl", out var el) &&
                !doc.RootElement.TryGetProperty("BaseUrl", out el))
                return null;
            var url = el.GetString();
            if (string.IsNullOrWhiteSpace(url)) return null;
            return new ApiOptions { BaseUrl = Normalize(url) };
        }
        catch { return null; }
    }

    public static string Normalize(string url)
    {
        url = url.Trim();
        // Trims whitespace and appends one slash only when none ends the value; existing trailing
        // slashes are kept as they are.
        if (!url.EndsWith('/')) url += "/";
        return url;
    }
}
