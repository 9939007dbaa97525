// Stands in for MSAL's Android-only AuthenticationContinuationHelper.
using Android.App;
using Android.Content;

namespace Microsoft.Identity.Client
{
    public static class AuthenticationContinuationHelper
    {
        /// <summary>
        /// MSAL's Android browser returns here; sign-in off-device completes through its custom web UI, so no result is pending.
        /// </summary>
        public static void SetAuthenticationContinuationEventArgs(int requestCode, Result resultCode, Intent data)
        {
        }
    }
}
