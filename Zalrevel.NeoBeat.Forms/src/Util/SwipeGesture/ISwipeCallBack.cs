/*
 * Callbacks for each swipe direction, plus onNothingSwiped, each given the Xamarin.Forms view
 * involved.
 */
namespace Zalrevel.NeoBeat.Forms.Util.SwipeGesture
{
    public interface ISwipeCallBack
    {
        void onLeftSwipe(Xamarin.Forms.View view);
        void onRightSwipe(Xamarin.Forms.View view);
        void onTopSwipe(Xamarin.Forms.View view);
        void onBottomSwipe(Xamarin.Forms.View view);
        void onNothingSwiped(Xamarin.Forms.View view);
    }
}
