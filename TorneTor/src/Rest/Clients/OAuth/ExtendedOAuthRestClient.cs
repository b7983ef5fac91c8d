/*
 * Logs in through the OAuth authorization-code flow by reading the server's HTML pages. It gets
 * the authorize endpoint, opens the login page, posts email and password, optionally posts a TOTP
 * code, posts the grant form and exchanges the returned code for tokens. An ExtendedOAuthContext
 * carries cookies and the current page URL from step to step. When a TOTP page appears,
 * Authenticate throws MfaRequiredException holding that context, and the caller continues with
 * AuthenticateTotp.
 */
using System;
using System.Linq;
using TorneTor.Rest.Exceptions;
using TorneTor.Rest.Model;
using HtmlAgilityPack;
using log4net;
using RestSharp;

namespace TorneTor.Rest.Clients.OAuth
{
    public class ExtendedOAuthRestClient : OAuthRestClient
    {
        private static ILog logger = LogManager.GetLogger(typeof(ExtendedOAuthRestClient));
        protected static readonly string AUTHORIZE_ENDPOINT = "authorize";
        private const string EMAIL = "email";
        private const string PASSWORD = "password";
        private const string LOGIN = "login";
        private const string TOTP_VALUE = "totp_value";
        private const string TOTP = "totp";
        private const string CLIENT_ID = "client_id";
        private const string RESPONSE_TYPE = "response_type";
        private const string GRANT_TYPE = "grant_type";
        private const string REDIRECT_URI = "redirect_uri";
        private const string CODE = "code";
        private const string GRANT = "grant";
        private const string AUTHORIZATION_CODE = "authorization_code";

        public ExtendedOAuthRestClient(IOAuthClientConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Each request after the first targets context.Url, taken from the previous response, so
        /// these steps must run in this order. Any non-200 status throws before the page content is
        /// inspected.
        /// </summary>
        public OAuthInfo Authenticate(string email, string password)
        {
            var context = new ExtendedOAuthContext();
            var authResponse = DoGetAuthRequest();
            ValidateResponseIsOk(authResponse);
            UpdateContext(context, authResponse);

            var loginResponse = DoGetLoginRequest(context);
            ValidateResponseIsOk(loginResponse);
            // This updates from loginResponse, so cookies set by the login page itself are
            // carried into the password post.
            UpdateContext(context, loginResponse);

            var submitResponse = DoPostLoginRequest(context, email, password);
            ValidateResponseIsOk(submitResponse);
            UpdateContext(context, submitResponse);

            // The TOTP check runs before the grant check, so a second-factor page ends this call
            // with a resumable context instead of UnauthorizedException.
            if (IsTotpPage(submitResponse))
            {
                throw new MfaRequiredException(context);
            }

            if (!IsGrantPage(submitResponse))
            {
                throw new UnauthorizedException();
            }

            return Grant(context);
        }

        /// <summary>
        /// Takes the context carried by MfaRequiredException. Getting the TOTP page again means the
        /// code was rejected. A page that is neither the TOTP page nor the grant page is reported
        /// as a general client error.
        /// </summary>
        public OAuthInfo AuthenticateTotp(ExtendedOAuthContext context, string totp)
        {
            var submitResponse = DoPostTotpRequest(context, totp);
            ValidateResponseIsOk(submitResponse);

            if (IsTotpPage(submitResponse))
            {
                throw new UnauthorizedException();
            }

            if (!IsGrantPage(submitResponse))
            {
                throw new RestClientException("An error occured while submitting totp code");
            }

            // The context is updated only after the grant page is confirmed, so a failed attempt
            // leaves its cookies and URL as they were before this call.
            UpdateContext(context, submitResponse);
            return Grant(context);
        }

        /// <summary>
        /// The grant post must answer 302, because the authorization code is read from its Location
        /// header. A 200 token response whose body does not deserialize into OAuthInfo still
        /// throws.
        /// </summary>
        private OAuthInfo Grant(ExtendedOAuthContext context)
        {
            var submitResponse = DoPostGrantRequest(context);

            ValidateResponseIsRedirect(submitResponse);

            var oAuthTokenResponse = DoPostTokenRequest(ExtractCode(submitResponse));
            ValidateResponseIsOk(oAuthTokenResponse);
            if (oAuthTokenResponse.Data == null)
            {
                throw new RestClientException("Token response could not be read");
            }
            return oAuthTokenResponse.Data;
        }

        private void UpdateContext(ExtendedOAuthContext context, IRestResponse response)
        {
            UpdateCookies(context, response);
            // GetLeftPart(UriPartial.Path) keeps the scheme, host and path and drops any query
            // string. The OAuth parameters are added again by AddAuthParams on each request.
            context.Url = response.ResponseUri.GetLeftPart(UriPartial.Path);
        }


        private void ValidateResponseIsOk(IRestResponse response)
        {
            // 407 is tested first so that it raises its own exception type instead of the generic
            // status error below.
            if (response.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                logger.Warn("Proxy requires authentication");
                throw new ProxyAuthenticationException("The proxy requires authentication");
            }

            // Only 200 passes; a redirect the client did not follow also fails here.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                logger.Error($"Server error! ReponseStatus: {response.ResponseStatus}, StatusCode: {response.StatusCode}, StatusDescription: {response.StatusDescription}");
                throw new RestClientException("Expected 200 Ok, but server returned response status code: " + response.StatusCode);
            }
        }

