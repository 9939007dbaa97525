// Stands in for Android.Views, Android.Widget, Android.Text, Android.Util and Android.Content.Res.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        TranslucentStatus = 0x4000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000)
    }

    [Flags]
    public enum SystemUiFlags
    {
        LightStatusBar = 0x2000
    }

    [Flags]
    public enum StatusBarVisibility
    {
        Visible = 0
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public StatusBarVisibility SystemUiVisibility { get; set; }
    }

    public class Window : Java.Lang.Object
    {
        /// <summary>
        /// Made with a null context, whereas Android's decor view belongs to the activity.
        /// </summary>
        public View DecorView { get; } = new View(null);

        public WindowManagerFlags Flags { get; private set; }

        public Color StatusBarColor { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;

        /// <summary>
        /// Only records the colour, which Android would paint on the status bar.
        /// </summary>
        public void SetStatusBarColor(Color color) => StatusBarColor = color;
    }
}

namespace Android.Widget
{
    public class TextView : Views.View
    {
        private float _textSize;

        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = "";

        public Paint Paint { get; } = new Paint();

        /// <summary>
        /// Text size in scaled pixels; the paint gets the size in pixels.
        /// </summary>
        public float TextSize
        {
            // Gives back the value set, in scaled pixels; Android's getter gives pixels, here
            // three times as large because ScaledDensity is 3.
            get => _textSize;
            set
            {
                _textSize = value;
                Paint.TextSize = value * Content.Res.Resources.System.DisplayMetrics.ScaledDensity;
            }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public int Lines { get; private set; } = 1;

        public InputTypes InputType { get; set; }

        /// <summary>
        /// Only stores the count; Android also fixes the view's height to that many lines.
        /// </summary>
        public void SetLines(int lines) => Lines = lines;
    }

    public class CompoundButton : Views.View
    {
        private bool _checked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Drawable ThumbDrawable { get; } = new Drawable();

        public Drawable TrackDrawable { get; } = new Drawable();
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        TextVariationPassword = 0x80,
        TextFlagCapSentences = 0x4000,
        TextFlagMultiLine = 0x20000
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; internal set; }

        public int HeightPixels { get; internal set; }

        public float Density { get; internal set; }

        public float ScaledDensity { get; internal set; }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>
        /// The stand-in phone's screen: 1080 x 1920 pixels at density 3 (360 x 640 dp).
        /// </summary>
        public static Resources System { get; } = new Resources();

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 3, ScaledDensity = 3 };
    }
}
