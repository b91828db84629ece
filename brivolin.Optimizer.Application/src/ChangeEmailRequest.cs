namespace brivolin.Optimizer.Application;

/// <summary>
/// Carries the current password with both addresses, so the server can check the sign-in before
/// switching e-mails.
/// </summary>
public sealed record ChangeEmailRequest(string Email, string Password, string NewEmail);
