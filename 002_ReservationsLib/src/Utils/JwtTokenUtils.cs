/*
 * Reads and checks JSON Web Tokens. Two helpers read a token's expiry without validating it and
 * compare that expiry with a time some hours ahead, turning any failure into DateTime.MinValue or
 * false. A third helper validates a token against signing keys fetched from the Microsoft identity
 * platform and throws a generic exception on any failure.
 */
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Threading.Tasks;

namespace ReservationsLib.Utils
{
    public class JwtTokenUtils
    {
        public static DateTime GetExpirationDateTimeInUtc(string token)
        {
            DateTime tokenExpirationDate;
            try
            {
                var handler = new JwtSecurityTokenHandler();
                // ReadToken only parses the token. A value that is not a JWT leaves jwtToken null,
                // so reading ValidTo throws into the catch, which returns DateTime.MinValue.
                var jsonToken = handler.ReadToken(token);
                var jwtToken = jsonToken as JwtSecurityToken;

                tokenExpirationDate = jwtToken.ValidTo;
                tokenExpirationDate = tokenExpirationDate.ToUniversalTime();
            }
            catch (Exception)
            {
                tokenExpirationDate = DateTime.MinValue;
            }
            return tokenExpirationDate;
        }


        /// <summary>
        /// True only when the expiry is strictly later than now plus hours. A token expiring in
        /// three hours passes for hours 2 and fails for 3, and an unreadable token always fails.
        /// </summary>
        public static bool IsValidForHours(string token, int hours)
        {
            try
            {
                var tokenDate = GetExpirationDateTimeInUtc(token);
                var currentDate = DateTime.UtcNow;
                var currentHourDate = currentDate.AddHours(hours);
                var isValidToUse = currentHourDate < tokenDate;
                return isValidToUse;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task ValidateAzureToken(string token)
        {
            try
            {
                string authority = "YOUR_TENANT_ID";
                string myAudience = "YOUR_CLIENT_ID";
                string myIssuer = $"https://login.microsoftonline.com/YOUR_TENANT_ID/v2.0";
                // A new ConfigurationManager is made on each call, so the discovery document and
                // keys are fetched again every time.
                var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>($"https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration", new OpenIdConnectConfigurationRetriever());
                var openIdConfig = await configurationManager.GetConfigurationAsync();
                var handler = new JwtSecurityTokenHandler();
                var validationParameters = new TokenValidationParameters
                {
                    ValidAudience = myAudience,
                    ValidIssuer = myIssuer,
                    IssuerSigningKeys = openIdConfig.SigningKeys,
                    ValidateLifetime = true
                };
                SecurityToken validatedToken = new JwtSecurityToken();
                // The method reports success only by returning. Any failure, whether in the fetch
                // or in the audience, issuer, signature or lifetime check, becomes the exception
                // below without the original attached.
                handler.ValidateToken(token, validationParameters, out validatedToken);
            }
            catch (Exception)
            {
                throw new Exception("Token could not be verified.");
            }
        }
    }
}
