// Stands in for the Azure AD B2C sign-in service's endpoints: answers MSAL's HTTP requests in-process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace SignIn
{
    public class StandInHttpClientFactory : IMsalHttpClientFactory
    {
        private readonly HttpClient _httpClient;

        public StandInHttpClientFactory(SignInStandIn standIn)
        {
            _httpClient = new HttpClient(new TokenEndpointHandler(standIn));
        }

        public HttpClient GetHttpClient() => _httpClient;

        /// <summary>The authority's discovery document and token endpoint; nothing leaves the process.</summary>
        private class TokenEndpointHandler : HttpMessageHandler
        {
            private readonly SignInStandIn _standIn;

            public TokenEndpointHandler(SignInStandIn standIn)
            {
                _standIn = standIn;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string path = request.RequestUri.AbsolutePath.TrimEnd('/');
                string authority = request.RequestUri.GetLeftPart(UriPartial.Path);
                if (path.EndsWith("/.well-known/openid-configuration", StringComparison.Ordinal))
                {
                    string root = authority.Substring(0, authority.Length - "/.well-known/openid-configuration".Length);
                    return Json(HttpStatusCode.OK, new JsonObject
                    {
                        ["issuer"] = _standIn.Issuer,
                        ["authorization_endpoint"] = root + "/oauth2/v2.0/authorize",
                        ["token_endpoint"] = root + "/oauth2/v2.0/token"
                    });
                }
                if (request.Method != HttpMethod.Post || !path.EndsWith("/token", StringComparison.Ordinal))
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }

                Dictionary<string, string> form = (await request.Content.ReadAsStringAsync(cancellationToken)).Split('&')
                    .Select(pair => pair.Split('=', 2))
                    .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
                form.TryGetValue("scope", out string scope);
                form.TryGetValue("grant_type", out string grantType);
                form.TryGetValue("code", out string code);
                form.TryGetValue("code_verifier", out string verifier);
                form.TryGetValue("refresh_token", out string refreshToken);
                JsonObject tokens = grantType == "authorization_code" ? _standIn.RedeemCode(code, verifier, scope)
                    : grantType == "refresh_token" ? _standIn.RedeemRefreshToken(refreshToken, scope)
                    : null;
                return tokens != null
                    ? Json(HttpStatusCode.OK, tokens)
                    : Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Unknown or used grant." });
            }

            private static HttpResponseMessage Json(HttpStatusCode status, JsonObject body) =>
                new HttpResponseMessage(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        }
    }
}
