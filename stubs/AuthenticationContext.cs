// Stand-in for the client of the maker's sign-in service (its identity library, which no registry
// serves): no browser and no server; it issues and redeems tokens in memory.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brimeto.Identity
{
    public class ClientCredential
    {
        public ClientCredential(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }

    public class InteractiveAuthenticationRequest
    {
        public string Scope { get; set; } = "openid";
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; internal set; }

        public string RefreshToken { get; internal set; }
    }

    public class TokenCache
    {
        internal List<AuthenticationResult> Items { get; } = new List<AuthenticationResult>();

        public IEnumerable<AuthenticationResult> ReadItems()
        {
            return this.Items.ToArray();
        }
    }

    public class AuthenticationContext
    {
        /// <summary>
        /// Refresh tokens that this context issued and that were not redeemed yet.
        /// </summary>
        private readonly HashSet<string> refreshTokens = new HashSet<string>();

        public ClientCredential ClientCredential { get; set; }

        public TokenCache TokenCache { get; set; }

        /// <summary>
        /// Stands for the interactive sign-in: always succeeds with a new pair of tokens.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenAsync(InteractiveAuthenticationRequest request)
        {
            return Task.FromResult(Issue());
        }

        public Task<AuthenticationResult> AcquireTokenByRefreshTokenAsync(string refreshToken)
        {
            if (!this.refreshTokens.Remove(refreshToken))
            {
                throw new InvalidOperationException("invalid_grant: the refresh token is unknown or already redeemed.");
            }

            return Task.FromResult(Issue());
        }

        private AuthenticationResult Issue()
        {
            var result = new AuthenticationResult { AccessToken = "at-" + Guid.NewGuid().ToString("N"), RefreshToken = "rt-" + Guid.NewGuid().ToString("N") };
            this.refreshTokens.Add(result.RefreshToken);
            if (this.TokenCache != null)
            {
                this.TokenCache.Items.Clear();
                this.TokenCache.Items.Add(result);
            }

            return result;
        }
    }
}
