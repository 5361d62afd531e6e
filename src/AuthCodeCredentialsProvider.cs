/*
 * Attaches a bearer access token from an AuthenticationContext to outgoing HTTP requests.
 * AuthorizeAsync re-applies the scope, then acquires a token through the interactive request.
 * InvalidateAndAuthorizeAsync exchanges the refresh token of the first cached item for a new
 * token, or falls back to AuthorizeAsync when there is nothing cached. Nothing is kept between
 * calls except the request object that SetScope maintains.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Brimeto.Connect.Client;

namespace Brimeto.Identity.OAuth.AuthCode
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Requires")]
    public class AuthCodeCredentialsProvider : ICredentialsProvider
    {
        private readonly AuthenticationContext authContext;

        public AuthCodeCredentialsProvider(AuthenticationContext authContext)
        {
            this.authContext = authContext ?? throw new ArgumentNullException(nameof(authContext));
            // Run at construction so AuthenticationRequest is non-null before the first
            // AuthorizeAsync.
            SetScope();
        }

        public InteractiveAuthenticationRequest AuthenticationRequest { get; set; }

        public async Task AuthorizeAsync(HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Repeated here because AuthenticationRequest has a public setter: a null or replaced
            // request is recreated or rescoped before use.
            SetScope();
            var token = await this.authContext.AcquireTokenAsync(this.AuthenticationRequest).ConfigureAwait(false);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);
        }

        public async Task InvalidateAndAuthorizeAsync(HttpRequestMessage request, HttpResponseMessage response)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Only the first cached item is considered; a null TokenCache and an empty cache both
            // lead to a full acquisition.
            var cachedItem = this.authContext.TokenCache?.ReadItems().FirstOrDefault();
            if (cachedItem == null)
            {
                await AuthorizeAsync(request).ConfigureAwait(false);
            }
            else
            {
                var token = await this.authContext.AcquireTokenByRefreshTokenAsync(cachedItem.RefreshToken).ConfigureAwait(false);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);
            }
        }

        private void SetScope()
        {
            if (this.AuthenticationRequest == null)
            {
                this.AuthenticationRequest = new InteractiveAuthenticationRequest();
            }

            // For example, with credential name "api1" and scope "profile", the scope becomes
            // "openid api1", and the old value is dropped. Contains is a substring test, so a
            // scope such as "api10" counts as already holding "api1".
            if (this.authContext.ClientCredential != null && this.authContext.ClientCredential.Name != null && !this.AuthenticationRequest.Scope.Contains(this.authContext.ClientCredential.Name))
            {
                this.AuthenticationRequest.Scope = "openid " + this.authContext.ClientCredential.Name;
            }
        }
    }
}
