using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using logmanager;
using Microsoft.IdentityModel.Tokens;

namespace cipherlib
{
    public static class Jwt
    {
        /// <summary>
        /// The token's claims when it is signed with the secret (HMAC-SHA256), else null. The
        /// replies carry their own timestamp claim, so expiry, issuer and audience are not checked
        /// here.
        /// </summary>
        public static ClaimsPrincipal ValidateJwtToken(string token, string secret)
        {
            try
            {
                var parameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)),
                    ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 },
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = false,
                    RequireExpirationTime = false
                };
                var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
                return handler.ValidateToken(token, parameters, out _);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "ValidateJwtToken: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The time by the Date header of the API server, which keeps the time the replies are
        /// checked against; null when it cannot be reached.
        /// </summary>
        public static long? GetNetworkUnixTimestamp()
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var response = client.SendAsync(new HttpRequestMessage(HttpMethod.Head, datalib.Env.ActiveAPIUrl)).GetAwaiter().GetResult())
                    return response.Headers.Date?.ToUnixTimeSeconds();
            }
            catch (Exception ex)
            {
                Logfunctions.Log("DEBUG", "GetNetworkUnixTimestamp: " + ex.Message);
                return null;
            }
        }
    }
}
