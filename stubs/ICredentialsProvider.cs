// Stand-in for the interface of the maker's Brimeto.Connect.Client library, which no registry serves.
using System.Net.Http;
using System.Threading.Tasks;

namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Puts credentials on the client's outgoing requests.
    /// </summary>
    public interface ICredentialsProvider
    {
        /// <summary>
        /// Called before the client sends the request.
        /// </summary>
        Task AuthorizeAsync(HttpRequestMessage request);

        /// <summary>
        /// Called after the server rejected the request, before the client retries it.
        /// </summary>
        Task InvalidateAndAuthorizeAsync(HttpRequestMessage request, HttpResponseMessage response);
    }
}
