// Stands in for Android.Content and Android.OS.Bundle: Context, Intent with its extras, dialog clicks.
using System;
using System.Collections.Generic;
using Android.Content.PM;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        /// <summary>
        /// Runtime permissions the user has granted this app.
        /// </summary>
        internal static readonly HashSet<string> GrantedPermissions = new HashSet<string>();

        /// <summary>
        /// One process-wide set that starts empty and serves every context; Android keeps grants
        /// across launches and grants install-time permissions without asking.
        /// </summary>
        internal Permission CheckSelfPermission(string permission)
        {
            lock (GrantedPermissions)
            {
                return GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
            }
        }
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; set; }

        public Intent PutExtra(string name, string value)
        {
            _extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            _extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return _extras.TryGetValue(name, out var value) ? value as string : null;
        }

        public bool GetBooleanExtra(string name, bool defaultValue)
        {
            return _extras.TryGetValue(name, out var value) && value is bool b ? b : defaultValue;
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        /// <summary>
        /// The item index, or -1 (positive), -2 (negative), -3 (neutral) for a button.
        /// </summary>
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }
}

namespace Android.OS
{
    /// <summary>
    /// Holds no values in this stub, while Android's Bundle stores keyed state.
    /// </summary>
    public class Bundle : Java.Lang.Object
    {
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android
{
    public sealed class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}
