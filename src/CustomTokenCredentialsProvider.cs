/*
 * Attaches a bearer token to HTTP requests and remembers the access and refresh tokens between
 * calls. The caller may seed both tokens through the constructor. AuthorizeAsync sends the stored
 * access token as is, or acquires a new one through the AuthenticationContext and stores both
 * tokens. InvalidateAndAuthorizeAsync drops the access token and then tries three sources in turn:
 * the stored refresh token, the first cached item's refresh token, and finally a full acquisition.
 * The scope is set only in the constructor.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Brimeto.Connect.Client;

namespace Brimeto.Identity.OAuth.AuthCode
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Requires")]
    public class CustomTokenCredentialsProvider : ICredentialsProvider
    {
        private readonly AuthenticationContext authContext;

        public CustomTokenCredentialsProvider(AuthenticationContext authContext, string accessToken = null, string refreshToken = null)
        {
            this.authContext = authContext ?? throw new ArgumentNullException(nameof(authContext));
            this.AccessToken = accessToken;
            this.RefreshToken = refreshToken;
            // Scope is applied only here, so a request assigned later to AuthenticationRequest is
            // not given the credential scope.
            SetScope();
        }

        public InteractiveAuthenticationRequest AuthenticationRequest { get; set; }

        public string AccessToken { get; internal set; }

        public string RefreshToken { get; internal set; }

        public async Task AuthorizeAsync(HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A stored token is sent without asking the authentication context, so a stale token
            // is reused until InvalidateAndAuthorizeAsync clears it.
            if (!string.IsNullOrEmpty(this.AccessToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", this.AccessToken);
            }
            else
            {
                // Falls back to a new request because the public setter allows null; that fallback
                // carries no credential scope.
                var token = await this.authContext.AcquireTokenAsync(this.AuthenticationRequest ?? new InteractiveAuthenticationRequest()).ConfigureAwait(false);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);

                this.AccessToken = token.AccessToken;
                this.RefreshToken = token.RefreshToken;
            }
        }

        public async Task InvalidateAndAuthorizeAsync(HttpRequestMessage request, HttpResponseMessage response)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Must come before the fallback to AuthorizeAsync below. Otherwise that call would
            // reuse the same access token instead of acquiring a new one.
            this.AccessToken = null;

            var refreshToken = this.RefreshToken;
            // A null or empty stored refresh token counts as none: the cache is looked up instead.
            if (string.IsNullOrEmpty(refreshToken))
            {
                var cachedItem = this.authContext.TokenCache?.ReadItems().FirstOrDefault();
                if (string.IsNullOrEmpty(cachedItem?.RefreshToken))
                {
                    // With no cached item, or one without a refresh token, this sign-in sets the header
                    // and stores new tokens; refreshToken stays null or empty here, so the refresh step
                    // below is skipped.
                    await AuthorizeAsync(request).ConfigureAwait(false);
                }
                else
                {
                    // The cached refresh token is then exchanged by the step below, just as a
                    // stored one would be.
                    refreshToken = cachedItem.RefreshToken;
                }
            }

            if (!string.IsNullOrEmpty(refreshToken))
            {
                var token = await this.authContext.AcquireTokenByRefreshTokenAsync(refreshToken).ConfigureAwait(false);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);

                this.AccessToken = token.AccessToken;
                // The stored refresh token is replaced by whatever comes back. If that is null or
                // empty, the next invalidation falls back to the cache.
                this.RefreshToken = token.RefreshToken;
            }
        }

        private void SetScope()
        {
            if (this.AuthenticationRequest == null)
            {
                this.AuthenticationRequest = new InteractiveAuthenticationRequest();
            }

            // For example, with credential name "api1" and scope "profile", the scope becomes
            // "openid api1". A scope already containing "api1" as a substring is left unchanged.
            if (this.authContext.ClientCredential != null && this.authContext.ClientCredential.Name != null && !this.AuthenticationRequest.Scope.Contains(this.authContext.ClientCredential.Name))
            {
                this.AuthenticationRequest.Scope = "openid " + this.authContext.ClientCredential.Name;
            }
        }
    }
}
