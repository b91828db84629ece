// Part of the replacement of the product's HTTP API (stubs/BrivolinApi, runs and tests on this machine only):
// account, sign-in stand-in, billing stand-in (unpaid), crosshair library and donation routes.
namespace BrivolinApi;

public sealed record RegisterBody(string? Email, string? Password, string? DisplayName);
public sealed record LoginBody(string? Email, string? Password, bool RememberMe);
public sealed record CodeBody(string? Code, bool RememberMe);
public sealed record AdminLoginBody(string? Username, string? Password);
public sealed record RefreshBody(string? RefreshToken);
public sealed record EmailBody(string? Email);
public sealed record ResetBody(string? Email, string? Token, string? NewPassword);
public sealed record VerifyBody(string? Email, string? Code);
public sealed record ChangeEmailBody(string? Email, string? Password, string? NewEmail);
public sealed record ChangePasswordBody(string? CurrentPassword, string? NewPassword, string? ConfirmNewPassword);
public sealed record OfferIdBody(Guid OfferId);
public sealed record DonationBody(decimal Amount, string? Currency, bool ShowName);

public static partial class BrivolinStub
{
    private static void MapAuth(WebApplication app, Db db)
    {
        foreach (var provider in new[] { "google", "discord" })
        {
            app.MapGet($"api/auth/{provider}/status", () => new { configured = true, secretConfigured = true, clientId = $"brivolin-stub-{provider}-client" });
            // Sign-in stand-in: any code stands for this provider's one identity, the account that linked it
            // (or a new account for it).
            app.MapPost($"api/auth/{provider}/code", (CodeBody b) =>
            {
                if (string.IsNullOrWhiteSpace(b.Code)) return Err(400, "invalid_grant: no sign-in code.");
                var u = db.Users.FirstOrDefault(x => x.Identities.Contains(provider));
                if (u is null)
                {
                    u = new UserRec { Email = $"{provider}-user@{provider}.local", DisplayName = $"{provider} user", EmailVerified = true };
                    u.Identities.Add(provider);
                    db.Users.Add(u);
                    db.Log("Info", "Auth", u.Email, "user.registered", $"Account created through {provider}");
                }
                if (u.Status != "ACTIVE") return Err(403, "This account is suspended.");
                db.Log("Info", "Auth", u.Email, "auth.login", $"Signed in with {provider}");
                return Results.Ok(db.AuthReply(u, db.NewSession(u, b.RememberMe)));
            });
        }

        app.MapPost("api/auth/register", (RegisterBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Email) || !b.Email.Contains('@')) return Err(400, "Enter a valid e-mail address.");
            if (Db.PasswordProblem(b.Password) is { } problem) return Err(400, problem);
            if (db.ByEmail(b.Email) is not null) return Err(409, "An account with this e-mail already exists.");
            var u = new UserRec { Email = b.Email.Trim(), DisplayName = string.IsNullOrWhiteSpace(b.DisplayName) ? b.Email.Split('@')[0] : b.DisplayName.Trim() };
            Db.SetPassword(u, b.Password!);
            db.Users.Add(u);
            IssueVerify(db, u);
            db.Log("Info", "Auth", u.Email, "user.registered", "Account registered");
            return Results.Ok(new { verificationRequired = true, email = u.Email, delivered = false, retryAfter = 60, message = "Enter the verification code sent to your e-mail." });
        });

        app.MapPost("api/auth/login", (LoginBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Email)) return Err(400, "Enter your e-mail address.");
            if (string.IsNullOrEmpty(b.Password)) return Err(400, "Enter your password.");
            var u = db.ByEmail(b.Email);
            if (u is null || !Db.CheckPassword(u, b.Password))
            {
                if (u is not null) u.FailedLogins++;
                db.Log("Warning", "Auth", b.Email.Trim(), "auth.failed", "Wrong e-mail or password");
                return Err(401, "Wrong e-mail or password.");
            }
            if (u.Status != "ACTIVE") return Err(403, "This account is suspended.");
            if (!u.EmailVerified) return Err(403, "Verify your e-mail address first. A new code can be requested.");
            db.Log("Info", "Auth", u.Email, "auth.login", "Signed in");
            return Results.Ok(db.AuthReply(u, db.NewSession(u, b.RememberMe)));
        });

        app.MapPost("api/auth/admin-login", (AdminLoginBody b) =>
        {
            var u = db.ByEmail(b.Username);
            if (u is null || !Db.CheckPassword(u, b.Password))
            {
                db.Log("Warning", "Security", b.Username ?? "", "admin.login.failed", "Wrong admin sign-in");
                return Err(401, "Wrong username or password.");
            }
            if (!Db.IsAdmin(u)) return Err(403, "This account has no admin access.");
            if (u.Status != "ACTIVE") return Err(403, "This account is suspended.");
            db.Log("Info", "Security", u.Email, "admin.login", "Admin signed in");
            return Results.Ok(db.AuthReply(u, db.NewSession(u, false)));
        });

        app.MapPost("api/auth/refresh", (RefreshBody b) =>
        {
            // Rotation: each refresh token works once; the session gets a new pair.
            var s = db.Sessions.FirstOrDefault(x => x.Refresh == b.RefreshToken);
            var u = s is null ? null : db.Users.FirstOrDefault(x => x.Id == s.UserId);
            if (s is null || u is null || s.Revoked || s.ExpiresAt <= DateTimeOffset.UtcNow || u.Status != "ACTIVE")
                return Err(401, "The session expired. Please sign in again.");
            s.Access = Db.Token(); s.Refresh = Db.Token(); s.AccessExpires = DateTimeOffset.UtcNow + db.AccessLife;
            return Results.Ok(new { accessToken = s.Access, refreshToken = s.Refresh, accessExpires = s.AccessExpires });
        });

        app.MapPost("api/auth/logout", (RefreshBody b) =>
        {
            if (db.Sessions.FirstOrDefault(x => x.Refresh == b.RefreshToken) is { } s) s.Revoked = true;
            return Results.Ok(new { });
        });

        app.MapPost("api/auth/forgot-password", (EmailBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Email)) return Err(400, "Enter your e-mail address.");
            if (db.ByEmail(b.Email) is { } u)
            {
                u.ResetCode = Db.Code(); u.ResetIssued = DateTimeOffset.UtcNow;
                db.SendMail("reset-password", u, u.ResetCode);
            }
            return Results.Ok(new { message = "If an account exists for this e-mail, a reset code was sent." });
        });

        app.MapPost("api/auth/reset-password", (ResetBody b) =>
        {
            var u = db.ByEmail(b.Email);
            if (u?.ResetCode is null || u.ResetCode != b.Token?.Trim() || u.ResetIssued < DateTimeOffset.UtcNow.AddMinutes(-30))
                return Err(400, "The reset code is wrong or expired.");
            if (Db.PasswordProblem(b.NewPassword) is { } problem) return Err(400, problem);
            Db.SetPassword(u, b.NewPassword!);
            u.ResetCode = null; u.ForcePasswordReset = false;
            db.RevokeSessions(u.Id);
            db.Log("Info", "Security", u.Email, "password.reset", "Password reset with a code");
            return Results.Ok(new { message = "Your password was changed. Sign in with the new password." });
        });

        app.MapPost("api/auth/verify-email", (VerifyBody b) =>
        {
            var u = db.ByEmail(b.Email);
            if (u?.VerifyCode is null || u.VerifyCode != b.Code?.Trim() || u.VerifyIssued < DateTimeOffset.UtcNow.AddMinutes(-15))
                return Err(400, "The verification code is wrong or expired.");
            u.EmailVerified = true; u.VerifyCode = null;
            db.Log("Info", "Auth", u.Email, "email.verified", "E-mail verified");
            return Results.Ok(db.AuthReply(u, db.NewSession(u, false)));
        });

        app.MapPost("api/auth/resend-verify", (EmailBody b) =>
        {
            var u = db.ByEmail(b.Email);
            if (u is null || u.EmailVerified)
                return Results.Ok(new { accepted = false, delivered = false, retryAfter = 0, message = "There is nothing to verify for this e-mail." });
            var wait = (int)Math.Ceiling((u.VerifyIssued.AddSeconds(60) - DateTimeOffset.UtcNow).TotalSeconds);
            if (wait > 0) return Results.Ok(new { accepted = false, delivered = false, retryAfter = wait, message = $"Please wait {wait} s before asking for a new code." });
            IssueVerify(db, u);
            return Results.Ok(new { accepted = true, delivered = false, retryAfter = 60, message = "A new verification code was sent." });
        });

        app.MapPost("api/auth/change-email", (ChangeEmailBody b) =>
        {
            var u = db.ByEmail(b.Email);
            if (u is null || !Db.CheckPassword(u, b.Password)) return Err(401, "Wrong e-mail or password.");
            if (string.IsNullOrWhiteSpace(b.NewEmail) || !b.NewEmail.Contains('@')) return Err(400, "Enter a valid new e-mail address.");
            if (db.ByEmail(b.NewEmail) is not null) return Err(409, "An account with this e-mail already exists.");
            var old = u.Email;
            u.Email = b.NewEmail.Trim(); u.EmailVerified = false;
            db.RevokeSessions(u.Id);
            IssueVerify(db, u);
            db.Log("Info", "Security", u.Email, "email.changed", $"E-mail changed from {old}");
            return Results.Ok(new { message = "Your e-mail was changed. Verify the new address to sign in." });
        });
    }

    internal static void IssueVerify(Db db, UserRec u)
    {
        u.VerifyCode = Db.Code(); u.VerifyIssued = DateTimeOffset.UtcNow;
        db.SendMail("verify-email", u, u.VerifyCode);
    }

    internal static object Subscription(UserRec u) => new
    {
        role = u.Role, isPro = Db.IsPro(u), plan = Db.PlanOf(u),
        status = u.Sub?.Status ?? "none", provider = u.Sub?.Provider ?? "none",
        grantSource = u.Sub?.GrantSource ?? "none", paymentBrand = u.Sub?.Provider == "PayPal" ? "PayPal" : "",
        expiresAt = u.Sub?.ExpiresAt, autoRenew = u.Sub?.AutoRenew ?? false, lastEvent = u.Sub?.LastEvent ?? "",
    };

    private static void MapAccount(RouteGroupBuilder g, Db db)
    {
        g.MapGet("api/users/me", (HttpContext c) =>
        {
            var u = Me(c);
            return new { id = u.Id, email = u.Email, displayName = u.DisplayName, role = u.Role, isPro = Db.IsPro(u), emailVerified = u.EmailVerified };
        });

        g.MapGet("api/account", (HttpContext c) =>
        {
            var u = Me(c);
            return new
            {
                id = u.Id, email = u.Email, displayName = u.DisplayName, accountStatus = u.Status, role = u.Role, emailVerified = u.EmailVerified,
                googleLinked = u.Identities.Contains("google"), discordLinked = u.Identities.Contains("discord"), passwordSet = u.Hash is not null,
                isPro = Db.IsPro(u), plan = Db.PlanOf(u),
                subscriptionStatus = Db.PremiumActive(u) ? u.Sub!.Status : "free", expiresAt = u.Sub?.ExpiresAt, autoRenew = u.Sub?.AutoRenew ?? false,
                grantSource = u.Sub?.GrantSource ?? "", paymentBrand = u.Sub?.Provider == "PayPal" ? "PayPal" : "",
                freeTweakIds = db.Catalog.Values.Where(t => (bool?)t["freeEligible"] == true).Select(t => (string)t["optimizerId"]!).Take(10),
                sessions = db.Sessions.Where(s => s.UserId == u.Id).Select(s => new { s.Id, s.CreatedAt, s.ExpiresAt, revoked = s.Revoked || s.ExpiresAt <= DateTimeOffset.UtcNow }),
            };
        });

        g.MapPost("api/account/password", (HttpContext c, ChangePasswordBody b) =>
        {
            var u = Me(c);
            if (!Db.CheckPassword(u, b.CurrentPassword)) return Err(400, "The current password is wrong.");
            if (Db.PasswordProblem(b.NewPassword) is { } problem) return Err(400, problem);
            Db.SetPassword(u, b.NewPassword!);
            u.ForcePasswordReset = false;
            var current = (Session)c.Items["session"]!;
            foreach (var s in db.Sessions.Where(s => s.UserId == u.Id && s != current)) s.Revoked = true;
            db.Log("Info", "Security", u.Email, "password.changed", "Password changed");
            return Results.Ok(new { message = "Your password was changed." });
        });

        g.MapPost("api/account/identities/{provider}/code", (HttpContext c, string provider, CodeBody b) =>
        {
            var u = Me(c);
            if (string.IsNullOrWhiteSpace(b.Code)) return Err(400, "invalid_grant: no sign-in code.");
            if (db.Users.Any(x => x != u && x.Identities.Contains(provider))) return Err(409, "This account is already linked to another account.");
            u.Identities.Add(provider);
            db.Log("Info", "Auth", u.Email, "identity.linked", $"{provider} linked");
            return Results.Ok(new { linked = true });
        });

        g.MapDelete("api/account/identities/{provider}", (HttpContext c, string provider) =>
        {
            var u = Me(c);
            if (!u.Identities.Remove(provider)) return Err(404, $"No {provider} account is linked.");
            db.Log("Info", "Auth", u.Email, "identity.unlinked", $"{provider} unlinked");
            return Results.Ok(new { linked = false });
        });

        g.MapGet("api/crosshairs/{id:guid}/asset", (HttpContext c, Guid id) =>
        {
            var x = db.Crosshairs.FirstOrDefault(x => x.Id == id && x.Enabled);
            if (x?.Image is null) return Err(404, "This crosshair has no image.");
            if (x.RequiresPremium && !x.IsFree && !Db.IsPro(Me(c))) return Err(403, "This crosshair needs Premium.");
            return Results.File(x.Image, "image/png");
        });

        // ----- billing stand-in: a checkout stays unpaid until the stub-only pay route is called -----

        g.MapGet("api/billing/subscription", (HttpContext c) => Subscription(Me(c)));

        g.MapPost("api/billing/subscribe", (HttpContext c, OfferIdBody b) =>
        {
            var u = Me(c);
            var offer = db.Offers.FirstOrDefault(o => o.Id == b.OfferId);
            if (offer is null || !offer.Available)
                return Err(400, "This offer is not available.");
            var plan = db.Plans.FirstOrDefault(p => p.Id == offer.PlanId);
            var o = new Order
            {
                Id = "ORDER-" + Db.Token()[..16], UserId = u.Id, Plan = plan?.Name ?? offer.Name, Amount = offer.Price, Currency = offer.Currency,
                Months = plan is { BillingInterval: "YEAR" } ? 12 * plan.IntervalCount : Math.Max(1, plan?.IntervalCount ?? 1),
            };
            db.Orders[o.Id] = o;
            db.Log("Info", "Billing", u.Email, "checkout.created", $"Checkout {o.Id} for {o.Plan}", o.Amount.ToString());
            return Results.Ok(new
            {
                approvalUrl = $"{c.Request.Scheme}://{c.Request.Host}/stub/checkout/{o.Id}", payPalOrderId = o.Id,
                amount = o.Amount, currency = o.Currency, plan = o.Plan, status = "PAYPAL_CHECKOUT", paymentMethod = "PayPal",
            });
        });

        g.MapGet("api/billing/checkout/{orderId}", (HttpContext c, string orderId) =>
        {
            var u = Me(c);
            if (!db.Orders.TryGetValue(orderId, out var o) || o.UserId != u.Id) return Err(404, "Unknown checkout.");
            db.Apply(o);
            return Results.Ok(new
            {
                status = !o.Paid ? "PAYPAL_CHECKOUT" : o.Kind == "donation" ? "PAYMENT_CONFIRMED" : "PREMIUM_ACTIVE",
                payPalOrderId = o.Id, amount = o.Amount, currency = o.Currency, plan = o.Plan, verified = o.Paid, premiumActive = o.Applied,
                created = o.Created, verifiedAt = o.VerifiedAt, paymentMethod = "PayPal", transactionId = o.TransactionId,
            });
        });

        g.MapPost("api/billing/sync", (HttpContext c) =>
        {
            var u = Me(c);
            foreach (var o in db.Orders.Values.Where(o => o.UserId == u.Id).ToList()) db.Apply(o);
            if (u.Sub is { Status: "active" or "cancelled" } s && s.ExpiresAt <= DateTimeOffset.UtcNow) s.Status = "expired";
            return Results.Ok(Subscription(u));
        });

        g.MapPost("api/billing/cancel", (HttpContext c) =>
        {
            var u = Me(c);
            if (!Db.PremiumActive(u) || u.Sub!.Status != "active") return Err(400, "There is no active subscription to cancel.");
            u.Sub.Status = "cancelled"; u.Sub.AutoRenew = false; u.Sub.LastEvent = "CANCELLED";
            u.History.Add(new { at = DateTimeOffset.UtcNow, @event = "cancelled", plan = u.Sub.Plan, status = "cancelled", detail = "by user" });
            db.Log("Info", "Billing", u.Email, "subscription.cancelled", $"Cancelled; Premium stays until {u.Sub.ExpiresAt:yyyy-MM-dd}");
            return Results.Ok(Subscription(u));
        });

        g.MapPost("api/donations/checkout", (HttpContext c, DonationBody b) =>
        {
            if (b.Amount <= 0 || b.Amount > 10_000) return Err(400, "Choose an amount between 0.01 and 10000.");
            var u = Me(c);
            var o = new Order
            {
                Id = "DON-" + Db.Token()[..16], Kind = "donation", UserId = u.Id, Amount = Math.Round(b.Amount, 2), Currency = "USD",
                DisplayName = b.ShowName && u.DisplayName.Length > 0 ? u.DisplayName : "Anonymous",
            };
            db.Orders[o.Id] = o;
            return Results.Ok(new { approvalUrl = $"{c.Request.Scheme}://{c.Request.Host}/stub/checkout/{o.Id}", orderId = o.Id });
        });
    }
}
