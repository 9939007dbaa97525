// Stands in for Android launching the app: MainActivity with the launch Intent, its lifecycle, and the main loop until stopped.
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Liveborn.Droid;

namespace AndroidHost
{
    public static class Program
    {
        /// <summary>
        /// Arguments are launch extras NAME=value (true/false give boolean extras). Lines typed on the
        /// input click that choice of the newest open dialog. Ctrl+C stops.
        /// </summary>
        public static int Main(string[] args)
        {
            var intent = new Intent("android.intent.action.MAIN");
            foreach (var arg in args)
            {
                int split = arg.IndexOf('=');
                if (split <= 0)
                {
                    Console.Error.WriteLine($"Extras are given as NAME=value, not '{arg}'.");
                    return 2;
                }
                string name = arg.Substring(0, split), value = arg.Substring(split + 1);
                if (bool.TryParse(value, out bool flag))
                    intent.PutExtra(name, flag);
                else
                    intent.PutExtra(name, value);
            }

            Looper.Failed += e => Console.Error.WriteLine(e);
            AlertDialog.Shown += d => Console.WriteLine($"alert: {d.Title} | {d.Message} [{string.Join(", ", d.Choices)}]");
            SignIn.SignInStandIn.RegisterFromEnvironment();
            // Android gives every app its files folder, which SpecialFolder.Personal names.
            System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            var activity = new MainActivity { Intent = intent };
            activity.PageShown += (s, page) => Console.WriteLine($"page: {page.GetType().FullName}");

            var instrumentation = new Instrumentation();
            instrumentation.CallActivityOnCreate(activity, null);
            instrumentation.CallActivityOnStart(activity);
            instrumentation.CallActivityOnResume(activity);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var dialog = AlertDialog.Open.LastOrDefault(d => d.Choices.Contains(line));
                    if (dialog != null)
                        dialog.Click(line);
                    else
                        Console.WriteLine($"no open dialog offers '{line}'");
                }
            }) { IsBackground = true }.Start();
            stop.Wait();
            return 0;
        }
    }
}
