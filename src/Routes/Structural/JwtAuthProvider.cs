/*
 * Validates incoming bearer JWTs, issues HS256 tokens for client-credentials callers, and matches
 * OAuth client id and secret pairs against a JSON array held in configuration. ValidateToken
 * collects signing keys from the shared secret and, optionally, from a JWKS or discovery URL read
 * through a cached ConfigurationManager, then flattens the validated claims into a JObject. The
 * manager and its URL are static fields shared by every caller, and they are replaced when a
 * different URL is passed. Logging and key retrieval are awaited synchronously, so callers block.
 */
using TalroTix.Station;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.Structural;

/// <summary>
/// Shared JWT/OAuth validation provider for REST API.
/// Supports HS256 (shared secret) and RS256/ES256 (JWKS endpoint).
/// </summary>
public static class JwtAuthProvider
{
    /// <summary>
    /// Kept across calls so the manager can serve keys from its cache instead of fetching them for
    /// every token; null until the first JWKS lookup.
    /// </summary>
    private static ConfigurationManager<OpenIdConnectConfiguration> _jwksManager = null;
    /// <summary>
    /// URL the cached manager was built for; a different URL causes a new manager to be built.
    /// </summary>
    private static string _jwksUrl;

    /// <summary>
    /// Validate a JWT bearer token. Returns the decoded claims on success.
    /// </summary>
    public static JwtValidationResult ValidateToken(string token, RestApiConfig config)
    {
        var handler = new JwtSecurityTokenHandler();

        if (!handler.CanReadToken(token))
            return new JwtValidationResult { Error = "Malformed JWT" };

        // Issuer and audience are checked only when the config supplies them. The 30-second skew
        // means a token whose exp has just passed is still accepted for 30 more seconds.
        var validationParameters = new TokenValidationParameters
        {
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(30),
            ValidateIssuer = !string.IsNullOrEmpty(config.JwtIssuer),
            ValidIssuer = config.JwtIssuer,
            ValidateAudience = !string.IsNullOrEmpty(config.JwtAudience),
            ValidAudience = config.JwtAudience
        };

        // Resolve signing keys: shared secret (HS256) or JWKS (RS256/ES256)
        List<SecurityKey> signingKeys = new();

        // The key is the UTF-8 bytes of the configured secret, which is how IssueToken derives it,
        // so tokens issued here validate here.
        if (!string.IsNullOrEmpty(config.JwtSecret))
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(config.JwtSecret);
            signingKeys.Add(new SymmetricSecurityKey(keyBytes));
        }

