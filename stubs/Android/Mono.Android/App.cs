// Stands in for Android.App: the activity lifecycle, results, dialogs, and the system side that drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Theme { get; set; }

        public bool MainLauncher { get; set; }

        public ScreenOrientation ScreenOrientation { get; set; }

        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        public Window Window { get; } = new Window();

        /// <summary>
        /// Gives Resources.System; an Android activity's Resources also holds the app's own
        /// resources, which this stub lacks.
        /// </summary>
        public Resources Resources => Resources.System;

        /// <summary>
        /// A theme styles native views; pages have none here.
        /// </summary>
        public void SetTheme(int resId)
        {
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
                action();
            else
                Looper.MainLooper.Post(action);
        }

        /// <summary>
        /// Only the system's enable-Bluetooth screen is known here; it asks the user and returns
        /// Ok (with no data) or Canceled to OnActivityResult.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action != BluetoothAdapter.ActionRequestEnable)
                throw new ActivityNotFoundException(intent.Action);

            ShowSystemDialog(Label + " wants to turn on Bluetooth", allowed =>
            {
                if (allowed)
                    BluetoothAdapter.DefaultAdapter.Enable();
                OnActivityResult(requestCode, allowed ? Result.Ok : Result.Canceled, null);
            });
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal string Label => GetType().GetCustomAttribute<ActivityAttribute>()?.Label;

        internal void RequestPermissions(string[] permissions, int requestCode)
        {
            ShowSystemDialog("Allow " + Label + " " + string.Join(", ", permissions) + "?", allowed =>
            {
                if (allowed)
                {
                    lock (GrantedPermissions)
                    {
                        // Allow grants every listed permission at once and Deny leaves the set as
                        // it was; Android asks for each permission group on its own.
                        GrantedPermissions.UnionWith(permissions);
                    }
                }
                OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => CheckSelfPermission(p)).ToArray());
            });
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStart() => OnStart();

        internal void PerformResume() => OnResume();

        private void ShowSystemDialog(string title, Action<bool> answered)
        {
            // Both prompts are ordinary AlertDialogs here, so a test answers them by clicking
            // Allow or Deny on a dialog from AlertDialog.Open; on Android they are system screens
            // outside the app.
            RunOnUiThread(() => new AlertDialog.Builder(this)
                .SetTitle(title)
                .SetPositiveButton("Allow", (s, e) => answered(true))
                .SetNegativeButton("Deny", (s, e) => answered(false))
                .Show());
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string action) : base("No activity found to handle " + action)
        {
        }
    }

    /// <summary>
    /// What the system does to an activity: each call runs on the main thread and returns when done.
    /// </summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, Bundle icicle) => Looper.MainLooper.Send(() => activity.PerformCreate(icicle));

        public void CallActivityOnStart(Activity activity) => Looper.MainLooper.Send(activity.PerformStart);

        public void CallActivityOnResume(Activity activity) => Looper.MainLooper.Send(activity.PerformResume);
    }

    /// <summary>
    /// A dialog stays open until a user (a test, the host) clicks one of its buttons or items.
    /// </summary>
    public class AlertDialog : Java.Lang.Object
    {
        private static readonly List<AlertDialog> _open = new List<AlertDialog>();
        private readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> _choices;

        private AlertDialog(Builder builder)
        {
            Title = builder.Title;
            Message = builder.Message;
            View = builder.View;
            _choices = builder.Choices;
        }

        /// <summary>
        /// Shown and Open, like Title, Message, View, Choices and Click, have no public counterpart
        /// on Android's AlertDialog; they let a test find a dialog, read it and answer it.
        /// </summary>
        public static event Action<AlertDialog> Shown;

        public static IReadOnlyList<AlertDialog> Open
        {
            get
            {
                lock (_open)
                {
                    return _open.ToList();
                }
            }
        }

        public string Title { get; }

        public string Message { get; }

        public View View { get; }

        /// <summary>
        /// The texts of the items and buttons a user can click.
        /// </summary>
        public IEnumerable<string> Choices => _choices.Select(c => c.Text);

        public bool IsShowing
        {
            get
            {
                lock (_open)
                {
                    return _open.Contains(this);
                }
            }
        }

        /// <summary>
        /// Clicks the button or item with this text, as a user would: the dialog closes and its
        /// handler runs on the main thread.
        /// </summary>
        public void Click(string text)
        {
            var choice = _choices.First(c => c.Text == text);
            Looper.MainLooper.Send(() =>
            {
                Dismiss();
                choice.Handler?.Invoke(this, new DialogClickEventArgs(choice.Which));
            });
        }

        public void Dismiss()
        {
            lock (_open)
            {
                _open.Remove(this);
            }
        }

        public class Builder : Java.Lang.Object
        {
            internal readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> Choices = new List<(string, int, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context)
            {
            }

            internal string Title { get; private set; }

            internal string Message { get; private set; }

            internal View View { get; private set; }

            public Builder SetTitle(string title)
            {
                Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                Message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                View = view;
                return this;
            }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                for (int i = 0; i < items.Length; i++)
                    Choices.Add((items[i], i, handler));
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(text, -1, handler);

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(text, -2, handler);

            public AlertDialog Show()
            {
                var dialog = new AlertDialog(this);
                lock (_open)
                {
                    _open.Add(dialog);
                }
                Shown?.Invoke(dialog);
                return dialog;
            }

            private Builder AddButton(string text, int which, EventHandler<DialogClickEventArgs> handler)
            {
                Choices.Add((text, which, handler));
                return this;
            }
        }
    }
}
