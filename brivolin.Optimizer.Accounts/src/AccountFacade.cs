using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.Accounts;

/// <summary>
/// Module facade so the host/UI can reference one entry point for authentication.
/// </summary>
public sealed class AccountFacade
{
    private readonly AuthService _auth;

    public AccountFacade(AuthService auth) => _auth = auth;

    /// <summary>
    /// Returns the instance passed to the constructor, which is never reassigned afterwards.
    /// </summary>
    public AuthService Auth => _auth;
}
