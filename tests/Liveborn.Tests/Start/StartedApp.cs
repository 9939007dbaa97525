using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Liveborn.Droid;
using Xamarin.Forms;

namespace Liveborn.Tests.Start
{
    /// <summary>
    /// The app started as stubs/AndroidHost starts it: MainActivity with a launch Intent, through
    /// OnCreate, OnStart and OnResume, with HOME at a fresh folder.
    /// </summary>
    internal sealed class StartedApp : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid())).FullName;
        private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");

        public StartedApp(params (string Name, object Value)[] extras)
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(_root, "home")).FullName);
            var intent = new Intent("android.intent.action.MAIN");
            foreach (var (name, value) in extras)
            {
                if (value is bool flag)
                    intent.PutExtra(name, flag);
                else
                    intent.PutExtra(name, (string)value);
            }

            Activity = new MainActivity { Intent = intent };
            var instrumentation = new Instrumentation();
            instrumentation.CallActivityOnCreate(Activity, null);
            instrumentation.CallActivityOnStart(Activity);
            instrumentation.CallActivityOnResume(Activity);
        }

        public MainActivity Activity { get; }

        public T WaitForPage<T>() where T : Page
        {
            WaitUntil(() => Activity.ShownPage is T);
            return (T)Activity.ShownPage;
        }

        /// <summary>
        /// Taps the view as a finger would: its tap recognizer fires on the main thread.
        /// </summary>
        public static void Tap(View view)
        {
            Looper.MainLooper.Send(() => view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view));
        }

        /// <summary>
        /// Waits for the newest open dialog whose choices include this one, and clicks it.
        /// </summary>
        public static void Answer(string choice)
        {
            AlertDialog dialog = null;
            WaitUntil(() => (dialog = AlertDialog.Open.LastOrDefault(d => d.Choices.Contains(choice))) != null);
            dialog.Click(choice);
        }

        /// <summary>
        /// Checks the condition on the main thread until it holds.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + Timeout;
            bool met = false;
            while (!met)
            {
                Looper.MainLooper.Send(() => met = condition());
                if (!met && DateTime.UtcNow > deadline)
                    throw new TimeoutException("The app did not get there in " + Timeout);
                if (!met)
                    Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // A dialog left open belongs to this app: a later test must not answer it.
            foreach (var dialog in AlertDialog.Open)
                dialog.Dismiss();
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            Directory.Delete(_root, true);
        }
    }
}
