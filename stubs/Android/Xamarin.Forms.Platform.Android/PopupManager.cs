// Stands in for Xamarin.Forms' Android popup manager: page alerts and action sheets become AlertDialogs.
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal static class PopupManager
    {
        private static readonly object _subscriber = new object();

        internal static Context Context { get; set; }

        /// <summary>
        /// Each request opens a dialog that stays open until a user clicks one of its choices.
        /// </summary>
        internal static void Subscribe()
        {
            // The sending page is ignored and every dialog uses the one shared Context, unlike
            // Xamarin.Forms, which shows a request only in the activity that holds the sending
            // page.
            MessagingCenter.Subscribe<Page, AlertArguments>(_subscriber, Page.AlertSignalName, (sender, arguments) => Looper.MainLooper.Post(() =>
            {
                var builder = new AlertDialog.Builder(Context).SetTitle(arguments.Title).SetMessage(arguments.Message);
                if (arguments.Accept != null)
                    builder.SetPositiveButton(arguments.Accept, (o, e) => arguments.SetResult(true));
                builder.SetNegativeButton(arguments.Cancel, (o, e) => arguments.SetResult(false));
                builder.Show();
            }));

            MessagingCenter.Subscribe<Page, ActionSheetArguments>(_subscriber, Page.ActionSheetSignalName, (sender, arguments) => Looper.MainLooper.Post(() =>
            {
                string[] items = arguments.Buttons.ToArray();
                var builder = new AlertDialog.Builder(Context).SetTitle(arguments.Title);
                builder.SetItems(items, (o, e) => arguments.SetResult(items[e.Which]));
                if (arguments.Cancel != null)
                    builder.SetPositiveButton(arguments.Cancel, (o, e) => arguments.SetResult(arguments.Cancel));
                if (arguments.Destruction != null)
                    builder.SetNegativeButton(arguments.Destruction, (o, e) => arguments.SetResult(arguments.Destruction));
                builder.Show();
            }));
        }
    }
}
