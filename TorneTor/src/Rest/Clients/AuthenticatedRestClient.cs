using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using TorneTor.Common.Config;
using TorneTor.Resource;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Session;
using TorneTor.Rest.Exceptions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;

namespace TorneTor.Rest.Clients
{
    /// <summary>
    /// Maps an error answer to the exception a client throws instead of the default one; null keeps
    /// the default.
    /// </summary>
    public delegate RestClientException ErrorMapping(HttpStatusCode status, DefaultErrorResponse error, string message);

    /// <summary>
    /// Base of the REST clients of the backend API: every call carries the bearer token of the
    /// user it is for (or the token given), goes to restServerUri with the connection settings,
    /// and turns an error answer into the RestClientException its status names. JSON is camelCase.
    /// </summary>
    public abstract class AuthenticatedRestClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AuthenticatedRestClient));

        public static readonly JsonSerializerSettings JSON_SETTINGS = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            // Local time, as the program's own dates (DateTime.Now): SQLite stores a UTC date with a
            // "Z" after the trimmed fraction, so ".15Z" would sort after ".153Z".
            DateTimeZoneHandling = DateTimeZoneHandling.Local
        };

        private readonly IOAuthInfoProvider oAuthInfoProvider;
        protected readonly SettingsResource settingsResource;

        protected AuthenticatedRestClient(IOAuthInfoProvider oAuthInfoProvider, SettingsResource settingsResource)
        {
            this.oAuthInfoProvider = oAuthInfoProvider;
            this.settingsResource = settingsResource;
        }

        protected static RestRequest NewRequest(string resource, Method method, object body = null)
        {
            var request = new RestRequest(resource, method);
            if (body != null)
            {
                request.AddParameter("application/json", JsonConvert.SerializeObject(body, JSON_SETTINGS), ParameterType.RequestBody);
            }
            return request;
        }

        /// <summary>
        /// Adds a query parameter unless the value is null. Lists are joined with commas, dates
        /// are sent as ISO 8601 UTC.
        /// </summary>
        protected static void AddQuery(IRestRequest request, string name, object value)
        {
            if (value == null)
            {
                return;
            }

            string text;
            if (value is DateTime date)
            {
                text = DateTime.SpecifyKind(date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date, DateTimeKind.Utc).ToString("o");
            }
            else if (value is bool flag)
            {
                text = flag ? "true" : "false";
            }
            else if (value is IEnumerable<string> list)
            {
                text = string.Join(",", list);
            }
            else
            {
                text = value.ToString();
            }
            request.AddQueryParameter(name, text);
        }

        protected T Execute<T>(string userId, IRestRequest request, ErrorMapping mapping = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Execute<T>(oAuthInfoProvider.GetOAuthInfo(userId), request, mapping, cancellationToken);
        }

        protected T Execute<T>(OAuthInfo token, IRestRequest request, ErrorMapping mapping = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return JsonConvert.DeserializeObject<T>(Execute(token, request, mapping, cancellationToken), JSON_SETTINGS);
        }

        protected string Execute(string userId, IRestRequest request, ErrorMapping mapping = null)
        {
            return Execute(oAuthInfoProvider.GetOAuthInfo(userId), request, mapping);
        }

        /// <summary>
        /// Returns the body of the answer. A cancelled call throws RestClientException.
        /// </summary>
        protected string Execute(OAuthInfo token, IRestRequest request, ErrorMapping mapping = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteOn(Constants.RestServerUri, token, request, mapping, cancellationToken);
        }

        /// <summary>
        /// Operations on many documents at once go to batchServerUri.
        /// </summary>
        protected string ExecuteOnBatchServer(string userId, IRestRequest request)
        {
            return ExecuteOn(Constants.BatchServerUri, oAuthInfoProvider.GetOAuthInfo(userId), request, null, CancellationToken.None);
        }

        private string ExecuteOn(string baseUri, OAuthInfo token, IRestRequest request, ErrorMapping mapping, CancellationToken cancellationToken)
        {
            IRestResponse response;
            try
            {
                response = Execute(CreateClient(baseUri), token, request, cancellationToken);
            }
            catch (OperationCanceledException e)
            {
                throw new RestClientException("The request was canceled.", e);
            }
            ThrowOnError(response, response.Content, mapping);
            return response.Content;
        }

        /// <summary>
        /// Streams the answer into a temporary file, from the byte <paramref name="range"/> on when
        /// given, at no more than <paramref name="rateLimit"/> KB/s (0: no limit); the returned stream
        /// deletes the file when closed.
        /// </summary>
        protected Stream Download(string userId, IRestRequest request, long? range = null, int rateLimit = 0)
        {
            string tempPath = Path.GetTempFileName();
            string errorContent = null;
            request.AdvancedResponseWriter = (stream, httpResponse) =>
            {
                if ((int)httpResponse.StatusCode < 300)
                {
                    using (var file = File.Create(tempPath))
                    {
                        CopyThrottled(stream, file, rateLimit);
                    }
                }
                else
                {
                    using (var reader = new StreamReader(stream))
                    {
                        errorContent = reader.ReadToEnd();
                    }
                }
            };

            var client = CreateClient(Constants.RestServerUri);
            if (range.HasValue)
            {
                client.ConfigureWebRequest(webRequest => webRequest.AddRange(range.Value));
            }

            try
            {
                var response = Execute(client, oAuthInfoProvider.GetOAuthInfo(userId), request, CancellationToken.None);
                ThrowOnError(response, errorContent);
            }
            catch
            {
                File.Delete(tempPath);
                throw;
            }
            return new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.DeleteOnClose);
        }

        /// <summary>
        /// Copies the stream, sleeping after each chunk so that no more than <paramref name="rateLimit"/>
        /// KB/s pass (0: no limit).
        /// </summary>
        protected static void CopyThrottled(Stream source, Stream target, int rateLimit)
        {
            var buffer = new byte[8192];
            var watch = Stopwatch.StartNew();
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
                total += read;
                long wait = rateLimit > 0 ? total * 1000 / (rateLimit * 1024L) - watch.ElapsedMilliseconds : 0;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
        }

        private RestClient CreateClient(string baseUri)
        {
            ConnectionSettings.Apply(ConnectionSettings.CreateProxy(settingsResource));
            return new RestClient(baseUri);
        }

        private static IRestResponse Execute(RestClient client, OAuthInfo token, IRestRequest request, CancellationToken cancellationToken)
        {
            request.AddHeader("Authorization", "Bearer " + token.access_token);
            return cancellationToken.CanBeCanceled
                ? client.ExecuteAsync(request, cancellationToken).GetAwaiter().GetResult()
                : client.Execute(request);
        }

        /// <summary>
        /// No answer at all is NotConnectedException; an answer of 400 or more throws the exception
        /// its status names (after <paramref name="mapping"/>), 5xx a TemporaryException.
        /// </summary>
        internal static void ThrowOnError(IRestResponse response, string content, ErrorMapping mapping = null)
        {
            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                if (response.ErrorException is WebException || response.ResponseStatus == ResponseStatus.TimedOut)
                {
                    log.Warn($"No connection to the server: {response.ErrorMessage}");
                    throw new NotConnectedException("Unable to connect to the server: " + response.ErrorMessage, response.ErrorException);
                }
                throw new RestClientException("The request failed: " + response.ErrorMessage, response.ErrorException);
            }

            int status = (int)response.StatusCode;
            if (status < 400)
            {
                return;
            }

            DefaultErrorResponse error = null;
            try
            {
                error = JsonConvert.DeserializeObject<DefaultErrorResponse>(content ?? string.Empty, JSON_SETTINGS);
            }
            catch (JsonException)
            {
                // Not an error body of the API (e.g. a proxy's page): the status alone decides.
            }
            string message = error?.Message ?? $"Server returned {status} {response.StatusDescription}";
            log.Warn($"{response.Request?.Method} {response.ResponseUri} returned {status}: {message}");

            var mapped = mapping?.Invoke(response.StatusCode, error, message);
            if (mapped != null)
            {
                throw mapped;
            }

            switch (status)
            {
                case 400:
                    throw new BadRequestException(message);
                case 401:
                    throw new UnauthorizedException(message);
                case 403:
                    throw new ForbiddenException(message, error);
                case 404:
                    throw new NotFoundException(message);
                case 406:
                    throw new NotAcceptableException(message);
                case 407:
                    throw new ProxyAuthenticationException(message);
                case 416:
                    throw new RequestedRangeNotSatisfiableException(message);
                case 429:
                    throw new TooManyRequestsException(message);
            }
            if (status >= 500)
            {
                throw new TemporaryException(message);
            }
            throw new RestClientException(message);
        }
    }
}
