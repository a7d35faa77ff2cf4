// Stand-in for the System.IdentityModel.Tokens 4.x API (JwtSecurityTokenHandler, TokenValidationParameters with IssuerSigningToken), handing on to the served System.IdentityModel.Tokens.Jwt 6.x; X509SecurityToken and SecurityToken are .NET Framework's own.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Claims;
using MsJwt = System.IdentityModel.Tokens.Jwt;
using MsTokens = Microsoft.IdentityModel.Tokens;

namespace System.IdentityModel.Tokens
{
    public class TokenValidationParameters
    {
        public string ValidAudience { get; set; }
        public string ValidIssuer { get; set; }
        /// <summary>The token whose key signed the JWT; an X509SecurityToken (the certificate's RSA public key).</summary>
        public SecurityToken IssuerSigningToken { get; set; }
    }

    /// <summary>A validated JWT, as the 4.x handler hands it out.</summary>
    public class JwtSecurityToken : SecurityToken
    {
        public JwtSecurityToken(MsJwt.JwtSecurityToken token) { InnerToken = token ?? throw new ArgumentNullException(nameof(token)); }

        public MsJwt.JwtSecurityToken InnerToken { get; }
        public string Issuer => InnerToken.Issuer;
        public IEnumerable<Claim> Claims => InnerToken.Claims;
        public override string Id => InnerToken.Id;
        public override ReadOnlyCollection<SecurityKey> SecurityKeys => new ReadOnlyCollection<SecurityKey>(new List<SecurityKey>());
        public override DateTime ValidFrom => InnerToken.ValidFrom;
        public override DateTime ValidTo => InnerToken.ValidTo;
    }

    public class JwtSecurityTokenHandler
    {
        /// <summary>Checks the signature, issuer, audience and lifetime; returns the token's claims as a principal.</summary>
        public virtual ClaimsPrincipal ValidateToken(string securityToken, TokenValidationParameters validationParameters, out SecurityToken validatedToken)
        {
            if (string.IsNullOrEmpty(securityToken)) throw new ArgumentNullException(nameof(securityToken));
            if (validationParameters == null) throw new ArgumentNullException(nameof(validationParameters));

            var p = new MsTokens.TokenValidationParameters
            {
                ValidAudience = validationParameters.ValidAudience,
                ValidIssuer = validationParameters.ValidIssuer,
                ValidateAudience = true,
                ValidateIssuer = true,
                ValidateLifetime = true,
                RequireSignedTokens = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = ToKey(validationParameters.IssuerSigningToken),
            };
            try
            {
                var principal = new MsJwt.JwtSecurityTokenHandler().ValidateToken(securityToken, p, out var token);
                validatedToken = new JwtSecurityToken((MsJwt.JwtSecurityToken)token);
                return principal;
            }
            catch (MsTokens.SecurityTokenException e)
            {
                // Every failure becomes a plain SecurityTokenValidationException, so callers
                // cannot tell expired, wrong-audience or bad-signature tokens apart by type as
                // they can with the 4.x handler's derived exceptions.
                throw new SecurityTokenValidationException(e.Message, e);
            }
            catch (ArgumentException e)  // not a JWT
            {
                throw new SecurityTokenValidationException(e.Message, e);
            }
        }

        static MsTokens.SecurityKey ToKey(SecurityToken token)
        {
            switch (token)
            {
                case null: throw new ArgumentException("TokenValidationParameters.IssuerSigningToken is not set.");
                case X509SecurityToken x509: return new MsTokens.X509SecurityKey(x509.Certificate);
                // Only an X509SecurityToken is accepted; the 4.x handler also takes other signing
                // tokens, such as binary secret tokens for symmetric keys.
                default: throw new NotSupportedException("Issuer signing token of type " + token.GetType().Name + " is not supported.");
            }
        }
    }
}
