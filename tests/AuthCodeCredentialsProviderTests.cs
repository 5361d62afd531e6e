/*
 * Tests AuthCodeCredentialsProvider against the in-memory AuthenticationContext. That context
 * issues a fresh pair on every sign-in or redeem, lets each refresh token be redeemed once, and
 * keeps only the latest pair in its TokenCache. The tests check that authorize signs in with
 * "openid" plus the client name as scope. They check that invalidate redeems the cached refresh
 * token, or signs in when none is cached. They also check that both providers reject a null
 * request with ArgumentNullException.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Brimeto.Identity.OAuth.AuthCode.Tests
{
    public class AuthCodeCredentialsProviderTests
    {
        /// <summary>
        /// Shared with the other test class; a null cache makes the context issue tokens without
        /// storing them, since Issue only fills a non-null TokenCache.
        /// </summary>
        internal static AuthenticationContext NewContext(TokenCache cache)
        {
            return new AuthenticationContext { ClientCredential = new ClientCredential("app"), TokenCache = cache };
        }

        [Fact]
        public async Task AuthorizeSignsInWithClientScope()
        {
            var context = NewContext(new TokenCache());
            var provider = new AuthCodeCredentialsProvider(context);
            var request = new HttpRequestMessage();

            await provider.AuthorizeAsync(request);

            // "openid" is the request's default scope and "app" is the client name from
            // NewContext, so the provider is expected to append the client name after a space.
            Assert.Equal("openid app", provider.AuthenticationRequest.Scope);
            // Single holds because Issue clears the cache before adding, so one sign-in leaves
            // exactly one item.
            Assert.Equal("Bearer " + context.TokenCache.ReadItems().Single().AccessToken, request.Headers.Authorization.ToString());
        }

        [Fact]
        public async Task InvalidateRefreshesWithFirstCachedItem()
        {
            var context = NewContext(new TokenCache());
            var signedIn = await context.AcquireTokenAsync(new InteractiveAuthenticationRequest());
            var request = new HttpRequestMessage();

            await new AuthCodeCredentialsProvider(context).InvalidateAndAuthorizeAsync(request, new HttpResponseMessage());

            var refreshed = context.TokenCache.ReadItems().Single();
            Assert.NotEqual(signedIn.AccessToken, refreshed.AccessToken);
            Assert.Equal("Bearer " + refreshed.AccessToken, request.Headers.Authorization.ToString());
            // Redeeming removed the old refresh token from the context's set, so a second redeem
            // throws; this proves the provider refreshed rather than signed in again.
            await Assert.ThrowsAsync<InvalidOperationException>(() => context.AcquireTokenByRefreshTokenAsync(signedIn.RefreshToken));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task InvalidateSignsInWithoutCachedItem(bool hasCache)
        {
            // Without a cache there is no item to compare against, so only the header's shape is
            // checked below.
            var context = NewContext(hasCache ? new TokenCache() : null);
            var request = new HttpRequestMessage();

            await new AuthCodeCredentialsProvider(context).InvalidateAndAuthorizeAsync(request, new HttpResponseMessage());

            Assert.Equal("Bearer", request.Headers.Authorization.Scheme);
            Assert.False(string.IsNullOrEmpty(request.Headers.Authorization.Parameter));
            if (hasCache)
            {
                Assert.Equal(context.TokenCache.ReadItems().Single().AccessToken, request.Headers.Authorization.Parameter);
            }
        }

        [Fact]
        public async Task AuthorizeUsesReplacedRequestWithClientScope()
        {
            var provider = new AuthCodeCredentialsProvider(NewContext(null));
            var replaced = new InteractiveAuthenticationRequest();
            provider.AuthenticationRequest = replaced;

            await provider.AuthorizeAsync(new HttpRequestMessage());

            // The scope is read from the object handed in, so the provider is expected to set
            // Scope on its current request rather than on a copy.
            Assert.Equal("openid app", replaced.Scope);
        }

        [Fact]
        public async Task NullRequestThrows()
        {
            var context = NewContext(null);
            var providers = new Brimeto.Connect.Client.ICredentialsProvider[] { new AuthCodeCredentialsProvider(context), new CustomTokenCredentialsProvider(context, "token") };
            foreach (var provider in providers)
            {
                await Assert.ThrowsAsync<ArgumentNullException>(() => provider.AuthorizeAsync(null));
                await Assert.ThrowsAsync<ArgumentNullException>(() => provider.InvalidateAndAuthorizeAsync(null, new HttpResponseMessage()));
            }
        }
    }
}
