// Stand-in for the product's sign-in provider (an OpenID Connect provider) and the account
// endpoints the app calls once signed in. Discovery, an authorize endpoint that consents at once
// for the one configured user (StandInSettings), the token endpoint (authorization code with PKCE,
// refresh token) issuing RS256-signed id, access and refresh tokens, JWKS and userinfo; the user's
// workspaces and organisations come from the settings. The signing key is kept in the user's local
// application data, so tokens outlive a restart of the stand-in as they would a real server's.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace CloudApi;

public static class AuthEndpoints
{
    public static void MapAuth(this WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpContext c) =>
        {
            var issuer = SignInProvider.Issuer(c);
            return Results.Json(new
            {
                issuer,
                authorization_endpoint = issuer + "/authorize",
                token_endpoint = issuer + "/token",
                userinfo_endpoint = issuer + "/userinfo",
                jwks_uri = issuer + "/.well-known/jwks.json",
                response_types_supported = new[] { "code" },
                grant_types_supported = new[] { "authorization_code", "refresh_token" },
                subject_types_supported = new[] { "public" },
                id_token_signing_alg_values_supported = new[] { "RS256" },
                code_challenge_methods_supported = new[] { "S256" },
                scopes_supported = new[] { "openid", "profile", "email" },
            });
        });

        app.MapGet("/.well-known/jwks.json", (SignInProvider p) => Results.Json(p.Jwks()));

        // The configured user has consented already: the code goes straight back to the client.
        app.MapGet("/authorize", (HttpContext c, SignInProvider p) =>
        {
            var q = c.Request.Query;
            string redirect = q["redirect_uri"].ToString(), challenge = q["code_challenge"].ToString();
            if (redirect.Length == 0 || challenge.Length == 0 || q["response_type"] != "code")
                return Results.BadRequest(new { error = "invalid_request" });
            var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            p.Codes[code] = new(q["client_id"].ToString(), redirect, challenge, q["nonce"].ToString());
            return Results.Redirect(QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["code"] = code, ["state"] = q["state"] }));
        });

        app.MapPost("/token", async (HttpContext c, SignInProvider p, IOptions<StandInSettings> settings) =>
        {
            var form = await c.Request.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            string? nonce = null;
            if (form["grant_type"] == "authorization_code")
            {
                var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
                if (!p.Codes.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != clientId
                    || grant.RedirectUri != form["redirect_uri"] || grant.Challenge != Base64UrlEncoder.Encode(SHA256.HashData(verifier)))
                    return Results.BadRequest(new { error = "invalid_grant" });
                nonce = grant.Nonce;
            }
            else if (form["grant_type"] != "refresh_token" || p.Validate(form["refresh_token"].ToString(), SignInProvider.RefreshType, clientId) == null)
                return Results.BadRequest(new { error = "invalid_grant" });

            var user = settings.Value;
            var issuer = SignInProvider.Issuer(c);
            var claims = new Dictionary<string, object> { ["sub"] = user.UserId, ["email"] = user.UserEmail };
            if (user.ActiveOrganization != null) claims["o"] = JsonSerializer.SerializeToElement(new { id = user.ActiveOrganization });
            var accessToken = p.Sign(issuer, clientId, claims, TimeSpan.FromHours(1));
            if (!string.IsNullOrEmpty(nonce)) claims["nonce"] = nonce;
            return Results.Json(new
            {
                id_token = p.Sign(issuer, clientId, claims, TimeSpan.FromHours(1)),
                access_token = accessToken,
                refresh_token = p.Sign(issuer, clientId, new Dictionary<string, object> { ["sub"] = user.UserId }, TimeSpan.FromDays(30), SignInProvider.RefreshType),
                token_type = "Bearer",
                expires_in = 3600,
            });
        });

        app.MapGet("/userinfo", (HttpContext c, IOptions<StandInSettings> settings) =>
            c.UserId() is { } sub ? Results.Json(new { sub, email = settings.Value.UserEmail }) : Results.Unauthorized());

        // Every workspace is served by this stand-in: its base URL is the address the request reached.
        app.MapGet("/api/subdomains/me", (HttpContext c, IOptions<StandInSettings> settings) =>
            c.UserId() == null ? Results.Unauthorized() : Results.Json(new
            {
                subdomains = settings.Value.Workspaces.Select(slug => new
                {
                    slug,
                    displayName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(slug),
                    baseUrl = SignInProvider.Issuer(c),
                    role = "admin",
                }),
            }));

        app.MapGet("/api/auth/organizations", (HttpContext c, IOptions<StandInSettings> settings) =>
            c.UserId() == null ? Results.Unauthorized() : Results.Json(new { organizations = settings.Value.Organizations }));
    }
}

/// <summary>The provider's signing key, the codes it has handed out, and the tokens it signs and checks.</summary>
public class SignInProvider
{
    public const string RefreshType = "rt+jwt";

    private readonly RsaSecurityKey _key;

    public ConcurrentDictionary<string, CodeGrant> Codes { get; } = new();

    public SignInProvider()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudApi", "signing-key.pem");
        var rsa = RSA.Create(2048);
        if (File.Exists(path)) rsa.ImportFromPem(File.ReadAllText(path));
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", rsa.ExportRSAPrivateKeyPem());
            File.Move(path + ".tmp", path, overwrite: true);
        }
        _key = new RsaSecurityKey(rsa);
        _key.KeyId = Base64UrlEncoder.Encode(_key.ComputeJwkThumbprint());
    }

    /// <summary>The issuer is this stand-in at the address the request reached.</summary>
    public static string Issuer(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    public string Sign(string issuer, string audience, Dictionary<string, object> claims, TimeSpan lifetime, string type = "JWT") =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Claims = claims,
            Expires = DateTime.UtcNow + lifetime,
            TokenType = type,
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256),
        });

    /// <summary>The subject of a token this provider signed, of the given type, unexpired (and for the audience, if given); else null.</summary>
    public string? Validate(string token, string type, string? audience = null)
    {
        var result = new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = _key,
            ValidateIssuer = false,
            ValidateAudience = audience != null,
            ValidAudience = audience,
            ValidTypes = new[] { type },
        }).GetAwaiter().GetResult();
        return result.IsValid ? ((JsonWebToken)result.SecurityToken).Subject : null;
    }

    public object Jwks()
    {
        var p = _key.Rsa.ExportParameters(false);
        return new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = _key.KeyId, n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } };
    }
}

public record CodeGrant(string ClientId, string RedirectUri, string Challenge, string Nonce);
