/*
 * Runs each credentials provider through the two calls a client makes: authorize before sending,
 * then invalidate-and-authorize as after a 401, printing the Authorization header after each. Both
 * providers share one AuthenticationContext and TokenCache, and the second is seeded with a pair
 * from a sign-in on that same context. The 401 response is built locally and linked to its
 * request, so nothing goes over the network.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Brimeto.Connect.Client;

namespace Brimeto.Identity.OAuth.AuthCode.Example
{
    public static class Program
    {
        public static async Task Main()
        {
            var context = new AuthenticationContext { ClientCredential = new ClientCredential("example-client"), TokenCache = new TokenCache() };

            // A pair that the host already holds, from an earlier sign-in.
            var held = await context.AcquireTokenAsync(new InteractiveAuthenticationRequest()).ConfigureAwait(false);
            var providers = new ICredentialsProvider[]
            {
                new AuthCodeCredentialsProvider(context),
                new CustomTokenCredentialsProvider(context, held.AccessToken, held.RefreshToken),
            };

            foreach (var provider in providers)
            {
                // Each provider gets a new request and a 401 response that points back at it, both
                // disposed at the end of the iteration.
                using (var request = new HttpRequestMessage())
                using (var response = new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = request })
                {
                    await provider.AuthorizeAsync(request).ConfigureAwait(false);
                    Console.WriteLine(provider.GetType().Name + ": " + request.Headers.Authorization);

                    // As after a 401 answer, before the retry.
                    await provider.InvalidateAndAuthorizeAsync(request, response).ConfigureAwait(false);
                    Console.WriteLine(provider.GetType().Name + " after 401: " + request.Headers.Authorization);
                }
            }
        }
    }
}
