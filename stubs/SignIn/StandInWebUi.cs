// Stands in for the Azure AD B2C sign-in page: the configured user signs in at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client.Extensibility;

namespace SignIn
{
    public class StandInWebUi : ICustomWebUi
    {
        private readonly SignInStandIn _standIn;

        public StandInWebUi(SignInStandIn standIn)
        {
            _standIn = standIn;
        }

        public Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            Dictionary<string, string> query = authorizationUri.Query.TrimStart('?').Split('&')
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            query.TryGetValue("code_challenge", out string challenge);
            query.TryGetValue("client_id", out string clientId);
            query.TryGetValue("state", out string state);
            string code = _standIn.IssueCode(challenge, clientId);
            return Task.FromResult(new Uri($"{redirectUri}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state ?? "")}"));
        }
    }
}
