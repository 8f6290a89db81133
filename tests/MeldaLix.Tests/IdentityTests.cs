/*
 * Runs the identity, token, MFA, profile, current-user, session-timeout, inactivity-sweep and
 * invite-link services against a fresh test host per test. Rows are seeded with `Add` and read
 * back with `Stored`, each in its own database scope, so assertions see only what was persisted.
 * `Request` builds a scope that looks like an HTTP request from a given user in a given tenant,
 * for services that read the signed-in user. Tests that need no user or tenant resolve services
 * from a plain scope.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Ardalis.Result;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Infrastructure.Data;
using MeldaLix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace MeldaLix.Tests;

public class IdentityTests
{
    /// <summary>A scope as a request of the given user sees it: their id as the NameIdentifier claim, their organization as tenant.</summary>
    private static IServiceScope Request(IServiceProvider services, Guid? userId, Guid? organizationId = null)
    {
        // The tenant comes from `TenantScope`; the signed-in user is set on the scope's
        // `HttpContext` below.
        var scope = services.TenantScope(organizationId);
        // With a user id, the principal carries the id as its NameIdentifier claim and an
        // authentication type, so it counts as authenticated. Without one, the identity has no
        // authentication type and is anonymous.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = userId is null
                ? new ClaimsPrincipal(new ClaimsIdentity())
                : new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.Value.ToString()) }, "Jwt")),
        };
        return scope;
    }

    /// <summary>
    /// Saves one row in its own scope and returns the same instance, so later code can use the ids
    /// it was given.
    /// </summary>
    private static async Task<T> Add<T>(IServiceProvider services, T row) where T : class
    {
        var (scope, db) = services.OpenDb();
        using (scope) { db.Add(row); await db.SaveChangesAsync(); }
        return row;
    }

    /// <summary>
    /// Reads the user without tracking, in a new scope, so the values are those in the database.
    /// `SingleAsync` throws if the user was never saved.
    /// </summary>
    private static async Task<User> Stored(IServiceProvider services, Guid id)
    {
        var (scope, db) = services.OpenDb();
        using (scope) return await db.Users.AsNoTracking().SingleAsync(u => u.Id == id);
    }

    /// <summary>
    /// The user name and email get random parts, so several users in one database do not collide;
    /// organization and role are optional.
    /// </summary>
    private static User NewUser(Guid? org = null, string? role = null) =>
        new() { Id = Guid.NewGuid(), UserName = "u" + Guid.NewGuid().ToString("N")[..6], Email = Guid.NewGuid().ToString("N")[..8] + "@x.example", OrganizationId = org, Role = role };

    // Job 1
    [Fact]
    public async Task Identity_creates_names_checks_role_and_policy_against_the_stored_user_and_deletes()
    {
        await using var app = TestHost.Create();
        // The policy is added to the host's authorization options before the identity service is
        // resolved, so `AuthorizeAsync` can find "AdminOnly".
        app.Services.GetRequiredService<IOptions<AuthorizationOptions>>().Value.AddPolicy("AdminOnly", p => p.RequireRole("Admin"));
        using var scope = app.Services.CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityService>();

        // The returned user id is a string; it is parsed back to a Guid to read the stored row.
        var (result, userId) = await identity.CreateUserAsync("ann@x.example", "S3cret!");
        Assert.NotNull(result);
        var stored = await Stored(app.Services, Guid.Parse(userId));
        Assert.Equal("ann@x.example", stored.Email);
        // The password must be stored as a BCrypt hash, not as given.
        Assert.NotEqual("S3cret!", stored.HashedPassword);
        Assert.True(BCrypt.Net.BCrypt.Verify("S3cret!", stored.HashedPassword));
        Assert.Equal("ann@x.example", await identity.GetUserNameAsync(userId));

        // Changes the role directly in the database, so the checks below show that the service
        // reads the stored role on each call.
        async Task SetRole(string? role)
        {
            var (s, db) = app.Services.OpenDb();
            using (s) { (await db.Users.SingleAsync(u => u.Id == stored.Id)).Role = role; await db.SaveChangesAsync(); }
        }
        await SetRole("Admin");
        // The stored role is "Admin" and the query is "admin", so the role match ignores case.
        Assert.True(await identity.IsInRoleAsync(userId, "admin"));
        Assert.True(await identity.AuthorizeAsync(userId, "AdminOnly"));
        await SetRole("Clerk");
        Assert.False(await identity.IsInRoleAsync(userId, "admin"));
        Assert.False(await identity.AuthorizeAsync(userId, "AdminOnly"));

        // After deletion the user name lookup finds nothing, and a second delete of the same id
        // still returns a result object instead of null.
        await identity.DeleteUserAsync(userId);
        Assert.Null(await identity.GetUserNameAsync(userId));
        Assert.NotNull(await identity.DeleteUserAsync(userId));
    }

    [Fact]
    public async Task Identity_treats_malformed_ids_and_users_outside_the_tenant_as_unknown()
    {
        await using var app = TestHost.Create();
        app.Services.GetRequiredService<IOptions<AuthorizationOptions>>().Value.AddPolicy("AdminOnly", p => p.RequireRole("Admin"));
        // An Admin user in another organization, used to show that the tenant filter hides users
        // of other tenants.
        var other = await Add(app.Services, NewUser(Guid.NewGuid(), "Admin"));
        // Anonymous request scoped to a third, unrelated organization.
        using var scope = Request(app.Services, null, organizationId: Guid.NewGuid());
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityService>();

        // A malformed id and an id outside the tenant must behave alike: no name, no role, no
        // policy, and a non-null result from delete.
        foreach (var id in new[] { "not-a-guid", other.Id.ToString() })
        {
            Assert.Null(await identity.GetUserNameAsync(id));
            Assert.False(await identity.IsInRoleAsync(id, "Admin"));
            Assert.False(await identity.AuthorizeAsync(id, "AdminOnly"));
            Assert.NotNull(await identity.DeleteUserAsync(id));
        }
        // The other tenant's user is still stored, so the delete above did not remove it.
        Assert.Equal(other.UserName, (await Stored(app.Services, other.Id)).UserName);
    }

    // Job 2
    [Fact]
    public async Task Access_token_carries_the_user_claims_and_the_configured_expiry_and_refresh_tokens_are_random()
    {
        // The signing secret must be long enough for an HMAC key; the test validates with the same
        // bytes.
        const string secret = "a-test-signing-secret-of-32-bytes-or-more!";
        await using var app = TestHost.Create(new Dictionary<string, string?>
        {
            ["JwtOptions:Secret"] = secret, ["JwtOptions:Issuer"] = "meldalix", ["JwtOptions:Audience"] = "meldalix-web", ["JwtOptions:Seconds"] = "900",
        });
        using var scope = app.Services.CreateScope();
        var tokens = scope.ServiceProvider.GetRequiredService<IJwtTokenService>();
        var user = NewUser(role: "Admin");

        var before = DateTime.UtcNow;
        // `MapInboundClaims = false` keeps the claim types as written in the token, so "email" and
        // "sub" can be looked up by their short names. Validation checks issuer, audience,
        // signature and lifetime.
        var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(tokens.GenerateAccessToken(user), new TokenValidationParameters
        {
            ValidIssuer = "meldalix", ValidAudience = "meldalix-web", IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secret)),
        }, out var validated);
        Assert.Equal(user.Id.ToString(), principal.FindFirstValue(ClaimTypes.NameIdentifier));
        Assert.Equal(user.Email, principal.FindFirstValue("email"));
        // The "sub" claim holds the user name, not the id, which travels as NameIdentifier.
        Assert.Equal(user.UserName, principal.FindFirstValue("sub"));
        Assert.Equal("Admin", principal.FindFirstValue(ClaimTypes.Role));
        // Expiry is the configured 900 seconds from issue, with one second of slack each side for
        // the time the call takes.
        Assert.InRange(validated.ValidTo, before.AddSeconds(899), DateTime.UtcNow.AddSeconds(901));

        // A user without a role gets a token with no role claim at all.
        var noRole = new JwtSecurityTokenHandler().ReadJwtToken(tokens.GenerateAccessToken(NewUser()));
        Assert.DoesNotContain(noRole.Claims, c => c.Type == ClaimTypes.Role);

        var refresh = tokens.GenerateRefreshToken();
        // A refresh token is 64 random bytes in Base64, and two calls give different values.
        Assert.Equal(64, Convert.FromBase64String(refresh).Length);
        Assert.NotEqual(refresh, tokens.GenerateRefreshToken());
    }

    // Job 3
    [Fact]
    public async Task Mfa_key_authenticator_enforcement_passkey_and_audit_log()
    {
        await using var app = TestHost.Create();
        var admin = await Add(app.Services, NewUser());
        var user = await Add(app.Services, NewUser());
        // The user is this organization's primary administrator; the setting below requires MFA
        // for all its users.
        var org = await Add(app.Services, new Organization { Id = Guid.NewGuid(), Name = "Acme", PrimaryAdministratorUserId = user.Id });
        await Add(app.Services, new OrganizationSetting { Id = Guid.NewGuid(), OrganizationId = org.Id, MfaRequiredForAllUsers = true });
        using var scope = app.Services.CreateScope();
        var mfa = scope.ServiceProvider.GetRequiredService<IAuthenticatorService>();
        var id = user.Id.ToString();

        // Adding an authenticator stores the key, enables two-factor and stamps the enrolment
        // time.
        Assert.True((await mfa.AddAuthenticatorAsync(new CreateMfaAuthTokenRequest(id, "JBFHX9CSUMMI2IFV"))).IsSuccess);
        var key = (await mfa.GetAuthenticatorKeyAsync(new ProfileUserIdRequest(id))).Value;
        Assert.Equal(("JBFHX9CSUMMI2IFV", true), (key.AuthenticatorKey, key.IsTwoFactorEnabled));
        Assert.NotNull((await Stored(app.Services, user.Id)).MfaEnrolledAt);
        Assert.True((await mfa.RemoveAuthenticatorAsync(new ProfileUserIdRequest(id))).IsSuccess);
        key = (await mfa.GetAuthenticatorKeyAsync(new ProfileUserIdRequest(id))).Value;
        // Removing the authenticator clears the key and turns two-factor off.
        Assert.Equal((null, false), (key.AuthenticatorKey, key.IsTwoFactorEnabled));

        // Admin enforcement records who turned it on and why, which shows up in the audit log
        // below.
        await mfa.SetAdminMfaEnforcementAsync(user.Id, true, admin.Id, "policy");
        Assert.True((await mfa.GetAuthenticatorKeyAsync(new ProfileUserIdRequest(id))).Value.IsAdmin2FaConfigured);
        await mfa.AddAuthenticatorAsync(new CreateMfaAuthTokenRequest(id, "KEY2"));
        // Turning enforcement off with no acting user clears the admin flag, two-factor and the
        // key together. It also turns off the all-users requirement of the organization this user
        // administers.
        await mfa.SetAdminMfaEnforcementAsync(user.Id, false, null, "lost phone");
        var stored = await Stored(app.Services, user.Id);
        Assert.Equal((false, false, null), (stored.IsAdmin2FaConfigured, stored.IsTwoFactorEnabled, stored.AuthenticatorKey));
        var (s, db) = app.Services.OpenDb();
        using (s) Assert.False((await db.OrganizationSettings.SingleAsync()).MfaRequiredForAllUsers);

        var before = DateTime.UtcNow;
        // The reset passkey is returned in plain text only once; the user row keeps a BCrypt hash
        // and the expiry.
        var passkey = (await mfa.GenerateResetPasskeyAsync(user.Id, admin.Id, "reset")).Value;
        stored = await Stored(app.Services, user.Id);
        Assert.Equal(16, passkey.Passkey.Length);
        Assert.True(BCrypt.Net.BCrypt.Verify(passkey.Passkey, stored.MfaResetPasskeyHash));
        Assert.Equal(passkey.ExpiresAt, stored.MfaResetPasskeyExpiresAt);
        // The expiry is 15 minutes after the call, bounded by times taken just before and after
        // it.
        Assert.InRange(passkey.ExpiresAt, before.AddMinutes(15), DateTime.UtcNow.AddMinutes(15));

        var log = (await mfa.GetMfaAuditLogsAsync(user.Id)).Value;
        // The log is newest first and has exactly three entries, so adding and removing an
        // authenticator write none.
        Assert.Equal(new[] { "PasskeyReset", "MfaDisabled", "MfaEnabled" }, log.Select(l => l.Action));
        Assert.Equal((admin.UserName, admin.Email, "reset"), (log[0].PerformedByUserName, log[0].PerformedByEmail, log[0].Reason));
        // An action with no acting user is shown as performed by "System" with an empty email.
        Assert.Equal(("System", ""), (log[1].PerformedByUserName, log[1].PerformedByEmail));
    }

    [Theory]
    [InlineData("not-a-guid")]
    [InlineData("5a0c4e3e-0000-0000-0000-000000000001")]
    public async Task Mfa_for_an_unknown_or_malformed_user_is_NotFound(string userId)
    {
        await using var app = TestHost.Create();
        using var scope = app.Services.CreateScope();
        var mfa = scope.ServiceProvider.GetRequiredService<IAuthenticatorService>();

        Assert.Equal(ResultStatus.NotFound, (await mfa.GetAuthenticatorKeyAsync(new ProfileUserIdRequest(userId))).Status);
        Assert.Equal(ResultStatus.NotFound, (await mfa.AddAuthenticatorAsync(new CreateMfaAuthTokenRequest(userId, "K"))).Status);
        Assert.Equal(ResultStatus.NotFound, (await mfa.RemoveAuthenticatorAsync(new ProfileUserIdRequest(userId))).Status);
        // Only the Guid-taking methods can be called with a well-formed id that no user has.
        if (Guid.TryParse(userId, out var guid))
        {
            Assert.Equal(ResultStatus.NotFound, (await mfa.SetAdminMfaEnforcementAsync(guid, true)).Status);
            Assert.Equal(ResultStatus.NotFound, (await mfa.GenerateResetPasskeyAsync(guid)).Status);
            // The audit log of an unknown user is an empty success, not NotFound.
            Assert.Empty((await mfa.GetMfaAuditLogsAsync(guid)).Value);
        }
    }

    // Job 4
    [Fact]
    public async Task Profile_reads_role_organization_and_permissions_and_updates_the_fields()
    {
        await using var app = TestHost.Create();
        var org = await Add(app.Services, new Organization { Id = Guid.NewGuid(), Name = "Acme" });
        var role = await Add(app.Services, new Role { Id = Guid.NewGuid(), Name = "Biller", Description = "Bills", OrganizationId = org.Id });
        var module = await Add(app.Services, new Module { Id = Guid.NewGuid(), Name = "AR Recovery Analysis" });
        // Only view and create are granted, so the profile's delete permission must come back
        // false.
        await Add(app.Services, new RolePermission { Id = Guid.NewGuid(), RoleId = role.Id, ModuleId = module.Id, CanView = true, CanCreate = true, VisibilityLevel = "Organization" });
        var u = NewUser(org.Id);
        u.RoleId = role.Id;
        var user = await Add(app.Services, u);
        using var scope = Request(app.Services, user.Id, org.Id);
        var profiles = scope.ServiceProvider.GetRequiredService<IProfileService>();

        // The profile joins the user's organization, role and that role's module permissions.
        var profile = (await profiles.GetProfileAsync(user.Id)).Value;
        Assert.Equal(("Acme", "Biller", "Bills"), (profile.OrganizationName, profile.Role!.Name, profile.Role.Description));
        var perm = Assert.Single(profile.Permissions);
        Assert.Equal(("AR Recovery Analysis", true, true, false, "Organization"), (perm.ModuleName, perm.CanView, perm.CanCreate, perm.CanDelete, perm.VisibilityLevel));

        // Name, email and phone are trimmed before saving, and the new password is stored hashed.
        Assert.True((await profiles.UpdateProfileAsync(user.Id, " Bob ", " bob@x.example ", "pics/bob.png", "N3w-pass", " 555-0100 ")).IsSuccess);
        var stored = await Stored(app.Services, user.Id);
        Assert.Equal(("Bob", "bob@x.example", "pics/bob.png", "555-0100"), (stored.UserName, stored.Email, stored.ProfilePictureUrl, stored.Phone));
        Assert.True(BCrypt.Net.BCrypt.Verify("N3w-pass", stored.HashedPassword));
        Assert.NotNull(stored.UpdatedAt);

        // Null name and email leave those fields unchanged, while a whitespace-only phone clears
        // the phone to null.
        await profiles.UpdateProfileAsync(user.Id, null, null, phone: "  ");
        stored = await Stored(app.Services, user.Id);
        Assert.Equal(("Bob", "bob@x.example", null), (stored.UserName, stored.Email, stored.Phone));
        Assert.Equal(ResultStatus.NotFound, (await profiles.GetProfileAsync(Guid.NewGuid())).Status);
    }

    [Theory]
    [InlineData(" ", null, ResultStatus.Invalid)]
    [InlineData(null, " ", ResultStatus.Invalid)]
    [InlineData(null, "taken@x.example", ResultStatus.Conflict)]
    [InlineData(null, null, ResultStatus.NotFound)]
    public async Task Profile_update_refuses_blank_names_taken_emails_and_unknown_users(string? userName, string? email, ResultStatus expected)
    {
        await using var app = TestHost.Create();
        var user = await Add(app.Services, NewUser());
        var taken = NewUser();
        taken.Email = "taken@x.example";
        await Add(app.Services, taken);
        using var scope = Request(app.Services, user.Id);
        var profiles = scope.ServiceProvider.GetRequiredService<IProfileService>();

        // Only the NotFound case uses an id no user has; the other cases fail validation or hit
        // the taken email on the real user.
        var result = await profiles.UpdateProfileAsync(expected == ResultStatus.NotFound ? Guid.NewGuid() : user.Id, userName, email);

        Assert.Equal(expected, result.Status);
        var stored = await Stored(app.Services, user.Id);
        // In every failing case the stored user must be left exactly as it was.
        Assert.Equal((user.UserName, user.Email), (stored.UserName, stored.Email));
    }

    // Job 5
    [Fact]
    public async Task Current_user_and_organization_come_from_the_signed_in_user_with_the_primary_administrator_fallback()
    {
        await using var app = TestHost.Create();
        var member = await Add(app.Services, NewUser(Guid.NewGuid()));
        var orgAdmin = await Add(app.Services, NewUser());
        // This user has no organization of their own but is the primary administrator of one.
        var adminOrg = await Add(app.Services, new Organization { Id = Guid.NewGuid(), Name = "Administered", PrimaryAdministratorUserId = orgAdmin.Id });

        // Each question runs in a fresh request scope, so no answer is cached between the cases.
        async Task<(CurrentUserContextDto? User, Guid? Parent, Guid? Org)> Ask(Guid? userId, Guid? tenant)
        {
            using var scope = Request(app.Services, userId, tenant);
            var sp = scope.ServiceProvider;
            return (await sp.GetRequiredService<ICurrentUserContextService>().GetCurrentUserAsync(),
                await sp.GetRequiredService<ICurrentUserContextService>().GetParentAsync(),
                await sp.GetRequiredService<ICurrentOrganizationIdProvider>().GetCurrentOrganizationIdAsync());
        }

        // A member's organization is both their parent and the current organization.
        Assert.Equal((new CurrentUserContextDto(member.Id, member.OrganizationId), member.OrganizationId, member.OrganizationId), await Ask(member.Id, member.OrganizationId));
        // For the administrator without an organization, the user context and parent carry no
        // organization. The current organization falls back to the one they administer.
        Assert.Equal((new CurrentUserContextDto(orgAdmin.Id, null), null, adminOrg.Id), await Ask(orgAdmin.Id, null));
        Assert.Equal((null, null, null), await Ask(null, null));
        // An id with no stored user gives no user context and no organization, the same as an
        // anonymous request.
        Assert.Equal((null, null, null), await Ask(Guid.NewGuid(), null));
    }

    // Job 6
    [Theory]
    [InlineData("org with setting", 45)]
    [InlineData("org without setting", 20)]
    [InlineData("no org", 20)]
    [InlineData("unknown user", 20)]
    public async Task Session_timeout_is_the_organization_setting_else_the_configured_default(string who, int expected)
    {
        // The configured default of 20 minutes applies whenever no organization setting is found.
        await using var app = TestHost.Create(new Dictionary<string, string?> { ["Session:DefaultInactivityTimeoutMinutes"] = "20" });
        var orgId = Guid.NewGuid();
        if (who == "org with setting")
            await Add(app.Services, new OrganizationSetting { Id = Guid.NewGuid(), OrganizationId = orgId, InactivityTimeoutMinutes = 45 });
        // Both "org" cases put the user in the organization; only the first case also has a
        // setting for it.
        var user = await Add(app.Services, NewUser(who.StartsWith("org") ? orgId : null));
        using var scope = Request(app.Services, user.Id, user.OrganizationId);

        // The unknown-user case asks about an id that was never saved, and still gets the default.
        var minutes = await scope.ServiceProvider.GetRequiredService<ISessionSettingsService>()
            .GetInactivityTimeoutMinutesAsync(who == "unknown user" ? Guid.NewGuid() : user.Id);

        Assert.Equal(expected, minutes);
    }

    // Job 7
    [Fact]
    public async Task Inactivity_sweep_on_start_removes_sessions_of_users_idle_past_their_organization_limit()
    {
        await using var app = TestHost.Create();
        var orgId = Guid.NewGuid();
        // The organization's limit is 10 minutes, so 20 idle minutes expire there while 5 do not.
        await Add(app.Services, new OrganizationSetting { Id = Guid.NewGuid(), OrganizationId = orgId, InactivityTimeoutMinutes = 10 });
        var now = DateTime.UtcNow;
        // (organization, minutes idle or -1 for never, expected to expire): the organization allows 10 minutes, the default 30
        var users = new (Guid? Org, int Idle, bool Expired)[] { (orgId, 20, true), (orgId, 5, false), (null, 40, true), (null, 20, false), (null, -1, false) }
            .Select(c => { var u = NewUser(c.Org); u.LastAccessAt = c.Idle < 0 ? null : now.AddMinutes(-c.Idle); return (User: u, c.Expired); }).ToList();
        // Each user gets two sessions, so the final check can tell whether all or none of a user's
        // sessions were removed.
        foreach (var (u, _) in users)
        {
            await Add(app.Services, u);
            await Add(app.Services, new UserSession { Id = Guid.NewGuid(), UserId = u.Id, OrganizationId = u.OrganizationId });
            await Add(app.Services, new UserSession { Id = Guid.NewGuid(), UserId = u.Id, OrganizationId = u.OrganizationId });
        }
        // The sweep is started by hand; the test host has not run hosted services on its own.
        var sweep = app.Services.GetServices<IHostedService>().OfType<InactivityTimeoutBackgroundService>().Single();

        await sweep.StartAsync(CancellationToken.None);
        var expired = users.Where(u => u.Expired).Select(u => u.User.Id).ToList();
        List<Guid> remaining = new();
        // Polls the database up to 100 times, 100 ms apart, until no session of an expired user
        // remains. If the sweep never finishes, the assertion below fails on the leftover ids.
        for (var i = 0; i < 100; i++)
        {
            var (scope, db) = app.Services.OpenDb();
            using (scope) remaining = await db.UserSessions.Select(s => s.UserId).ToListAsync();
            if (!remaining.Intersect(expired).Any()) break;
            await Task.Delay(100);
        }
        await sweep.StopAsync(CancellationToken.None);

        // The remaining sessions must be exactly the two of each user that is not expired;
        // sessions of unexpired users must not be removed.
        Assert.Equal(users.Where(u => !u.Expired).SelectMany(u => new[] { u.User.Id, u.User.Id }).OrderBy(x => x), remaining.OrderBy(x => x));
    }

    // Job 8
    [Theory]
    [InlineData("https://app.example/", "/auth/set-password", "48", "https://app.example/auth/set-password?token=a%2Bb%2Fc%3D", 48)]
    [InlineData(null, null, "0", "https://localhost/set-password?token=a%2Bb%2Fc%3D", 168)]
    public async Task Invite_link_and_validity_come_from_InviteSettings(string? baseUrl, string? path, string hours, string expectedLink, int expectedHours)
    {
        await using var app = TestHost.Create(new Dictionary<string, string?>
        {
            ["InviteSettings:FrontendBaseUrl"] = baseUrl, ["InviteSettings:SetPasswordPath"] = path, ["InviteSettings:TokenValidityHours"] = hours,
        });
        using var scope = app.Services.CreateScope();
        var invites = scope.ServiceProvider.GetRequiredService<IInviteLinkGenerator>();

        // The token is URL-escaped in the query string, so "+", "/" and "=" become percent codes.
        // With no base or path configured, a localhost base and a default path are used.
        Assert.Equal(expectedLink, invites.GetSetPasswordLink("a+b/c="));
        // A validity of 0 hours falls back to 168.
        Assert.Equal(expectedHours, invites.TokenValidityHours);
    }
}