        if (!string.IsNullOrEmpty(config.JwksUrl))
        {
            // A failed JWKS fetch is logged and swallowed, so a configured secret can still
            // validate HS256 tokens.
            try
            {
                var jwksKeys = GetJwksKeys(config.JwksUrl);
                if (jwksKeys != null)
                    signingKeys.AddRange(jwksKeys);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "JwtAuthProvider", "ValidateToken",
                    $"Failed to fetch JWKS keys from {config.JwksUrl}: {ex.Message}").Wait();
            }
        }

        // Reached when neither source gives a key, including a failed JWKS fetch with no secret
        // set.
        if (signingKeys.Count == 0)
            return new JwtValidationResult { Error = "No signing keys configured (set JWT_SECRET or JWKS_URL)" };

        // Both kinds of key go into one list, and the handler accepts a signature that verifies
        // against any of them.
        validationParameters.IssuerSigningKeys = signingKeys;

        try
        {
            var principal = handler.ValidateToken(token, validationParameters, out var validatedToken);
            var claimsJson = new JObject();

            foreach (var claim in principal.Claims)
            {
                // Repeated claim types are merged. For example, two "scope" claims, "read" and
                // "write", become ["read","write"], and a third value is appended to that array.
                if (claimsJson.ContainsKey(claim.Type))
                {
                    // Multiple values: promote to array
                    var existing = claimsJson[claim.Type];
                    if (existing is JArray arr)
                        arr.Add(claim.Value);
                    else
                        claimsJson[claim.Type] = new JArray(existing.ToString(), claim.Value);
                }
                else
                {
                    claimsJson[claim.Type] = claim.Value;
                }
            }

            return new JwtValidationResult { Valid = true, Claims = claimsJson };
        }
        catch (SecurityTokenExpiredException)
        {
            return new JwtValidationResult { Error = "Token expired" };
        }
        catch (SecurityTokenInvalidIssuerException)
        {
            return new JwtValidationResult { Error = "Invalid issuer" };
        }
        catch (SecurityTokenInvalidAudienceException)
        {
            return new JwtValidationResult { Error = "Invalid audience" };
        }
        catch (SecurityTokenInvalidSignatureException)
        {
            return new JwtValidationResult { Error = "Invalid signature" };
        }
        catch (Exception ex)
        {
            // Validation failures that have no dedicated catch above end up here, carrying the
            // library's message.
            return new JwtValidationResult { Error = $"Token validation failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Issue a JWT from an OAuth client_credentials grant.
    /// Requires JWT_SECRET to be configured (HS256 signing).
    /// </summary>
    public static string IssueToken(string clientId, string[] scopes, RestApiConfig config)
    {
        // Only HS256 issuing is supported, so without a secret this throws rather than returning
        // null.
        if (string.IsNullOrEmpty(config.JwtSecret))
            throw new InvalidOperationException("JWT_SECRET is required to issue tokens");

        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config.JwtSecret));
        var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
        var now = DateTime.UtcNow;

        // iat holds Unix seconds as a string typed Integer64. For example, 1000 seconds after the
        // epoch is written as "1000".
        var claims = new List<Claim>
        {
            new("sub", clientId),
            new("jti", Guid.NewGuid().ToString("N")),
            new("iat", ((DateTimeOffset)now).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };

        // Each scope becomes its own "scope" claim, and ValidateToken folds these back into an
        // array.
        foreach (var scope in scopes)
            claims.Add(new Claim("scope", scope));

        // A JwtExpiry of 3600 gives a token valid for one hour. The issuer falls back to a fixed
        // name when none is configured, but ValidateToken checks the issuer only when JwtIssuer is
        // set.
        var descriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Expires = now.AddSeconds(config.JwtExpiry),
            Issuer = config.JwtIssuer ?? "calrorel",
            Audience = config.JwtAudience,
            SigningCredentials = credentials
        };

        var handler = new JwtSecurityTokenHandler();
        var token = handler.CreateToken(descriptor);
        return handler.WriteToken(token);
    }

    /// <summary>
    /// Look up an OAuth client by client_id and client_secret
    /// </summary>
    public static JObject FindOAuthClient(string clientId, string clientSecret, RestApiConfig config)
    {
        // Returns null, the same result as a failed match, so callers cannot tell missing
        // configuration from bad credentials.
        if (string.IsNullOrEmpty(config.OAuthClients))
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "JwtAuthProvider", "FindOAuthClient",
                "OAUTH_CLIENTS is null or empty").Wait();
            return null;
        }

        try
        {
            // ASP.NET Core may wrap the configuration value in JSON quotes
            // If the string is wrapped in quotes, parse it as JSON string first
            string jsonToParse = config.OAuthClients;

            // A quoted value such as "\"[...]\"" is unwrapped to its inner JSON text. If
            // unwrapping fails, the original text goes on to JArray.Parse.
            if (jsonToParse.StartsWith("\"") && jsonToParse.EndsWith("\""))
            {
                // Try to deserialize as a JSON string to remove outer quotes
                try
                {
                    jsonToParse = JsonConvert.DeserializeObject<string>(jsonToParse);
                }
                catch
                {
                    // If deserialization fails, use the value as-is
                }
            }

            var clients = JArray.Parse(jsonToParse);
            // Returns the first object whose client_id and client_secret both equal the arguments
            // under ordinal comparison. Array items that are not objects are skipped.
            return clients.OfType<JObject>().FirstOrDefault(c =>
                c.Value<string>("client_id") == clientId &&
                c.Value<string>("client_secret") == clientSecret);
        }
        catch (Exception ex)
        {
            // Malformed JSON also produces null rather than an exception.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "JwtAuthProvider", "FindOAuthClient",
                 $"Failed to parse OAUTH_CLIENTS: {ex.Message}").Wait();
            return null;
        }
    }

    private static IEnumerable<SecurityKey> GetJwksKeys(string jwksUrl)
    {
        // The manager is rebuilt only when the URL changes. Otherwise the existing one is reused,
        // along with whatever it has cached.
        if (_jwksManager == null || _jwksUrl != jwksUrl)
        {
            _jwksUrl = jwksUrl;
            _jwksManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                jwksUrl,
                new JwksOrDiscoveryRetriever(),
                new HttpDocumentRetriever());
        }

        // Blocks the calling thread until the manager returns its configuration, and an error in
        // the fetch propagates to ValidateToken's catch.
        var config = _jwksManager.GetConfigurationAsync(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        return config.SigningKeys;
    }

    /// <summary>
    /// Reads either a plain JWKS document or an OpenID Connect discovery document.
    /// </summary>
    private sealed class JwksOrDiscoveryRetriever : IConfigurationRetriever<OpenIdConnectConfiguration>
    {
        /// <summary>
        /// Reads the document once to look for a top-level "keys" member. If it is absent, the
        /// address is treated as a discovery document and fetched again through the standard
        /// retriever, which then follows its jwks_uri.
        /// </summary>
        public async Task<OpenIdConnectConfiguration> GetConfigurationAsync(string address, IDocumentRetriever retriever, CancellationToken cancel)
        {
            string doc = await retriever.GetDocumentAsync(address, cancel).ConfigureAwait(false);
            if (JObject.Parse(doc)["keys"] == null)
                return await OpenIdConnectConfigurationRetriever.GetAsync(address, retriever, cancel).ConfigureAwait(false);

            // Only the signing keys from the set are copied into SigningKeys, which is the list
            // GetJwksKeys returns.
            var jwks = new JsonWebKeySet(doc);
            var oidc = new OpenIdConnectConfiguration { JsonWebKeySet = jwks };
            foreach (var key in jwks.GetSigningKeys())
                oidc.SigningKeys.Add(key);
            return oidc;
        }
    }
}
