using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace CYREZA.Core.Http
{
    // Shared deserialize + error-mapping helpers for the cloud HTTP clients.
    public static class CloudHttpHelpers
    {
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = null, // DTOs use explicit camelCase [JsonPropertyName].
        };

        // Maps non-2xx responses to a friendly CloudApiException. 401 means an expired or
        // invalid session, so we ask the user to sign in again.
        public static void ThrowIfUnsuccessful(HttpResponseMessage response, string body)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // A 401 gets its own message without the body preview, because the user's fix is to
            // sign in again, not to read the server detail.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new CloudApiException("Your sign-in expired. Please sign in again.", 401);
            }

            // The body is trimmed through Preview so a large error page cannot flood the message
            // shown to the user.
            throw new CloudApiException(
                $"Speech to Note returned HTTP {(int)response.StatusCode}: {Preview(body)}",
                (int)response.StatusCode);
        }

        // Deserializes a body, mapping null/JSON errors to a CloudApiException with a
        // readable detail.
        public static T Deserialize<T>(string json)
        {
            try
            {
                // A literal JSON "null" body deserializes to null, so it surfaces as "Empty
                // response body." rather than a null result.
                return JsonSerializer.Deserialize<T>(json, JsonOptions)
                    ?? throw new CloudApiException("Empty response body.");
            }
            catch (JsonException ex)
            {
                // Only JsonException is mapped here; the CloudApiException thrown above for a null
                // result is not caught by this handler and passes through unchanged.
                throw new CloudApiException($"Couldn't read the Speech to Note response: {ex.Message} body={Preview(json)}");
            }
        }

        /// <summary>
        /// Keeps at most 300 characters and appends an ellipsis only when something was cut, so a
        /// 1000-character body becomes 300 characters plus "…".
        /// </summary>
        public static string Preview(string body) =>
            body.Length > 300 ? body[..300] + "…" : body;
    }
}
