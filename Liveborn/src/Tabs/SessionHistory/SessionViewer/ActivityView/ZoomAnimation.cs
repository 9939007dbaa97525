/*
 * A semi-transparent white overlay for zooming, with a tinted circle in the center and either a
 * zoom-in or a zoom-out icon on top. It starts hidden, and nothing shown here makes it visible.
 * Setting ZoomScale chooses the icon and the tint and scales the circle.
 */
using Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView;

using Zalrevel.NeoBeat.Forms;

using Xamarin.Forms;



namespace Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView
{
    class ZoomAnimation : ContentView {
    public ZoomAnimation() {
            IsVisible=false;
            _zoomInIcon=GetIcon(Icon.ZoomIn);
            _zoomInIcon.TextColor=StyleGuide.CallToAction;
            _zoomOutIcon=GetIcon(Icon.ZoomOut);
            _zoomOutIcon.TextColor=StyleGuide.DeletedColor;
            // All three children share the grid's single cell, so the icons draw over the frame.
            // The frame's empty label is twice the icon font size across and its corner radius
            // equals that font size, which makes the frame round.
            Content=new Grid{
            VerticalOptions =LayoutOptions.FillAndExpand,
            HorizontalOptions=LayoutOptions.FillAndExpand,
            BackgroundColor=Color.White,
            Opacity=0.8,
            Children={
                (_zoomFrame=new Frame{
                    Content=new Label{
                        Text=" ",
                        HeightRequest=_zoomInIcon.FontSize*2,
                        WidthRequest= _zoomInIcon.FontSize*2,
                    },
                    CornerRadius=(float)_zoomInIcon.FontSize,
                    HasShadow=false,
                    Opacity=.5,
                    VerticalOptions=LayoutOptions.Center,
                    HorizontalOptions=LayoutOptions.Center,
                }),
                _zoomInIcon,
                _zoomOutIcon
            }

         };
     }

    //------------------------------------------
    Label GetIcon(Icon icon) {
        var iconLabel=  ActivityDefinitions.GetFontIcon(icon);
        // Icons are four times the named Small size on phones and four times the Large size
        // elsewhere.
        iconLabel.FontSize=Device.GetNamedSize(App.IsPhone? NamedSize.Small : NamedSize.Large, typeof(Label))*4;
        iconLabel.VerticalOptions=LayoutOptions.Center;
        iconLabel.HorizontalOptions=LayoutOptions.Center;
        // Stays hidden until ZoomScale is set.
        iconLabel.IsVisible=false;

        return iconLabel;
    }

    //--------------------------------------
    //*****PROPERTIES***********************
    public double ZoomScale {
        internal set{
          _zoomScale=value;

            // A scale above 1 shows the zoom-in icon, and 1 or below (for example 0.5) shows the
            // zoom-out icon.
            _zoomInIcon.IsVisible=_zoomScale>1;
            _zoomOutIcon.IsVisible=!  _zoomInIcon.IsVisible;

            _zoomFrame.BackgroundColor=_zoomInIcon.IsVisible ? StyleGuide.CallToAction : StyleGuide.DeletedColor ;
            // The circle's scale follows the value, so 1.5 draws it half again as large.
            _zoomFrame.Scale=_zoomScale;
        }
        get => _zoomScale;
      }

   //********VARIABLES*************************************
   Label _zoomInIcon;
   Label _zoomOutIcon;
   Frame _zoomFrame;
   double _zoomScale;
    }
}
