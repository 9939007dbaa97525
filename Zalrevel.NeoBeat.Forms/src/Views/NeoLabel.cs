using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views
{
    /// <summary>
    /// A label in the library's text size: Small on a phone, Medium on a tablet.
    /// </summary>
    public class NeoLabel : Label
    {
        public NeoLabel(bool isPhone)
        {
            FontSize = Device.GetNamedSize(isPhone ? NamedSize.Small : NamedSize.Medium, typeof(Label));
            TextColor = StyleGuideBase.DarkGreyText;
        }
    }
}
