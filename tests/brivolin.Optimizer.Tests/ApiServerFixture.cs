using BrivolinApi;
using brivolin.Optimizer.Application;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace brivolin.Optimizer.Tests;

/// <summary>The client pieces as the app joins them: one shared BrivolinApiClient over one TokenStore (remember-me off).</summary>
public sealed class ClientApp
{
    public TokenStore Store { get; } = new();
    public BrivolinApiClient Api { get; }
    public AuthService Auth { get; }
    public BillingClient Billing { get; }

    public ClientApp(string baseUrl)
    {
        Store.SetPersist(false);
        Api = new BrivolinApiClient(new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = new ApiOptions().Timeout }, Store);
        Auth = new AuthService(Api, Store);
        Billing = new BillingClient(Api);
    }
}

/// <summary>Starts the replacement API server (stubs/BrivolinApi) in-process on a free loopback port.</summary>
public sealed class ApiServerFixture : IAsyncLifetime
{
    public const string AdminUser = "admin@brivolin.test";
    public string AdminPassword { get; } = "Admin-" + Guid.NewGuid().ToString("N");
    public string BaseUrl { get; private set; } = "";
    public HttpClient Raw { get; private set; } = new();
    public ClientApp Admin { get; private set; } = null!;
    private WebApplication? _server;

    public async Task InitializeAsync()
    {
        _server = BrivolinStub.Create(["--urls", "http://127.0.0.1:0", $"--Admin:Username={AdminUser}", $"--Admin:Password={AdminPassword}",
            "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
        BaseUrl = _server.Urls.First().TrimEnd('/') + "/";
        Raw = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        Admin = new ClientApp(BaseUrl);
        var signIn = await Admin.Auth.AdminLoginAsync(AdminUser, AdminPassword, CancellationToken.None);
        Assert.True(signIn.Succeeded, signIn.Message);
    }

    public async Task DisposeAsync()
    {
        Raw.Dispose();
        if (_server is not null) await _server.DisposeAsync();
    }

    /// <summary>The last code the server "mailed" to this address, read through the admin mail call.</summary>
    public async Task<string> LatestCodeAsync(string email)
    {
        var mail = await Admin.Billing.LatestGmailCodeAsync(CancellationToken.None);
        Assert.True(mail.Succeeded && mail.Value!.Found, mail.Message);
        Assert.Equal(email, mail.Value.To);
        return mail.Value.Code;
    }

    /// <summary>A registered, verified and signed-in user.</summary>
    public async Task<(ClientApp App, string Email, string Password)> NewUserAsync(string name = "Tester")
    {
        var app = new ClientApp(BaseUrl);
        var email = $"u{Guid.NewGuid():N}@test.local";
        const string password = "Secret-12345";
        var registered = await app.Auth.RegisterAsync(new RegisterRequest(email, password, name), CancellationToken.None);
        Assert.True(registered.Succeeded, registered.Message);
        var verified = await app.Auth.VerifyEmailAsync(email, await LatestCodeAsync(email), CancellationToken.None);
        Assert.True(verified.Succeeded, verified.Message);
        return (app, email, password);
    }

    /// <summary>Stub-only call a test makes in place of the payment provider: marks a checkout paid.</summary>
    public async Task PayAsync(string orderId) =>
        (await Raw.PostAsync($"stub/checkout/{Uri.EscapeDataString(orderId)}/pay", null)).EnsureSuccessStatusCode();
}
