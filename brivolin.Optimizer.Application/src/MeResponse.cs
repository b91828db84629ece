namespace brivolin.Optimizer.Application;

/// <summary>
/// GET /api/users/me response shape.
/// </summary>
public sealed record MeResponse(
    Guid Id,
    string Email,
    string DisplayName,
    string Role,
    bool IsPro,
    bool EmailVerified);
