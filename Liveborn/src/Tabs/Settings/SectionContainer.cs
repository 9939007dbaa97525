/*
 * Wraps a settings view in a flat frame with rounded corners and no shadow, and can stack a gray
 * caption above it. The caption uses the Micro font size on phones and Medium elsewhere.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    class SectionContainer : ContentView
    {
        public SectionContainer(string title, View content)
        {
            var layout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // A null or empty title adds no label, so the content sits alone at the top of the
            // frame.
            if (!string.IsNullOrEmpty(title))
            {
                var titleLabel = new NeoLabel(App.IsPhone)
                {
                    Text = title,

                    TextColor = StyleGuide.LightGrayText,
                    FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Micro : NamedSize.Medium, typeof(Label))
                };
                layout.Children.Add(titleLabel);
            }
            layout.Children.Add(content);

            var frame = new Frame
            {
                Content = layout,
                HasShadow = false,
                CornerRadius = 3
            };

            Content = frame;
        }
    }
}
