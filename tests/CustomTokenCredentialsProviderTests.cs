/*
 * Tests CustomTokenCredentialsProvider, built with an optional access token and refresh token.
 * With a handed-in access token, authorize uses it as the bearer value and leaves the context
 * alone. Without one, authorize signs in once, keeps the pair on the provider and reuses it. On
 * invalidation it redeems its stored refresh token ahead of any cached one, falls back to the
 * cache and then to a sign-in, and keeps the newly issued pair.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Brimeto.Identity.OAuth.AuthCode.Tests
{
    public class CustomTokenCredentialsProviderTests
    {
        [Fact]
        public async Task AuthorizeUsesHandedInTokenElseSignsInAndKeepsPair()
        {
            var context = AuthCodeCredentialsProviderTests.NewContext(new TokenCache());
            var request = new HttpRequestMessage();
            await new CustomTokenCredentialsProvider(context, "token").AuthorizeAsync(request);
            Assert.Equal("Bearer token", request.Headers.Authorization.ToString());
            // An empty cache shows that no sign-in took place for the handed-in token.
            Assert.Empty(context.TokenCache.ReadItems());

            var provider = new CustomTokenCredentialsProvider(context);
            await provider.AuthorizeAsync(request);
            var signedIn = context.TokenCache.ReadItems().Single();
            Assert.Equal("Bearer " + signedIn.AccessToken, request.Headers.Authorization.ToString());
            Assert.Equal(signedIn.RefreshToken, provider.RefreshToken);

            await provider.AuthorizeAsync(new HttpRequestMessage());
            // Any sign-in or refresh would replace the cache item through Issue, so the same
            // instance proves the second authorize reused the stored pair.
            Assert.Same(signedIn, context.TokenCache.ReadItems().Single());
        }

        [Fact]
        public async Task InvalidateRedeemsStoredRefreshTokenAndKeepsNewPair()
        {
            var context = AuthCodeCredentialsProviderTests.NewContext(new TokenCache());
            var held = await context.AcquireTokenAsync(new InteractiveAuthenticationRequest());
            var provider = new CustomTokenCredentialsProvider(context, held.AccessToken, held.RefreshToken);

            // A later sign-in fills the cache with another pair; the stored refresh token comes first.
            await context.AcquireTokenAsync(new InteractiveAuthenticationRequest());
            var request = new HttpRequestMessage();

            await provider.InvalidateAndAuthorizeAsync(request, new HttpResponseMessage());

            var issued = context.TokenCache.ReadItems().Single();
            Assert.Equal("Bearer " + issued.AccessToken, request.Headers.Authorization.ToString());
            Assert.Equal(issued.AccessToken, provider.AccessToken);
            Assert.Equal(issued.RefreshToken, provider.RefreshToken);
            // Had the provider redeemed the newer cached pair instead, held's refresh token would
            // still be valid and this redeem would succeed.
            await Assert.ThrowsAsync<InvalidOperationException>(() => context.AcquireTokenByRefreshTokenAsync(held.RefreshToken));
        }

        /// <summary>
        /// Null and empty stored tokens with a cached pair must fall back to redeeming the cached
        /// refresh token; null with nothing cached must sign in.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("", true)]
        [InlineData(null, false)]
        public async Task InvalidateWithoutStoredRefreshTokenUsesCacheElseSignsIn(string storedRefreshToken, bool cached)
        {
            var context = AuthCodeCredentialsProviderTests.NewContext(new TokenCache());
            var held = cached ? await context.AcquireTokenAsync(new InteractiveAuthenticationRequest()) : null;
            var provider = new CustomTokenCredentialsProvider(context, "rejected", storedRefreshToken);
            var request = new HttpRequestMessage();

            await provider.InvalidateAndAuthorizeAsync(request, new HttpResponseMessage());

            var issued = context.TokenCache.ReadItems().Single();
            Assert.Equal("Bearer " + issued.AccessToken, request.Headers.Authorization.ToString());
            Assert.Equal(issued.RefreshToken, provider.RefreshToken);
            if (cached)
            {
                // Only a cached pair can show a redeem: its refresh token is now spent, so
                // redeeming it again throws.
                await Assert.ThrowsAsync<InvalidOperationException>(() => context.AcquireTokenByRefreshTokenAsync(held.RefreshToken));
            }
        }
    }
}
