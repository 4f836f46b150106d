using System.Net;
using System.Text.Json;

namespace Braritro.Shared
{
    /// <summary>
    /// Reads JSON answers of a REST server, named in camelCase and matched case-insensitively.
    /// </summary>
    public class RestClient
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly Uri serverAddress;

        public RestClient(string serverAddress)
        {
            this.serverAddress = new Uri(serverAddress);
        }

        /// <summary>
        /// A server that cannot be reached answers ServiceUnavailable; Response is null when the
        /// status is not a success or the body is empty.
        /// </summary>
        public async Task<RestResponse<T>> GetAsync<T>(string relativePath, CancellationToken cancellationToken)
        {
            try
            {
                using var response = await httpClient.GetAsync(new Uri(serverAddress, relativePath), cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var value = response.IsSuccessStatusCode && body.Length > 0 ? JsonSerializer.Deserialize<T>(body, jsonSerializerOptions) : default;
                return new RestResponse<T>(response.StatusCode, value);
            }
            catch (HttpRequestException)
            {
                return new RestResponse<T>(HttpStatusCode.ServiceUnavailable, default);
            }
        }
    }

    public class RestResponse<T>
    {
        public RestResponse(HttpStatusCode statusCode, T? response)
        {
            StatusCode = statusCode;
            Response = response;
        }

        public HttpStatusCode StatusCode { get; }

        public T? Response { get; }
    }
}
