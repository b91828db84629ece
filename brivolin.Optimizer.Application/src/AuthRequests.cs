/*
 * Request payloads for account operations: registration, password login, Google sign-in by ID
 * token or by authorization code with verifier, token refresh, and password reset and change.
 * Google requests default RememberMe to true, password login to false.
 */
namespace brivolin.Optimizer.Application;

public sealed record RegisterRequest(string? Email, string Password, string DisplayName);

public sealed record LoginRequest(string? Email, string Password, bool RememberMe = false);

public sealed record GoogleLoginRequest(string IdToken, bool RememberMe = true);

public sealed record GoogleCodeRequest(string Code, string CodeVerifier, string RedirectUri, bool RememberMe = true);

public sealed record RefreshRequest(string RefreshToken);

public sealed record ForgotPasswordRequest(string? Email);

public sealed record ResetPasswordRequest(string? Email, string Token, string NewPassword);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
