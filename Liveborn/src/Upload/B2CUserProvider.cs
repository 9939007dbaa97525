using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Xamarin.Forms;
using Zalrevel.BLE;

namespace Liveborn.Upload
{
    /// <summary>
    /// Azure AD B2C sign-in through MSAL. The B2C authority, client id and scopes come from the
    /// environment variables LIVEBORN_B2C_AUTHORITY, LIVEBORN_B2C_CLIENT_ID and LIVEBORN_B2C_SCOPES
    /// (space separated, the client id when unset); without them nobody can sign in. The token
    /// cache is kept in a file in the personal folder so a sign-in survives a restart. An
    /// IMsalHttpClientFactory or ICustomWebUi registered with the DependencyService is handed to
    /// MSAL in place of the network and the system browser.
    /// </summary>
    public class B2CUserProvider
    {
        private readonly IPublicClientApplication _application;
        private readonly string[] _scopes;
        private readonly ICustomWebUi _customWebUi;
        private event Action<object, bool> UserStatusChanged;

        public B2CUserProvider()
        {
            string authority = Environment.GetEnvironmentVariable("LIVEBORN_B2C_AUTHORITY");
            string clientId = Environment.GetEnvironmentVariable("LIVEBORN_B2C_CLIENT_ID");
            if (string.IsNullOrEmpty(authority) || string.IsNullOrEmpty(clientId))
            {
                Log.Debug("No B2C authority or client id configured", "B2CUserProvider");
                return;
            }
            _scopes = (Environment.GetEnvironmentVariable("LIVEBORN_B2C_SCOPES") ?? clientId)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var builder = PublicClientApplicationBuilder.Create(clientId)
                .WithB2CAuthority(authority)
                .WithRedirectUri($"msal{clientId}://auth");
            var httpClientFactory = DependencyService.Get<IMsalHttpClientFactory>();
            if (httpClientFactory != null)
            {
                builder = builder.WithHttpClientFactory(httpClientFactory);
            }
            _customWebUi = DependencyService.Get<ICustomWebUi>();
            _application = builder.Build();

            string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "msal_token_cache.bin");
            _application.UserTokenCache.SetBeforeAccess(args =>
            {
                if (File.Exists(cacheFile))
                {
                    args.TokenCache.DeserializeMsalV3(File.ReadAllBytes(cacheFile));
                }
            });
            _application.UserTokenCache.SetAfterAccess(args =>
            {
                if (args.HasStateChanged)
                {
                    File.WriteAllBytes(cacheFile, args.TokenCache.SerializeMsalV3());
                }
            });
        }

        public async Task<bool> IsUserLoggedInAsync()
        {
            return _application != null && (await _application.GetAccountsAsync()).Any();
        }

        /// <summary>
        /// The cached or refreshed tokens of the signed-in account; null when nobody is signed in or
        /// the tokens can't be had without the user.
        /// </summary>
        public async Task<AuthenticationResult> GetAuthenticationResultSilentAsync()
        {
            try
            {
                IAccount account = _application == null ? null : (await _application.GetAccountsAsync()).FirstOrDefault();
                return account == null ? null : await _application.AcquireTokenSilent(_scopes, account).ExecuteAsync();
            }
            catch (Exception e)
            {
                Log.Error("Silent token acquisition failed", e, "B2C01");
                return null;
            }
        }

        /// <summary>
        /// Interactive sign-in; a cancelled or failed sign-in is logged and leaves the user signed out.
        /// </summary>
        public async Task LoginAsync(object parentWindow)
        {
            if (_application == null)
            {
                Log.Error("Sign-in is not configured", null, "B2C02");
                return;
            }
            try
            {
                var interactive = _application.AcquireTokenInteractive(_scopes);
                if (parentWindow != null)
                {
                    interactive = interactive.WithParentActivityOrWindow(parentWindow);
                }
                if (_customWebUi != null)
                {
                    interactive = interactive.WithCustomWebUi(_customWebUi);
                }
                await interactive.ExecuteAsync();
                UserStatusChanged?.Invoke(this, true);
            }
            catch (MsalException e)
            {
                Log.Error("Sign-in failed", e, "B2C03");
            }
        }

        public async Task LogOutAsync()
        {
            if (_application == null)
            {
                return;
            }
            foreach (IAccount account in await _application.GetAccountsAsync())
            {
                await _application.RemoveAsync(account);
            }
            UserStatusChanged?.Invoke(this, false);
        }

        /// <summary>
        /// The callback gets this provider and whether a user is now signed in.
        /// </summary>
        public void SubscribeUserStatusChanged(Action<object, bool> callback)
        {
            UserStatusChanged += callback;
        }
    }
}
