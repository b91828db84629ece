/*
 * Declares the immutable records for the authentication exchanges: token results, registration and
 * verification replies, and the email-verification request bodies. The records whose properties
 * carry JsonPropertyName attributes serialize under those exact names whatever the serializer's
 * naming policy is. The other records follow the serializer's default naming.
 */
using System.Text.Json.Serialization;

namespace brivolin.Optimizer.Application;

/// <summary>
/// Alongside the token pair and access expiry, it carries the role, the pro flag, the user id, the
/// verification state and the display name.
/// </summary>
public sealed record AuthResponse(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpires,
    string Role,
    string Email,
    bool IsPro,
    Guid UserId,
    bool EmailVerified,
    string DisplayName);

public sealed record RegisterResponse(
    [property: JsonPropertyName("verificationRequired")] bool VerificationRequired,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("delivered")] bool Delivered,
    [property: JsonPropertyName("retryAfter")] int RetryAfter,
    [property: JsonPropertyName("message")] string Message);

public sealed record VerifyEmailRequest(string Email, string Code);

public sealed record ResendVerifyRequest(string Email);

/// <summary>
/// It mirrors RegisterResponse without the email, with Accepted in place of VerificationRequired.
/// </summary>
public sealed record VerifyIssueResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("delivered")] bool Delivered,
    [property: JsonPropertyName("retryAfter")] int RetryAfter,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// Reply of api/auth/refresh; only the tokens and their expiry are copied into the session.
/// </summary>
public sealed record RefreshResponse(string AccessToken, string RefreshToken, DateTimeOffset AccessExpires);
