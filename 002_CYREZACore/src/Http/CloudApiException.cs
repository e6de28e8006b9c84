using System;

namespace CYREZA.Core.Http
{
    // Thrown by the cloud HTTP clients for non-2xx responses and undeserialisable bodies.
    public sealed class CloudApiException : Exception
    {
        /// <summary>
        /// statusCode stays null for failures that have no HTTP status, such as an empty or
        /// unreadable body.
        /// </summary>
        public CloudApiException(string message, int? statusCode = null) : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Set to 401 for an expired session; otherwise it is the raw HTTP status of the failed
        /// response.
        /// </summary>
        public int? StatusCode { get; }
    }
}
