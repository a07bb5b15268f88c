using Azure.Core;

namespace CBMain.Models
{
    /* Hands the access code taken in ProcessCode to the Graph client as its bearer token */
    public class CustomTokenCredential : TokenCredential
    {
        private readonly string _accessCode;

        public CustomTokenCredential(string accessCode)
        {
            _accessCode = accessCode;
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new AccessToken(_accessCode, DateTimeOffset.UtcNow.AddHours(1));
        }

        public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new ValueTask<AccessToken>(GetToken(requestContext, cancellationToken));
        }
    }
}