        private void ValidateResponseIsRedirect(IRestResponse response)
        {
            if (response.StatusCode != System.Net.HttpStatusCode.Found)
            {
                logger.Error($"Server error! ReponseStatus: {response.ResponseStatus}, StatusCode: {response.StatusCode}, StatusDescription: {response.StatusDescription}");
                throw new RestClientException("Expected 302 Found, but server returned response status code: " + response.StatusCode);
            }
        }

        private void ValidateLoginResponse(IRestResponse response)
        {
            if (!IsGrantPage(response))
            {
                throw new UnauthorizedException();
            }
        }

        /// <summary>
        /// Pages are recognised by their buttons, not by status or URL. A button whose name
        /// contains "grant" marks the consent page, and a null from SelectSingleNode means there is
        /// no match.
        /// </summary>
        private bool IsGrantPage(IRestResponse response)
        {
            var document = new HtmlDocument();
            document.LoadHtml(response.Content);
            return document.DocumentNode.SelectSingleNode("//button[contains(@name, 'grant')]") != null;
        }

        /// <summary>
        /// Same test with "totp"; the HTML is parsed again for each check.
        /// </summary>
        private bool IsTotpPage(IRestResponse response)
        {
            var document = new HtmlDocument();
            document.LoadHtml(response.Content);
            return document.DocumentNode.SelectSingleNode("//button[contains(@name, 'totp')]") != null;
        }

        /// <summary>
        /// Sends the code with the client auth header and the same redirect_uri that AddAuthParams
        /// sends on the page requests.
        /// </summary>
        private IRestResponse<OAuthInfo> DoPostTokenRequest(string code)
        {
            RestRequest request = new RestRequest(TOKEN_ENDPOINT, Method.POST);
            base.AddAuthHeader(request);
            request.AddParameter(
                name: GRANT_TYPE,
                value: AUTHORIZATION_CODE);
            request.AddParameter(
                name: REDIRECT_URI,
                value: configuration.RedirectUri);
            request.AddParameter(
                name: CODE,
                value: code);
            return base.Client.Execute<OAuthInfo>(request);
        }

        private string ExtractCode(IRestResponse grantResponse)
        {
            // The code comes from the query of the Location URL; Get returns null when that query
            // has no code parameter.
            var locationHeader = grantResponse.Headers.FirstOrDefault(p => p.Name == "Location" && p.Type == ParameterType.HttpHeader)?.Value as string;
            if (locationHeader == null)
            {
                throw new RestClientException("No location header found in grant/deny response");
            }

            var uri = new Uri(locationHeader);
            return System.Web.HttpUtility.ParseQueryString(uri.Query).Get(CODE);
        }

        private IRestResponse DoPostGrantRequest(ExtendedOAuthContext context)
        {
            RestRequest request = new RestRequest(Method.POST);
            AddAuthParams(request);

            AddCookies(request, context);

            request.AddParameter(
                name: GRANT,
                value: string.Empty);

            // Redirects are disabled only for this post, so the 302 carrying the code is returned
            // instead of followed.
            var client = new RestClient(context.Url)
            {
                FollowRedirects = false
            };
            return client.Execute(request);
        }

        private IRestResponse DoPostLoginRequest(ExtendedOAuthContext context, string email, string password)
        {
            RestRequest request = new RestRequest(Method.POST);
            AddAuthParams(request);

            AddCookies(request, context);

            request.AddParameter(
                name: EMAIL,
                value: email);
            request.AddParameter(
                name: PASSWORD,
                value: password);
            request.AddParameter(
                name: LOGIN,
                value: string.Empty);
            return new RestClient(context.Url).Execute(request);
        }

        private IRestResponse DoPostTotpRequest(ExtendedOAuthContext context, string totp)
        {
            RestRequest request = new RestRequest(Method.POST);
            AddAuthParams(request);

            AddCookies(request, context);

            request.AddParameter(
                name: TOTP_VALUE,
                value: totp);
            request.AddParameter(
                name: TOTP,
                value: TOTP);
            return new RestClient(context.Url).Execute(request);
        }

        /// <summary>
        /// A cookie whose name is already stored overwrites the stored value, so the context keeps
        /// the newest value for each name.
        /// </summary>
        private void UpdateCookies(ExtendedOAuthContext context, IRestResponse response)
        {
            foreach (var cookie in response.Cookies)
            {
                context.Cookies[cookie.Name] = cookie.Value;
            }
        }

        private void AddCookies(IRestRequest request, ExtendedOAuthContext context)
        {
            foreach (var cookie in context.Cookies)
            {
                request.AddCookie(cookie.Key, cookie.Value);
            }
        }

        /// <summary>
        /// Only this request and the token request use the base client and its configured base
        /// address; every other page is reached through context.Url.
        /// </summary>
        private IRestResponse DoGetAuthRequest()
        {
            RestRequest request = new RestRequest(AUTHORIZE_ENDPOINT, Method.GET);
            base.AddAuthHeader(request);
            AddAuthParams(request);
            return base.Client.Execute(request);
        }

        private IRestResponse DoGetLoginRequest(ExtendedOAuthContext context)
        {
            RestRequest request = new RestRequest(Method.GET);
            base.AddAuthHeader(request);
            AddAuthParams(request);
            return new RestClient(context.Url).Execute(request);
        }

        /// <summary>
        /// For GET these become query parameters and for POST form fields, so every page request
        /// repeats redirect_uri, client_id and response_type=code.
        /// </summary>
        private void AddAuthParams(RestRequest request)
        {
            request.AddParameter(
                name: REDIRECT_URI,
                value: configuration.RedirectUri);
            request.AddParameter(
                name: CLIENT_ID,
                value: configuration.ClientId);
            request.AddParameter(
                name: RESPONSE_TYPE,
                value: CODE);
        }
    }
}
