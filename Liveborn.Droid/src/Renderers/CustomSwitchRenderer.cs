/*
 * Renders CustomSwitch on Android by tinting the native switch's thumb and track. When on, both
 * take the element's TintColor; when off, the thumb is light grey and the track black. The tint is
 * read once when the element is attached. Each checked change repaints the control and copies the
 * new state back into the element.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Liveborn.Droid.Renderers;
using Liveborn.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Switch = Xamarin.Forms.Switch;

[assembly: ExportRenderer(typeof(CustomSwitch), typeof(CustomSwitchRenderer))]
namespace Liveborn.Droid.Renderers
{
    public class CustomSwitchRenderer : SwitchRenderer
    {
        CustomSwitch _customSwitch;
        /// <summary>
        /// This is cached from TintColor in OnElementChanged, so later changes to the element's
        /// TintColor are not picked up.
        /// </summary>
        Android.Graphics.Color _tintColor;

        public CustomSwitchRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                if (e.NewElement is CustomSwitch customSwitch)
                {
                    _customSwitch = customSwitch;
                    _tintColor = _customSwitch.TintColor.ToAndroid();

                    // Multiply mode scales the drawable's own colors by the filter, so the tint
                    // darkens them rather than replacing them.
                    Control.ThumbDrawable.SetColorFilter(_customSwitch.IsToggled ? _tintColor : new Android.Graphics.Color(242, 242, 242), PorterDuff.Mode.Multiply);
                    Control.TrackDrawable.SetColorFilter(_customSwitch.IsToggled ? _tintColor : Android.Graphics.Color.Black, PorterDuff.Mode.Multiply);
                    // Only CustomSwitch elements get this handler, once however often the element
                    // changes, and Dispose removes it.
                    Control.CheckedChange -= OnCheckedChange;
                    Control.CheckedChange += OnCheckedChange;
                }
            }
        }

        private void OnCheckedChange(object sender, Android.Widget.CompoundButton.CheckedChangeEventArgs e)
        {
            Control.ThumbDrawable.SetColorFilter(e.IsChecked ? _tintColor : new Android.Graphics.Color(242, 242, 242), PorterDuff.Mode.Multiply);
            Control.TrackDrawable.SetColorFilter(e.IsChecked ? _tintColor : Android.Graphics.Color.Black, PorterDuff.Mode.Multiply);

            if (_customSwitch != null)
            {
                // Writing the state back keeps IsToggled in step when the user flips the native
                // control.
                _customSwitch.IsToggled = e.IsChecked;
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (Control != null)
                Control.CheckedChange -= OnCheckedChange;
            base.Dispose(disposing);
        }
    }
}
