/*
 * Declares one asynchronous operation that sends an IHttpRequest and returns a response of a
 * caller-chosen type, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VelraTro.Http.Client
{
    public interface IHttpDeclarative
    {
        /// <summary>
        /// Sends an HTTP request.
        /// </summary>
        Task<TResponse> SendAsync<TResponse>(IHttpRequest request, CancellationToken cancellationToken = default);
    }
}
