// Stands in for Xamarin.Forms' Android renderer types that Liveborn.Droid builds on (SwitchRenderer, ToAndroid).
using System;
using Android.Content;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    /// <summary>
    /// The native switch a custom renderer colours; pages have no renderers here, so none is attached.
    /// </summary>
    public class SwitchRenderer : global::Android.Views.View
    {
        public SwitchRenderer(Context context) : base(context)
        {
            Control = new global::Android.Widget.Switch(context);
        }

        public global::Android.Widget.Switch Control { get; }

        protected bool AutoPackage { get; set; } = true;

        protected virtual void OnElementChanged(ElementChangedEventArgs<Switch> e)
        {
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
        }
    }
}
