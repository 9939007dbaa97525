/*
 * Answers Bluetooth, location and storage checks for shared code, asking Android first and showing
 * the system prompt only when needed. Each prompting path stores a fresh TaskCompletionSource on
 * MainActivity.Instance and returns its task, so the caller gets an answer only when something
 * completes that source. The request codes tag each system request so its result can be matched
 * back.
 */
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Zalrevel.NeoBeat.Forms.Util;
using Liveborn.Localization;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.PermissionHelper))]
namespace Liveborn.Droid.DependencyService
{
    public class PermissionHelper : IPermissionHelper
    {
        /// <summary>
        /// Request codes sent with the enable-Bluetooth activity and the permission requests; each
        /// must stay distinct.
        /// </summary>
        public const int EnableBluetoothRequest = 201;
        public const int StorageRequestCode = 202;
        public const int LocationRequestCode = 203;


        public async Task<bool> CheckBluetoothEnabledAsync()
        {
            var promptPromise = new TaskCompletionSource<bool>();
            var adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter == null)
            {
                // A device with no Bluetooth adapter returns false without any prompt.
                return false;
            }

            if (adapter.IsEnabled == false)
            {
                // The alert must run on the UI thread; promptPromise makes this method wait for
                // the user to tap OK before the system enable dialog opens.
                MainActivity.Instance.RunOnUiThread(async () =>
                {
                    // With a null accept button the alert shows only OK, so its result is ignored.
                    var alertResult = await Xamarin.Forms.Application.Current.MainPage?.DisplayAlert(
                        AppResources.TurnOnBluetoothTitle,
                        AppResources.TurnOnBluetoothPrompt,
                        null,
                        AppResources.OK);
                    promptPromise.SetResult(true);
                });

                await promptPromise.Task;

                // This is set before the activity starts so a source exists for the result; the
                // final await returns whatever it is completed with.
                MainActivity.Instance.BluetoothEnablePromise = new TaskCompletionSource<bool>();
                var enableBleIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                MainActivity.Instance.StartActivityForResult(enableBleIntent, EnableBluetoothRequest);
            }
            else
            {
                return true;
            }

            return await MainActivity.Instance.BluetoothEnablePromise.Task;
        }

        public Task<bool> CheckForBluetoothPermissionAsync()
        {
            if (ContextCompat.CheckSelfPermission(MainActivity.Instance, Android.Manifest.Permission.AccessFineLocation) == Permission.Granted)
            {
                return Task.FromResult<bool>(true);
            }

            // Request Permission from user, it will pop up the gps popup
            MainActivity.Instance.LocationPermissionPromise = new TaskCompletionSource<bool>();
            ActivityCompat.RequestPermissions(MainActivity.Instance, new string[] { Android.Manifest.Permission.AccessFineLocation }, LocationRequestCode);
            return MainActivity.Instance.LocationPermissionPromise.Task;
        }

        public async Task<bool> CheckStoragePermissionAsync()
        {
            if (ContextCompat.CheckSelfPermission(MainActivity.Instance, Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted)
            {
                return true;
            }

            MainActivity.Instance.StoragePermissionPromise = new TaskCompletionSource<bool>();
            // Write and read are requested together, but only write is checked above, so a granted
            // write skips the prompt.
            ActivityCompat.RequestPermissions(MainActivity.Instance, new[] { Android.Manifest.Permission.WriteExternalStorage, Android.Manifest.Permission.ReadExternalStorage }, StorageRequestCode);

            return await MainActivity.Instance.StoragePermissionPromise.Task;
        }
    }
}
