/*
 * Draws a time axis: one-pixel vertical lines at regular second intervals, each with a seconds
 * label in a strip along the bottom. Positions are constraints worked out from the parent's
 * current width, so the ticks stay proportional when the layout resizes.
 */
using Xamarin.Forms;



namespace Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView
{
    public class TimeLine : RelativeLayout
  {
        //------------------------------------------------------

        public TimeLine(int sessionEndMs, double zoomFactor) {
            
                _sessionEndSeconds=(double)sessionEndMs/1000;
                
                Margin=0;
                Padding=0;
                HorizontalOptions=LayoutOptions.FillAndExpand;

                double sessionDurationSeconds = _sessionEndSeconds*zoomFactor;
                // Spacing uses the zoomed duration. For example, 200000 ms at zoom 1 gives 200 s,
                // which is over 90 but not over 300, so there is a tick every 30 s.
                int timeBetweenLines=(sessionDurationSeconds>300)? 60 : sessionDurationSeconds>90? 30 : 10;// Set graph axis divisions according to session duration
                // Past an hour the axis gets about 15 divisions. For example, 5400 s gives a
                // spacing of 360 s.
                if(sessionDurationSeconds>3600) {timeBetweenLines = (int)(sessionDurationSeconds/15);} // Adjust line distribution in case of long sessions

                 // Ticks run from 0 up to, but not including, the unzoomed session end, so a
                 // zero-length session adds no ticks.
                 for(var seconds=0;seconds<_sessionEndSeconds;seconds+=timeBetweenLines) {// Add lines along graph axis
                    // Each pass needs its own copy because the lambdas below run later and would
                    // otherwise all see the loop's final value.
                    var currentLineTick=seconds;

                    Children.Add(
                         GetLine(),
                         xConstraint:Constraint.RelativeToParent((parent)=>GetXPosition(parent,currentLineTick)),
                         heightConstraint:Constraint.RelativeToParent((parent)=> parent.Height-BottomLedgerHeight)
                    );
                    
                    // Labels sit in the bottom strip that the lines stop above, and are shifted
                    // left by half their width to center on the tick.
                    Children.Add(
                         GetLedgerLabel(seconds.ToString()),
                         xConstraint:Constraint.RelativeToParent((parent)=>GetXPosition(parent,currentLineTick)-(LabelWidth/2)),
                         yConstraint:Constraint.RelativeToParent((parent)=> parent.Height-BottomLedgerHeight)
                    );
                }
   }
    #region METHODS
    
    //--------------------------------------------------------------------
    
    Label GetLedgerLabel(string text) {
        return new Label{
            Text=text,
            WidthRequest=LabelWidth,
            FontSize=BottomLedgerHeight,
            TextColor=StyleGuide.LightGreyText,
            HorizontalTextAlignment=TextAlignment.Center
        };
    }
    View GetLine()=>new BoxView{
        WidthRequest=1,
        Color=StyleGuide.GreyButtonBackground
    };

    //--------------------------------------------------------------------------

    double  GetXPosition(RelativeLayout parent, int seconds) {
        var x= seconds*parent.Width/_sessionEndSeconds;

        // Any position under one pixel, including the 0 s tick, is moved to -1.
        if((int)x==0) x=-1;
        
        return x;
   }

        #endregion
        //*****VARIABLES**********************************
        static double LabelWidth=120;
        public static double BottomLedgerHeight  = Device.GetNamedSize(NamedSize.Small,typeof(Label));
        readonly double _sessionEndSeconds=0;
    }
}
