/*
 * Base class for HTTP clients that talk JSON to a server. Each instance owns one HttpClient bound
 * to a base address, and derived classes send relative URIs through the protected Execute methods.
 * ExecuteGetRequest and ExecutePostRequest both route to ExecuteRequest, which sends no body, asks
 * for JSON and adds an optional bearer token. ExecuteRequest turns a failed status, or an unknown
 * host, into a ReservationsAPIException. ExecutePostOrPutRequest sends a request object as a JSON
 * body and reports every failure as a null result instead of an exception.
 */
using Serilog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReservationsLib.Exceptions;

namespace ReservationsLib.Proxies
{
    public abstract class AbstractProxy
    {
        private static readonly ILogger _logger = Log.ForContext(typeof(AbstractProxy));

        /// <summary>
        /// Static header values that the Execute methods reuse for the Accept header and, on
        /// requests with a body, the Content-Type header, so the string is not parsed on each call.
        /// </summary>
        public static MediaTypeHeaderValue ApplicationJsonMediaTypeHeaderValue = MediaTypeHeaderValue.Parse("application/json");
        public static MediaTypeWithQualityHeaderValue ApplicationJsonMediaTypeWithQualityHeaderValue = MediaTypeWithQualityHeaderValue.Parse("application/json");

        private HttpClient _httpClient;

        /// <summary>
        /// Private so that derived classes must call the protected constructor, which sets
        /// _httpClient.
        /// </summary>
        private AbstractProxy()
        {
        }

        protected AbstractProxy(string baseAddress, int timeoutInMS = 30000)
        {
            _httpClient = new HttpClient(GetInsecureHandler());
            _httpClient.BaseAddress = new Uri(baseAddress);

            // Passing -1 keeps HttpClient's own default timeout of 100 seconds; any other value,
            // such as the default 30000, becomes the timeout in milliseconds, so 30000 gives 30
            // seconds.
            if (timeoutInMS != -1)
            {
                _httpClient.Timeout = TimeSpan.FromMilliseconds(timeoutInMS);
            }
        }

        public HttpClientHandler GetInsecureHandler()
        {
            HttpClientHandler handler = new HttpClientHandler();
            // A certificate with SSL errors is accepted only when the request goes to a loopback
            // address and the issuer is exactly CN=localhost; every other request passes only when
            // there are no policy errors.
            handler.ServerCertificateCustomValidationCallback =
            (message, cert, chain, errors) =>
            {
                if (message?.RequestUri != null && message.RequestUri.IsLoopback && cert.Issuer.Equals("CN=localhost"))
                    return true;
                return errors == System.Net.Security.SslPolicyErrors.None;
            };
            return handler;
        }

        protected async Task<TResponse> ExecuteGetRequest<TResponse>(string uri, string token = null) where TResponse : class
        {
            return await ExecuteRequest<TResponse>(uri, HttpMethod.Get, token).ConfigureAwait(false);
        }

        protected async Task<TResponse> ExecutePostRequest<TResponse>(string uri, string token = null)
            where TResponse : class
        {
            return await ExecuteRequest<TResponse>(uri, HttpMethod.Post, token).ConfigureAwait(false);
        }

        protected async Task<TResponse> ExecuteRequest<TResponse>(string uri, HttpMethod method, string token = null) where TResponse : class
        {
            try
            {
                var requestMessage = new HttpRequestMessage(method, uri);
                requestMessage.Headers.Accept.Add(ApplicationJsonMediaTypeWithQualityHeaderValue);
                if (token != null)
                {
                    var header = new AuthenticationHeaderValue("Bearer", token);
                    requestMessage.Headers.Authorization = header;
                }

                var responseMessage = await _httpClient.SendAsync(requestMessage).ConfigureAwait(false);

                var responseContent = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

                var statusCode = responseMessage.StatusCode;

                // The body has already been read at this point, but on a failed status it is
                // dropped and only the URI is logged.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    _logger.Error("Http request return error code: " + uri);
                    throw new ReservationsAPIException(ErrorCode._0170_GET_FAILED, "Could not load data from the server.");
                }

                return JsonConvert.DeserializeObject<TResponse>(responseContent);
            }
            catch (Exception e)
            {
                // The ReservationsAPIException thrown above also lands in this catch, so a failed
                // status is logged twice and then rethrown unchanged by the bare throw below,
                // which keeps the original stack trace.
                _logger.Error(e, "Exception during submit to " + uri + ": " + e.Message);

                // Matches the platform's exact text, or the host-not-found socket error that
                // HttpClient wraps with the host's name added to its text.
                if (e.Message == "No such host is known" || (e.InnerException as SocketException)?.SocketErrorCode == SocketError.HostNotFound)
                {
                  throw new ReservationsAPIException(ErrorCode._0180_GET_FAILED, "Cannot connect to the server. Please check your internet connection.");
                }

                throw;
            }
        }

        /// <summary>
        /// Unlike ExecuteRequest, this method never throws to the caller: a failed status or any
        /// exception, including a timeout, yields null, so callers must treat null as failure.
        /// </summary>
        protected async Task<TResponse> ExecutePostOrPutRequest<TRequest, TResponse>(HttpMethod method, string uri, TRequest request, string token = null)
            where TResponse : class
            where TRequest : class
        {
            try
            {

                var content = new StringContent(JsonConvert.SerializeObject(request));
                content.Headers.ContentType = ApplicationJsonMediaTypeHeaderValue;

                var requestMessage = new HttpRequestMessage(method, uri);
                requestMessage.Headers.Accept.Add(ApplicationJsonMediaTypeWithQualityHeaderValue);
                requestMessage.Content = content;
                
                if (token != null)
                {
                    var header = new AuthenticationHeaderValue("Bearer", token);
                    requestMessage.Headers.Authorization = header;
                }
               
                var response = await _httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Deserialization runs before the status check, so an error body that is not valid
                // JSON for TResponse throws and ends in the catch, which also returns null.
                var responseObject = JsonConvert.DeserializeObject<TResponse>(responseContent);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error("Http request return error code: " + uri);
                    return null;
                }

                return responseObject;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception during submit to " + uri + ": " + e.Message);
                return null;
            }
        }
    }
}
