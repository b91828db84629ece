/*
 * Decides crosshair and optimizer access from the signed-in user's tokens. IsPro accepts either
 * the IsPro flag or a Pro, Admin or SuperAdmin role, IsAdmin accepts only the two admin roles, and
 * Access ranks admin above premium above free. Null tokens get Free access and fail both checks.
 * CanUse also keeps experimental optimizers behind the server flag.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

public sealed class EntitlementService : IEntitlementService
{
    public bool IsPro(AuthTokens? tokens) => tokens?.IsPro == true || tokens?.Role is "Pro" or "Admin" or "SuperAdmin";
    /// <summary>
    /// Role matching is exact and case-sensitive, so a role of "admin" does not count.
    /// </summary>
    public bool IsAdmin(AuthTokens? tokens) => tokens?.Role is "Admin" or "SuperAdmin";

    public CrosshairAccess Access(AuthTokens? tokens)
    {
        // Admins get admin access, Pro users premium access, everyone else free access.
        if (IsAdmin(tokens)) return CrosshairAccess.Admin;
        if (IsPro(tokens)) return CrosshairAccess.Premium;
        return CrosshairAccess.Free;
    }

    public bool CanUsePremiumCrosshair(AuthTokens? tokens) => Access(tokens) is CrosshairAccess.Premium or CrosshairAccess.Admin;

    /// <summary>
    /// The checks run in order, so an experimental premium optimizer needs both the flag turned on
    /// and Pro access.
    /// </summary>
    public bool CanUse(IOptimization optimizer, AuthTokens? tokens, FeatureFlags flags)
    {
        if (optimizer.IsExperimental && !flags.ExperimentalOptimizersEnabled) return false;
        if (optimizer.IsPremium && !IsPro(tokens)) return false;
        return true;
    }
}

public interface IEntitlementService
{
    bool IsPro(AuthTokens? tokens);
    bool IsAdmin(AuthTokens? tokens);
    CrosshairAccess Access(AuthTokens? tokens);
    bool CanUsePremiumCrosshair(AuthTokens? tokens);
    bool CanUse(IOptimization optimizer, AuthTokens? tokens, FeatureFlags flags);
}

public enum CrosshairAccess
{
    Free,
    Premium,
    Admin
}

/// <summary>Switches the server hands out; everything is off until the server turns it on.</summary>
public sealed class FeatureFlags
{
    public bool ExperimentalOptimizersEnabled { get; set; }
}
